/*
 * Gives Syncfusion grid, filter and pager controls French text through its localization provider
 * interface. Every request is answered from one fixed table keyed by Syncfusion resource names,
 * whatever culture is passed. A null name, or a name missing from the table, returns an empty
 * string. The table is static and only read, so all instances share the same texts.
 */
using Syncfusion.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Textes des menus, boutons et info-bulles à l'intérieur des grilles et
/// tiroirs Syncfusion (tri, filtre, groupement, totaux), en français.
/// </summary>
public sealed class TraductionSyncfusion : ILocalizationProvider
{
    /// <summary>
    /// Keys are compared ordinally, which means exactly and case-sensitively: "FilterControl_Ok"
    /// matches, "filtercontrol_ok" does not. Because the initializer uses indexer assignments, a
    /// repeated key would silently keep its last value instead of throwing. Several keys map to the
    /// same text, for example both Restore_Down and Restore_Up give "Restaurer". The pager strings
    /// "Page " and "sur " end with a space, which keeps words apart when text is joined around
    /// them.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Textes
        = new(System.StringComparer.Ordinal)
        {
            ["FilterControl_TextSortAscending"] = "Trier de A à Z",
            ["FilterControl_TextSortDescending"] = "Trier de Z à A",
            ["FilterControl_NumberSortAscending"] = "Trier du plus petit au plus grand",
            ["FilterControl_NumberSortDescending"] = "Trier du plus grand au plus petit",
            ["FilterControl_DateSortAscending"] = "Trier du plus ancien au plus récent",
            ["FilterControl_DateSortDescending"] = "Trier du plus récent au plus ancien",
            ["FilterControl_ClearFilter"] = "Effacer le filtre",
            ["FilterControl_TextFilter"] = "Filtre de texte",
            ["FilterControl_NumberFilter"] = "Filtre de nombre",
            ["FilterControl_DateFilter"] = "Filtre de date",
            ["FilterControl_SelectAll"] = "(Tout sélectionner)",
            ["FilterControl_Blanks"] = "(Vides)",
            ["FilterControl_Ok"] = "OK",
            ["FilterControl_Cancel"] = "Annuler",
            ["FilterControl_Done"] = "Terminé",
            ["FilterControl_NoMatch"] = "Aucune correspondance",
            ["FilterControl_NoItems"] = "Aucun élément",
            ["FilterControl_FilterDescription"] = "Afficher les lignes où :",
            ["FilterControl_EnterValidFilterValue"] = "Saisissez une valeur de filtre valide",
            ["FilterControl_And"] = "Et",
            ["FilterControl_Or"] = "Ou",
            ["FilterControl_Equals"] = "Est égal à",
            ["FilterControl_NotEquals"] = "Est différent de",
            ["FilterControl_Contains"] = "Contient",
            ["FilterControl_DoesNotContain"] = "Ne contient pas",
            ["FilterControl_BeginsWith"] = "Commence par",
            ["FilterControl_DoesNotBeginWith"] = "Ne commence pas par",
            ["FilterControl_EndsWith"] = "Se termine par",
            ["FilterControl_DoesNotEndWith"] = "Ne se termine pas par",
            ["FilterControl_LessThan"] = "Inférieur à",
            ["FilterControl_LessThanorEqual"] = "Inférieur ou égal à",
            ["FilterControl_GreaterThan"] = "Supérieur à",
            ["FilterControl_GreaterThanorEqual"] = "Supérieur ou égal à",
            ["FilterControl_Before"] = "Avant",
            ["FilterControl_BeforeOrEqual"] = "Avant ou égal à",
            ["FilterControl_After"] = "Après",
            ["FilterControl_AfterOrEqual"] = "Après ou égal à",
            ["FilterControl_Null"] = "Nul",
            ["FilterControl_NotNull"] = "Non nul",
            ["FilterControl_Empty"] = "Vide",
            ["FilterControl_NotEmpty"] = "Non vide",
            ["FilterRow_All"] = "Tous",
            ["GroupPanel_GroupDropAreaText"] = "Faites glisser une colonne ici pour regrouper",
            ["AddNewRowText"] = "Cliquez ici pour ajouter une ligne",
            ["INotifyDataErrorInfo_DefaultErrorMessage"] = "Ligne contenant une erreur",
            ["ChooseColumn"] = "Choisir une colonne",
            ["ColumnChooser_OK"] = "OK",
            ["ColumnChooser_Cancel"] = "Annuler",
            ["SfDataPager_PageDescription"] = "Page ",
            ["SfDataPager_PageCount"] = "sur ",
            ["SelectAll"] = "Tout sélectionner",
            ["OKButton"] = "OK",
            ["CancelButton"] = "Annuler",
            ["TodayButtonText"] = "Aujourd'hui",
            ["NoneButtonText"] = "Aucune",
            ["Minimize"] = "Réduire",
            ["Maximize"] = "Agrandir",
            ["Restore_Down"] = "Restaurer",
            ["Restore_Up"] = "Restaurer",
            ["Close"] = "Fermer",
            ["Help"] = "Aide"
        };

    /// <summary>
    /// culture and obj are ignored, so the French text is returned for every culture.
    /// </summary>
    public string GetLocalizedString(System.Globalization.CultureInfo culture, string name, object obj)
    {
        // The null check is needed because Dictionary.TryGetValue throws on a null key. For
        // example, "FilterControl_Ok" gives "OK" and an unknown name gives "".
        return name != null && Textes.TryGetValue(name, out var texte) ? texte : string.Empty;
    }
}
