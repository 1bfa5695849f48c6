// Remplaçant (stubs/) de QuestPDF : emplacement qui reçoit un élément (voir ContainerExtensions).
namespace QuestPDF.Infrastructure;

/// <summary>
/// Emplacement vide ; les méthodes d'extension de QuestPDF.Fluent y posent un élément.
/// </summary>
public interface IContainer
{
}
