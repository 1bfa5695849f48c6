using System.Data;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Connexion d'un collaborateur au dossier : son nom et son mot de passe, comparé par son
/// empreinte à PERSONNE.LOGIN (vide : pas encore de mot de passe). L'accès peut être automatisé
/// sur ce PC (LOGINAUTO.ini du dossier) : la fenêtre se passe alors de saisie.
/// </summary>
public class Fen_Login : FenetreTitre
{
    readonly ChampCombo Combo_PERSONNE;
    readonly ChampSaisie SAI_MOTDEPASSE;
    readonly CheckBox CASE_AUTO;

    static string FichierAuto => Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");

    public Fen_Login() : base("Connexion au dossier " + Globales.gsNomBase, 430, 235, false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        Combo_PERSONNE = new ChampCombo { Libelle = "Collaborateur :", LargeurLibelle = 120, Location = new Point(20, 50), Size = new Size(390, 28) };
        SAI_MOTDEPASSE = new ChampSaisie { Libelle = "Mot de passe :", LargeurLibelle = 120, Location = new Point(20, 88), Size = new Size(390, 28) };
        SAI_MOTDEPASSE.Saisie.UseSystemPasswordChar = true;
        CASE_AUTO = new CheckBox { Text = "Me connecter automatiquement sur ce PC", Location = new Point(20, 126), AutoSize = true, ForeColor = Theme.Texte };
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(120, 185), Size = new Size(90, 28), Principal = true };
        var quitter = new BoutonCampinGest { Text = "Quitter", Location = new Point(216, 185), Size = new Size(90, 28) };
        Controls.AddRange(new Control[] { Combo_PERSONNE, SAI_MOTDEPASSE, CASE_AUTO, ok, quitter });
        ok.Click += (s, e) => Valide();
        quitter.Click += (s, e) => Close();
        AcceptButton = ok;
        CancelButton = quitter;
        Load += (s, e) => Initialise();
    }

    void Initialise()
    {
        // Automatic login: the collaborator stored for this PC, if still there, enters directly.
        if (long.TryParse(Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", FichierAuto).Trim(), out long auto) && auto != 0
            && Connecte(Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", auto)))
        {
            BeginInvoke(new Action(Close));
            return;
        }
        Combo_PERSONNE.Remplit(Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY " + Bdd.Alpha("NOMPRENOM")), "NOMPRENOM", "PECLEUNIK");
        if (Combo_PERSONNE.Combo.Items.Count > 0) Combo_PERSONNE.Combo.SelectedIndex = 0;
        SAI_MOTDEPASSE.Saisie.Focus();
    }

    void Valide()
    {
        if (Combo_PERSONNE.ValeurId == 0) { Outils.Info("Choisissez votre nom dans la liste des collaborateurs."); return; }
        var p = Reconnu(Combo_PERSONNE.ValeurId, SAI_MOTDEPASSE.Valeur);
        if (p == null)
        {
            Outils.Info("Mot de passe incorrect.");
            SAI_MOTDEPASSE.Valeur = "";
            SAI_MOTDEPASSE.Saisie.Focus();
            return;
        }
        if (CASE_AUTO.Checked && !Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Convert.ToString(p["PECLEUNIK"]), FichierAuto))
            Outils.Info("L'accès automatique n'a pas pu être enregistré sur ce PC.");
        Connecte(p);
        Close();
    }

    /// <summary>Le collaborateur, si le mot de passe est le sien ou s'il n'en a pas encore ; null sinon.</summary>
    internal static DataRow Reconnu(long id, string motDePasse)
    {
        var p = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", id);
        string empreinte = p == null || p["LOGIN"] is DBNull ? "" : Convert.ToString(p["LOGIN"]).Trim();
        return p != null && (empreinte == "" || Demarrage.EmpreinteMotDePasse(motDePasse) == empreinte) ? p : null;
    }

    /// <summary>Le collaborateur devient celui de la séance ; faux s'il n'existe pas.</summary>
    bool Connecte(DataRow p)
    {
        if (p == null) return false;
        Globales.gnUtilisateur = Convert.ToInt64(p["PECLEUNIK"]);
        Globales.gsGPWPersonne = Convert.ToString(p["NOMPRENOM"]).Trim();
        DialogResult = DialogResult.OK;
        return true;
    }
}
