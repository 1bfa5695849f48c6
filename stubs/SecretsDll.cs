// Remplaçant (stubs/) : la DLL des secrets de l'éditeur, qui n'est pas disponible ; elle ne connaît aucun secret.
namespace ZalriTix.Commun;

/// <summary>Secrets embarqués dans les DLL officielles (remplaçant : aucun).</summary>
public static class SecretsDll
{
    /// <summary>Le secret demandé ; "" quand il est absent, ce qui est toujours le cas ici.</summary>
    public static string Lit(string nom) => "";
}
