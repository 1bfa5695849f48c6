// Remplaçant (stubs/) de QuestPDF : type de licence déclaré dans Settings.License.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Type de licence déclaré.
/// </summary>
public enum LicenseType
{
    Community
}
