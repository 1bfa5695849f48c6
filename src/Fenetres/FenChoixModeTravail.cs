/*
 * Collects the server address and port for an already registered database whose name is fixed and
 * shown read-only. On load the fields are filled from the globals. On validation the checked
 * values are written back to the globals, the client/server connection is applied and the database
 * is updated. Only if that update succeeds is the connection saved and the dialog closed with OK.
 * The close button returns Cancel when opened from the menu; otherwise it asks for confirmation
 * and returns Abort.
 */
using ZalriTix;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Paramètres de connexion au serveur de données d'une base déjà enregistrée.</summary>
public class FenChoixModeTravail : FenetreTitre
{
    private readonly string _nomDossier;
    private readonly ChampSaisie TXT_ADRESSE_SERVEUR;
    private readonly ChampSaisie TXT_NUM_PORT;
    private readonly ChampSaisie TXT_NOM_BASE;

    /// <summary>
    /// depuisMenu only changes what the close button reports, so the caller must tell Cancel (menu)
    /// apart from Abort (leave the application) by DialogResult.
    /// </summary>
    public FenChoixModeTravail(string nomDossier, bool depuisMenu = false) : base("Paramètres de connexion au serveur", 500, 189, false)
    {
        _nomDossier = nomDossier;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Libelle("Saisissez ici les paramètres du serveur de données à utiliser.", 13, 40, 474, 20,
            System.Drawing.ContentAlignment.MiddleLeft, null, System.Drawing.Color.Black);

        TXT_ADRESSE_SERVEUR = new ChampSaisie { Name = "TXT_ADRESSE_SERVEUR", Libelle = "Adresse IP ou nom du serveur :", LargeurLibelle = 195, Location = new System.Drawing.Point(13, 72), Size = new System.Drawing.Size(366, 28) };
        TXT_NUM_PORT = new ChampSaisie { Name = "TXT_NUM_PORT", Libelle = "Port :", LargeurLibelle = 46, Location = new System.Drawing.Point(386, 72), Size = new System.Drawing.Size(104, 28) };
        TXT_NUM_PORT.Saisie.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        TXT_NOM_BASE = new ChampSaisie { Name = "TXT_NOM_BASE", Libelle = "Nom de la Base de Données :", LargeurLibelle = 195, Location = new System.Drawing.Point(13, 104), Size = new System.Drawing.Size(366, 28) };
        // The base name is display only: validation uses _nomDossier, never this field's text.
        TXT_NOM_BASE.Saisie.ReadOnly = true;
        foreach (var c in new ChampSaisie[] { TXT_ADRESSE_SERVEUR, TXT_NUM_PORT, TXT_NOM_BASE }) Controls.Add(c);

        var BTN_Fermer = new BoutonCampinGest { Name = "BTN_Fermer", Text = "Fermer", Location = new System.Drawing.Point(168, 148), Size = new System.Drawing.Size(80, 23) };
        var Valider = new BoutonCampinGest { Name = "Valider", Text = "Valider", Location = new System.Drawing.Point(255, 148), Size = new System.Drawing.Size(78, 23), Principal = true };
        Controls.Add(BTN_Fermer);
        Controls.Add(Valider);
        Valider.Click += (_, _) => VérifieModeParamétrageCS();
        BTN_Fermer.Click += (_, _) =>
        {
            if (depuisMenu)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
                return;
            }
            if (Outils.OuiNon("Etes-vous sûr de vouloir fermer l'application ?"))
            {
                DialogResult = System.Windows.Forms.DialogResult.Abort;
                Close();
            }
        };
        // Enter triggers the same validation as a click on Valider.
        AcceptButton = Valider;

        Load += (_, _) => Initialisation();
    }

    private void Initialisation()
    {
        TXT_ADRESSE_SERVEUR.Valeur = Globales.gsAdresseServeur;
        // A port of zero or less falls back to the default; with gnPort = 0 the field shows
        // "3090".
        TXT_NUM_PORT.Valeur = Globales.gnPort > 0 ? Globales.gnPort.ToString() : 3090.ToString();
        TXT_NOM_BASE.Valeur = _nomDossier;
        TXT_ADRESSE_SERVEUR.Saisie.Focus();
    }

    /// <summary>
    /// Resets the cursor because a failure after the wait cursor is set would otherwise leave it
    /// busy.
    /// </summary>
    private void Reprise(ChampSaisie champ)
    {
        Cursor = System.Windows.Forms.Cursors.Default;
        champ.Saisie.Focus();
    }

    private void VérifieModeParamétrageCS()
    {
        if (TXT_ADRESSE_SERVEUR.Valeur.Trim() == "")
        {
            Outils.Erreur("Vous devez saisir l'adresse IP ou le nom de la machine du serveur de données");
            Reprise(TXT_ADRESSE_SERVEUR);
            return;
        }
        // Rejects non-numeric text such as "abc" and the value 0, keeping the dialog open on the
        // port field.
        if (!int.TryParse(TXT_NUM_PORT.Valeur.Trim(), out int port) || port == 0)
        {
            Outils.Erreur("Vous devez saisir le numéro de port sur lequel le serveur de données est connecté");
            Reprise(TXT_NUM_PORT);
            return;
        }

        // The globals are written before the connection test, so they hold the new values even
        // when the update below fails.
        Globales.gsAdresseServeur = TXT_ADRESSE_SERVEUR.Valeur.Trim();
        Globales.gnPort = port;
        Globales.gsNomBase = _nomDossier;
        // The server path is derived from the folder name only when empty; an existing path is
        // kept.
        if (Globales.gsCheminBaseServeur == "")
            Globales.gsCheminBaseServeur = Dossiers.BaseSurServeur(_nomDossier);
        // Must run before MetAJourBase, which works through the connection applied here.
        Dossiers.AppliqueConnexionClientServeur();

        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        try
        {
            Bdd.MetAJourBase();
        }
        catch (Exception ex)
        {
            Outils.Erreur("Impossible d'ouvrir la connexion" + Environment.NewLine + Environment.NewLine
                + "Il y a deux raisons possibles :" + Environment.NewLine
                + "1 - Vous avez fait une erreur en saisissant un des paramètres demandés" + Environment.NewLine
                + "2 - Vous n'avez pas les droits de création de base de données" + Environment.NewLine
                + Environment.NewLine + ex.Message);
            // Reprise resets the wait cursor set above and puts focus back on the address field.
            Reprise(TXT_ADRESSE_SERVEUR);
            return;
        }
        Cursor = System.Windows.Forms.Cursors.Default;
        // Reached only after a successful update, so a failed connection is never saved.
        Dossiers.EnregistreConnexionClientServeur(_nomDossier);
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }
}
