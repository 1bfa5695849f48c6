// Remplaçant (stubs/) de l'enregistrement de licence de la grille : la clé est reçue et ignorée.
namespace Syncfusion.Licensing;

/// <summary>Reçoit la clé de licence de la grille au démarrage.</summary>
public static class SyncfusionLicenseProvider
{
    /// <summary>
    /// The replacement grid has no licence of its own to unlock, so the key is neither kept nor
    /// checked.
    /// </summary>
    public static void RegisterLicense(string key) { }
}
