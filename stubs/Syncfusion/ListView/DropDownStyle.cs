// Remplaçant (stubs/) du style de liste déroulante des colonnes à choix.
namespace Syncfusion.WinForms.ListView.Enums;

/// <summary>Saisie libre ou choix dans la liste seulement.</summary>
public enum DropDownStyle
{
    DropDown,
    DropDownList
}
