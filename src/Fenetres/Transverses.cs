/*
 * Dialog windows for editing one database row each: an operation's split across analysis posts,
 * simulations, payment modes, analysis posts, accounts, families and sub-families, plus a popup
 * that picks a transfer target account. Each form is built in its constructor. It fills its fields
 * through Creation or Lit, and writes them back in Valide, which either refuses the input or
 * builds a column-to-value dictionary and passes it to Bdd.Ajoute, Bdd.AjouteId or Bdd.Modifie.
 * The choice between insert and update depends only on whether ModeOuverture equals "Création".
 * Some forms open a child creation form and then use its IdCree to select the new row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Ventilation d'une opération en poste analyse. Le montant est celui de l'opération ; le pourcentage est saisi,
/// mais n'est pas revérifié contre la somme des affectations existantes.
/// </summary>
public class Fiche_POSTE_ANALYSE_OPERATION : FicheSimple
{
    /// <summary>
    /// Only written into the new row in creation mode, so editing an existing split never changes
    /// which operation it belongs to.
    /// </summary>
    private readonly long _idOperation;
    /// <summary>
    /// _montant and _pourcent only prefill the fields in Creation; in edit mode the stored row's
    /// values are shown instead.
    /// </summary>
    private readonly decimal _montant;
    private readonly decimal _pourcent;

    private readonly ChampCombo COMBO_IDPosteAnalyse;
    private readonly ChampSaisie Sai_Montant;
    private readonly ChampSaisie Sai_POURCENTAGE;

    public Fiche_POSTE_ANALYSE_OPERATION(string mode, long id, long idOperation, decimal montant, decimal pourcent)
        : base("Affectation à un poste d'analyse", 470, 150, mode, id, 376, 44)
    {
        _idOperation = idOperation;
        _montant = montant;
        _pourcent = pourcent;

        COMBO_IDPosteAnalyse = Ajoute(new ChampCombo { Libelle = "Poste d'analyse", LargeurLibelle = 110, Location = new Point(14, 44), Size = new Size(320, 26) });

        // The combo must be filled before anything tries to select a value in it, including the
        // creation callback below.
        Remplit();

        // After a new post is created, the list is refilled first so that the new id exists in it,
        // and only then is it selected through IdCree.
        Plus(338, 46, "Créer un poste d'analyse", () =>
        {
            using var fenetre = new Fiche_POSTE_ANALYSE("Création", 0);
            if (fenetre.ShowDialog(this) != DialogResult.OK)
                return;
            Remplit();
            COMBO_IDPosteAnalyse.Valeur = fenetre.IdCree;
        });

        Sai_Montant = Montant("Montant", 14, 76, 250);
        Sai_POURCENTAGE = Saisie("Pourcentage", 14, 108, 180, libelle: 110, maxLength: 0);
        // Right alignment matches the amount field, since the percentage is shown with a French
        // decimal format.
        Sai_POURCENTAGE.AlignementDroite = true;
    }

    private void Remplit()
        => COMBO_IDPosteAnalyse.Remplit(Bdd.Requete("SELECT IDPOSTE_ANALYSE, NOMPOSTE FROM POSTE_ANALYSE ORDER BY " + Bdd.Alpha("NOMPOSTE")), "NOMPOSTE", "IDPOSTE_ANALYSE");

    protected override void Creation()
    {
        AfficheMontant(Sai_Montant, _montant);
        // With the fr-FR culture and "N2", a percentage of 12.5 is displayed as "12,50".
        Sai_POURCENTAGE.Valeur = _pourcent.ToString("N2", CultureInfo.GetCultureInfo("fr-FR"));
    }

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier("POSTE_ANALYSE_OPERATION", "IDPOSTE_ANALYSE_OPERATION", Id);
        if (ligne == null)
            return false;

        // A NULL post is shown as 0, which Valide treats as no selection and refuses.
        COMBO_IDPosteAnalyse.Valeur = ligne["IDPOSTE_ANALYSE"] is DBNull ? 0L : Convert.ToInt64(ligne["IDPOSTE_ANALYSE"]);
        AfficheMontant(Sai_Montant, Dec(ligne["MONTANT"]));
        Sai_POURCENTAGE.Valeur = Dec(ligne["POURCENTAGE"]).ToString("N2", CultureInfo.GetCultureInfo("fr-FR"));
        return true;
    }

    protected override bool Valide()
    {
        var montant = ValMontant(Sai_Montant);
        // The percent sign is removed before parsing, so text typed as "25%" reaches Outils.Val as
        // "25".
        var pourcent = Outils.Val(Sai_POURCENTAGE.Valeur.Replace("%", ""));

        // The checks run in order and stop at the first failure. Only exact zero is refused, so
        // negative amounts or percentages pass.
        if (COMBO_IDPosteAnalyse.ValeurId == 0)
            return Refuse(COMBO_IDPosteAnalyse, "Vous devez sélectionner un poste d'analyse.");

        if (montant == 0)
            return Refuse(Sai_Montant, "Vous devez sélectionner un montant pour affecter cette opération à un poste d'analyse.");

        if (pourcent == 0)
            return Refuse(Sai_POURCENTAGE, "Vous devez sélectionner un pourcentage pour affecter cette opération à un poste d'analyse.");

        var champs = new Dictionary<string, object?>
        {
            ["IDPOSTE_ANALYSE"] = COMBO_IDPosteAnalyse.ValeurId,
            ["MONTANT"] = montant,
            ["POURCENTAGE"] = (double)pourcent,
        };

        // Any mode other than exactly "Création" takes the update branch and uses Id as the key.
        if (ModeOuverture == "Création")
        {
            champs["IDOPERATION"] = _idOperation;
            Bdd.Ajoute("POSTE_ANALYSE_OPERATION", champs);
        }
        else
        {
            Bdd.Modifie("POSTE_ANALYSE_OPERATION", champs, "IDPOSTE_ANALYSE_OPERATION", Id);
        }

        return true;
    }
}

/// <summary>
/// Fiche commune aux types de saisie « nom + bloc de texte » (simulations, modes de paiement et postes d'analyse) : même
/// mise en page, mêmes contrôles, mêmes requêtes, seules les colonnes et les libellés changent.
/// </summary>
public abstract class FicheNomTexte : FicheSimple
{
    /// <summary>
    /// Table and column names received from the subclass. Every read and write below is built from
    /// them, so one class serves several tables.
    /// </summary>
    private readonly string _table;
    private readonly string _colId;
    private readonly string _colNom;
    private readonly string _colTexte;
    private readonly string _messageNom;

    protected readonly ChampSaisie SAI_NOM;
    protected readonly ChampSaisie SAI_TEXTE;

    /// <summary>
    /// Zero until Valide succeeds. Then it holds the generated key after an insert, or Id after an
    /// update, so a caller that opened this form can select the saved row either way.
    /// </summary>
    public long IdCree { get; private set; }

    protected FicheNomTexte(string titre, string table, string colId, string colNom, string libNom, string colTexte,
        string libTexte, string messageNom, string mode, long id) : base(titre, 470, 220, mode, id, 376, 44)
    {
        _table = table;
        _colId = colId;
        _colNom = colNom;
        _colTexte = colTexte;
        _messageNom = messageNom;

        // The name field is single-line with a 90-pixel label, and the text block below it is
        // multiline with its label on top.
        SAI_NOM = Saisie(libNom, 14, 44, 350, libelle: 90);
        SAI_TEXTE = Ajoute(new ChampSaisie { Libelle = libTexte, LibelleEnHaut = true, Multiligne = true, Location = new Point(14, 78), Size = new Size(350, 128) });
    }

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier(_table, _colId, Id);
        if (ligne == null)
            return false;

        // The name is trimmed on read and on save, while the text block is kept exactly as stored.
        SAI_NOM.Valeur = Txt(ligne[_colNom]).Trim();
        SAI_TEXTE.Valeur = Txt(ligne[_colTexte]);
        return true;
    }

    protected override bool Valide()
    {
        // A name made only of spaces counts as empty and is refused with the subclass message.
        if (SAI_NOM.Valeur.Trim() == "")
            return Refuse(SAI_NOM, _messageNom);

        var champs = new Dictionary<string, object?>
        {
            [_colNom] = SAI_NOM.Valeur.Trim(),
            [_colTexte] = SAI_TEXTE.Valeur,
        };

        if (ModeOuverture == "Création")
            IdCree = Bdd.AjouteId(_table, champs, _colId);
        else
        {
            Bdd.Modifie(_table, champs, _colId, Id);
            IdCree = Id;
        }

        return true;
    }
}

/// <summary>
/// Gestion des simulations.
/// </summary>
public class Fiche_SIMULATION : FicheNomTexte
{
    /// <summary>
    /// Only supplies the title, the SIMULATION table and its columns (name in NOMSIMULATION, text
    /// in DESCRIPTIF), and the message for an empty name.
    /// </summary>
    public Fiche_SIMULATION(string mode, long id)
        : base("Gestion des simulations", "SIMULATION", "IDSIMULATION", "NOMSIMULATION", "Nom", "DESCRIPTIF", "Descriptif",
            "Vous devez donner un nom à votre simulation.", mode, id)
    {
    }
}

/// <summary>
/// Gestion des modes de paiement.
/// </summary>
public class Fiche_MODEPAIEMENT : FicheNomTexte
{
    /// <summary>
    /// Same layout; maps the form onto MODEPAIEMENT, with the name in NOMMODEPAIEMENT and the text
    /// in DESCRIPTION.
    /// </summary>
    public Fiche_MODEPAIEMENT(string mode, long id)
        : base("Gestion des modes de paiement", "MODEPAIEMENT", "IDMODEPAIEMENT", "NOMMODEPAIEMENT", "Nom", "DESCRIPTION", "Description",
            "Vous devez donner un nom à ce mode de paiement.", mode, id)
    {
    }
}

/// <summary>
/// Gestion des postes d'analyse.
/// </summary>
public class Fiche_POSTE_ANALYSE : FicheNomTexte
{
    /// <summary>
    /// Maps onto POSTE_ANALYSE, with the name in NOMPOSTE and the text in DESCRIPTION. The
    /// operation-split form opens this class to create a post on the fly.
    /// </summary>
    public Fiche_POSTE_ANALYSE(string mode, long id)
        : base("Gestion des postes d'analyse", "POSTE_ANALYSE", "IDPOSTE_ANALYSE", "NOMPOSTE", "Nom", "DESCRIPTION", "Description",
            "Vous devez donner un nom à ce poste d'analyse.", mode, id)
    {
    }
}

/// <summary>
/// Gestion des comptes : nom, numéro, solde initial, note et logo. Le logo est chargé dans la ligne dès l'ouverture.
/// </summary>
public class Fiche_COMPTE : FicheSimple
{
    private readonly ChampSaisie SAI_NOMCOMPTE;
    private readonly ChampSaisie SAI_NumeroCompte;
    private readonly ChampSaisie SAI_SoldeInitial;
    private readonly ChampSaisie SAI_Note;
    private readonly PictureBox IMG_LOGO;

    /// <summary>
    /// Raw image bytes, either read from the chosen file or from the LOGO column. Null means no
    /// logo, and the row is saved with DBNull in that case.
    /// </summary>
    private byte[]? _logo;

    /// <summary>
    /// Set by Valide to the new key after an insert, or to Id after an update.
    /// </summary>
    public long IdCree { get; private set; }

    public Fiche_COMPTE(string mode, long id)
        : base("Gestion des comptes", 520, 320, mode, id, 426, 44)
    {
        SAI_NOMCOMPTE = Saisie("Nom du compte", 14, 44, 280, libelle: 110);
        SAI_NumeroCompte = Saisie("Numéro", 14, 76, 280, libelle: 110);
        SAI_SoldeInitial = Montant("Solde initial", 14, 108, 280);
        SAI_Note = Ajoute(new ChampSaisie { Libelle = "Note", LibelleEnHaut = true, Multiligne = true, Location = new Point(14, 142), Size = new Size(280, 164) });

        Ajoute(new Label { Text = "Logo du compte", Location = new Point(304, 44), Size = new Size(110, 20), ForeColor = Theme.Gris });
        IMG_LOGO = Ajoute(new PictureBox
        {
            Location = new Point(304, 66), Size = new Size(110, 104),
            SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
        });

        var BTN_Logo = Ajoute(new BoutonValriLin { Text = "Choisir...", Location = new Point(304, 176), Size = new Size(110, 24) });
        var BTN_EffaceLogo = Ajoute(new BoutonValriLin { Text = "Retirer", Location = new Point(304, 204), Size = new Size(110, 24) });

        BTN_Logo.Click += (_, _) => Protege(() =>
        {
            using var fenetre = new OpenFileDialog
            {
                Title = "Selectionnez le logo de votre société...",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (fenetre.ShowDialog(this) != DialogResult.OK)
                return;

            // The file's bytes are kept as they were read. If they cannot be decoded, ImageCompte
            // returns null and the preview stays empty, but Valide still saves the bytes.
            _logo = File.ReadAllBytes(fenetre.FileName);
            AfficheLogo();
        });

        BTN_EffaceLogo.Click += (_, _) =>
        {
            // Clearing only affects memory; the LOGO column is set to DBNull when the form is
            // validated.
            _logo = null;
            AfficheLogo();
        };
    }

    private void AfficheLogo()
    {
        // The previous image is disposed before it is replaced, so repeated choices do not keep
        // old GDI+ images alive.
        IMG_LOGO.Image?.Dispose();
        IMG_LOGO.Image = ImageCompte(_logo);
    }

    /// <summary>
    /// Transforme le contenu d'un champ LOGO (tableau d'octets) en image affichable ; ``null`` s'il est absent ou illisible.
    /// </summary>
    public static Image? ImageCompte(byte[]? octets)
    {
        if (octets == null || octets.Length == 0)
            return null;

        try
        {
            // Image.FromStream needs its stream for the image's lifetime, so the decoded image is
            // copied into a new Bitmap. That copy stays usable after both usings dispose the
            // stream and the original.
            using var flux = new MemoryStream(octets);
            using var originale = Image.FromStream(flux);
            return new Bitmap(originale);
        }
        catch (Exception)
        {
            // Any decoding failure, such as bytes that are not an image, gives null, and the form
            // then shows no logo.
            return null;
        }
    }

    /// <summary>
    /// A new account starts with an initial balance displayed as 0.
    /// </summary>
    protected override void Creation()
        => AfficheMontant(SAI_SoldeInitial, 0);

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier("COMPTE", "IDCOMPTE", Id);
        if (ligne == null)
            return false;

        SAI_NOMCOMPTE.Valeur = Txt(ligne["NOMCOMPTE"]).Trim();
        SAI_NumeroCompte.Valeur = Txt(ligne["NUMEROCOMPTE"]).Trim();
        AfficheMontant(SAI_SoldeInitial, Dec(ligne["SOLDEINITIAL"]));
        SAI_Note.Valeur = Txt(ligne["NOTE"]);
        // The "as" cast turns DBNull, or any non-byte-array value, into null, which AfficheLogo
        // shows as an empty picture.
        _logo = ligne["LOGO"] as byte[];
        AfficheLogo();
        return true;
    }

    protected override bool Valide()
    {
        if (SAI_NOMCOMPTE.Valeur.Trim() == "")
            return Refuse(SAI_NOMCOMPTE, "Vous devez donner un nom à ce compte.");

        var champs = new Dictionary<string, object?>
        {
            ["NOMCOMPTE"] = SAI_NOMCOMPTE.Valeur.Trim(),
            ["NUMEROCOMPTE"] = SAI_NumeroCompte.Valeur.Trim(),
            ["SOLDEINITIAL"] = ValMontant(SAI_SoldeInitial),
            ["NOTE"] = SAI_Note.Valeur,
            ["LOGO"] = _logo != null && _logo.Length > 0 ? _logo : DBNull.Value,
        };

        if (ModeOuverture == "Création")
            IdCree = Bdd.AjouteId("COMPTE", champs, "IDCOMPTE");
        else
        {
            Bdd.Modifie("COMPTE", champs, "IDCOMPTE", Id);
            IdCree = Id;
        }
        return true;
    }
}

/// <summary>
/// Gestion des familles : un nom et le type — dépense, revenu ou transfert — enregistré dans la colonne ``DEPREVTRANS``.
/// </summary>
public class Fiche_FAMILLE : FicheSimple
{
    private readonly ChampSaisie SAI_Famille;
    /// <summary>
    /// Index 0 is never created, so the indices 1 to 3 map directly onto the stored DEPREVTRANS
    /// values.
    /// </summary>
    private readonly RadioButton[] RAD = new RadioButton[4];
    private readonly int _typeDefaut;

    public Fiche_FAMILLE(string mode, long id, int typeDefaut = 1)
        : base("Gestion des familles", 470, 150, mode, id, 376, 44)
    {
        _typeDefaut = typeDefaut;

        SAI_Famille = Saisie("Famille", 14, 44, 350, libelle: 70);

        // The empty first label keeps libelles aligned with RAD's indices.
        string[] libelles = { "", "Dépenses", "Revenus", "Transferts" };
        for (var i = 1; i <= 3; i++)
        {
            // The buttons are 96 pixels apart: x is 84 for Dépenses, 180 for Revenus and 276 for
            // Transferts.
            RAD[i] = Ajoute(new RadioButton { Text = libelles[i], Location = new Point(84 + (i - 1) * 96, 84), Size = new Size(94, 24), ForeColor = Theme.Gris });
        }
        Ajoute(new Label { Text = "Type", Location = new Point(14, 84), Size = new Size(70, 24), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Gris });
    }

    /// <summary>
    /// A default outside 1 to 3, for example 0 or 5, falls back to 1 (Dépenses), so exactly one
    /// button is always checked.
    /// </summary>
    protected override void Creation()
        => RAD[_typeDefaut is >= 1 and <= 3 ? _typeDefaut : 1].Checked = true;

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier("FAMILLE", "IDFAMILLE", Id);
        if (ligne == null)
            return false;

        SAI_Famille.Valeur = Txt(ligne["FAMILLE"]).Trim();

        // A NULL or out-of-range stored type also falls back to 1 rather than leaving every button
        // unchecked.
        var type = ligne["DEPREVTRANS"] is DBNull ? 1 : Convert.ToInt32(ligne["DEPREVTRANS"]);
        RAD[type is >= 1 and <= 3 ? type : 1].Checked = true;
        return true;
    }

    protected override bool Valide()
    {
        if (SAI_Famille.Valeur.Trim() == "")
            return Refuse(SAI_Famille, "Vous devez donner un nom à votre famille.");

        // If neither button 2 nor button 3 is checked, the value is 1, so even a state with no
        // button checked saves as Dépenses.
        var type = RAD[2].Checked ? 2 : RAD[3].Checked ? 3 : 1;

        var champs = new Dictionary<string, object?>
        {
            ["FAMILLE"] = SAI_Famille.Valeur.Trim(),
            ["DEPREVTRANS"] = type,
        };

        if (ModeOuverture == "Création")
            Bdd.Ajoute("FAMILLE", champs);
        else
            Bdd.Modifie("FAMILLE", champs, "IDFAMILLE", Id);

        return true;
    }
}

/// <summary>
/// Gestion des sous-familles : nom, famille de rattachement, mode de paiement par défaut et les deux couleurs propres
/// du type — le fond et le texte — avec un aperçu.
/// </summary>
public class Fiche_SOUSFAMILLE : FicheSimple
{
    private readonly long _idFamille;
    private readonly ChampSaisie LIBTYPE;
    private readonly ChampCombo Combo_IDFAMILLE;
    private readonly ChampCombo Combo_IDModePaiement;
    private readonly Panel APERCU;
    /// <summary>
    /// The background and text colors, as integers produced by Tresorerie.VersWinDev. 0 means no
    /// color, and Valide refuses a background of 0.
    /// </summary>
    private int _coulType;
    private int _coulLib;

    public Fiche_SOUSFAMILLE(string mode, long id, long idFamille = 0)
        : base("Gestion des sous-familles", 520, 254, mode, id, 426, 44)
    {
        _idFamille = idFamille;

        LIBTYPE = Saisie("Sous-famille", 14, 44, 396, libelle: 120);
        Combo_IDFAMILLE = Ajoute(new ChampCombo { Libelle = "Famille", LargeurLibelle = 120, Location = new Point(14, 76), Size = new Size(396, 26) });
        // The family list is loaded only once, when the form is built.
        Combo_IDFAMILLE.Remplit(Bdd.Requete("SELECT IDFAMILLE, FAMILLE FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")), "FAMILLE", "IDFAMILLE");

        Combo_IDModePaiement = Ajoute(new ChampCombo { Libelle = "Mode de paiement", LargeurLibelle = 120, Location = new Point(14, 106), Size = new Size(366, 26) });
        RemplitModes();

        Plus(384, 108, "Créer un mode de paiement", () =>
        {
            // If Droits.Autorise refuses P_MODEPAIEMENT, the creation form is never opened.
            if (!Droits.Autorise("P_MODEPAIEMENT"))
                return;
            using var fenetre = new Fiche_MODEPAIEMENT("Création", 0);
            if (fenetre.ShowDialog(this) != DialogResult.OK)
                return;
            // The list is refilled before selecting, so the newly created mode's id is present
            // when it is chosen through IdCree.
            RemplitModes();
            Combo_IDModePaiement.Valeur = fenetre.IdCree;
        });

        Ajoute(new Label { Text = "Couleur", Location = new Point(14, 140), Size = new Size(120, 26), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Gris });

        APERCU = Ajoute(new Panel { Location = new Point(134, 138), Size = new Size(120, 40) });
        // The preview is drawn entirely in this Paint handler. The color buttons and name edits
        // only call Invalidate to trigger a repaint.
        APERCU.Paint += (_, e) => DessineApercu(e.Graphics);

        var BTN_FOND = Ajoute(new BoutonValriLin { Text = "Couleur...", Location = new Point(262, 138), Size = new Size(120, 24) });
        var BTN_TEXTE = Ajoute(new BoutonValriLin { Text = "Couleur du texte...", Location = new Point(262, 166), Size = new Size(148, 24) });

        Ajoute(new Label
        {
            Text = "La couleur du texte n'est utilisée qu'avec l'affichage « Couleurs franches » de l'écran des opérations.",
            Location = new Point(14, 198),
            Size = new Size(490, 20),
            ForeColor = Theme.Gris,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Italic),
        });

        BTN_FOND.Click += (_, _) => Protege(() =>
        {
            // The preview is only redrawn when the dialog was confirmed, because ChoisitCouleur
            // leaves the value unchanged on cancel.
            if (ChoisitCouleur(ref _coulType))
                APERCU.Invalidate();
        });
        BTN_TEXTE.Click += (_, _) => Protege(() =>
        {
            if (ChoisitCouleur(ref _coulLib))
                APERCU.Invalidate();
        });

        // The preview shows the current name, so every change to the name repaints it.
        LIBTYPE.Modification += (_, _) => APERCU.Invalidate();
    }

    private void RemplitModes()
        => Combo_IDModePaiement.Remplit(Bdd.Requete("SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT ORDER BY " + Bdd.Alpha("NOMMODEPAIEMENT")), "NOMMODEPAIEMENT", "IDMODEPAIEMENT");

    /// <summary>
    /// Ouvre le sélecteur de couleur et convertit le choix au format enregistré ; le noir pur est remplacé par un
    /// quasi-noir, 0 signifiant « aucune couleur ».
    /// </summary>
    private bool ChoisitCouleur(ref int couleur)
    {
        using var fenetre = new ColorDialog
        {
            FullOpen = true,
            Color = Tresorerie.Couleur(couleur, Color.White),
        };
        if (fenetre.ShowDialog(this) != DialogResult.OK)
            return false;

        couleur = Tresorerie.VersWinDev(fenetre.Color);
        // This keeps a confirmed choice from ever leaving 0, which elsewhere means "no color" and
        // would make Valide ask for a color again.
        if (couleur == 0)
            couleur = Tresorerie.VersWinDev(Color.FromArgb(1, 1, 1));

        return true;
    }

    /// <summary>
    /// L'aperçu à côté des boutons « Couleur » et « Couleur du texte ».
    /// </summary>
    private void DessineApercu(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The zone is inset so the pen stays inside the panel. For a 120×40 panel it is 117×37
        // starting at (1,1), so Right is 118 and Bottom is 38.
        var zone = new Rectangle(1, 1, APERCU.Width - 3, APERCU.Height - 3);
        using var chemin = new GraphicsPath();
        var r = 12;
        // Four 12-pixel arcs, one per corner, go clockwise from the top-left. CloseFigure then
        // joins the straight edges into a rounded rectangle.
        chemin.AddArc(zone.Left, zone.Top, r, r, 180, 90);
        chemin.AddArc(zone.Right - r, zone.Top, r, r, 270, 90);
        chemin.AddArc(zone.Right - r, zone.Bottom - r, r, r, 0, 90);
        chemin.AddArc(zone.Left, zone.Bottom - r, r, r, 90, 90);
        chemin.CloseFigure();

        // Both the fill and the border come from the background value, through Tresorerie.Fond and
        // Tresorerie.Bord.
        using var brosse = new SolidBrush(Tresorerie.Fond(_coulType));
        g.FillPath(brosse, chemin);
        using var stylo = new Pen(Tresorerie.Bord(_coulType));
        g.DrawPath(stylo, chemin);

        // Both lines use the text color. When Tresorerie.Texte uses its fallback, the sample
        // amount takes Theme.Texte and the name takes a fixed grey.
        var couleurTexte = Tresorerie.Texte(_coulLib, Theme.Texte);
        TextRenderer.DrawText(g, "1 234,56", Theme.PoliceTitre, new Rectangle(6, 3, zone.Width - 8, 18), couleurTexte, TextFormatFlags.Left);

        var couleurLib = Tresorerie.Texte(_coulLib, Color.FromArgb(74, 90, 107));
        // A long name is cut with an ellipsis so that it fits inside the 17-pixel-high strip under
        // the amount.
        TextRenderer.DrawText(g, LIBTYPE.Valeur, Theme.Police, new Rectangle(6, 19, zone.Width - 8, 17), couleurLib, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// A new sub-family is preselected in the family passed by the caller; the default of 0 selects
    /// nothing.
    /// </summary>
    protected override void Creation()
        => Combo_IDFAMILLE.Valeur = _idFamille;

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier("SOUSFAMILLE", "IDSOUSFAMILLE", Id);
        if (ligne == null)
            return false;

        LIBTYPE.Valeur = Txt(ligne["SOUSFAMILLE"]).Trim();
        Combo_IDFAMILLE.Valeur = ligne["IDFAMILLE"] is DBNull ? 0L : Convert.ToInt64(ligne["IDFAMILLE"]);
        Combo_IDModePaiement.Valeur = ligne["IDMODEPAIEMENT"] is DBNull ? 0L : Convert.ToInt64(ligne["IDMODEPAIEMENT"]);
        // NULL colors read as 0, so such a row has to be given a background color before it can be
        // saved again.
        _coulType = ligne["COULTYPE"] is DBNull ? 0 : Convert.ToInt32(ligne["COULTYPE"]);
        _coulLib = ligne["COULLIB"] is DBNull ? 0 : Convert.ToInt32(ligne["COULLIB"]);
        return true;
    }

    protected override bool Valide()
    {
        if (LIBTYPE.Valeur.Trim() == "")
            return Refuse(LIBTYPE, "Donnez un nom à cette sous- famille !");

        if (Combo_IDFAMILLE.ValeurId == 0)
            return Refuse(Combo_IDFAMILLE, "Choisissez la famille de cette sous-famille.");

        // The picker opens directly, but Valide returns false even if a color is chosen, so the
        // user must validate once more to save.
        if (_coulType == 0)
        {
            Outils.Info("Choisissez la couleur associée à cette sous-famille !");
            ChoisitCouleur(ref _coulType);
            return false;
        }

        if (Combo_IDModePaiement.ValeurId == 0)
            return Refuse(Combo_IDModePaiement, "Vous devez sélectionner un mode de paiement par défaut.");

        var champs = new Dictionary<string, object?>
        {
            ["SOUSFAMILLE"] = LIBTYPE.Valeur.Trim(),
            ["IDFAMILLE"] = Combo_IDFAMILLE.ValeurId,
            ["IDMODEPAIEMENT"] = Combo_IDModePaiement.ValeurId,
            ["COULTYPE"] = _coulType,
            ["COULLIB"] = _coulLib,
        };

        if (ModeOuverture == "Création")
            Bdd.Ajoute("SOUSFAMILLE", champs);
        else
            Bdd.Modifie("SOUSFAMILLE", champs, "IDSOUSFAMILLE", Id);

        return true;
    }
}

/// <summary>
/// Choix du compte vers lequel transférer ; ``Valeur`` vaut -2 lorsqu'on renonce au transfert.
/// </summary>
public class Popup_Compte : FenetreTitre
{
    private readonly ChampCombo Combo_IDCompteTransfert;

    /// <summary>
    /// Starts at -2, so any way of closing other than a confirmed OK reports that no transfer is
    /// wanted.
    /// </summary>
    public long Valeur { get; private set; } = -2;

    public Popup_Compte(long idCompteActuel)
        : base("Transfert vers quel compte ?", 420, 128, redimensionnable: false)
    {
        StartPosition = FormStartPosition.CenterParent;

        Combo_IDCompteTransfert = new ChampCombo { Libelle = "Compte", LargeurLibelle = 70, Location = new Point(14, 44), Size = new Size(392, 26) };
        // The current account is passed as @C so that the extra condition removes it from the
        // list, and an account cannot transfer to itself.
        Combo_IDCompteTransfert.Remplit(Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", " AND IDCOMPTE <> @C"), ("@C", idCompteActuel)), "NOMCOMPTE", "IDCOMPTE");
        Controls.Add(Combo_IDCompteTransfert);

        var BTN_Valide = new BoutonValriLin { Text = "OK", Location = new Point(222, 90), Size = new Size(88, 26), Principal = true };
        var BTN_Abandon = new BoutonValriLin { Text = "Sans transfert", Location = new Point(316, 90), Size = new Size(90, 26) };
        Controls.Add(BTN_Valide);
        Controls.Add(BTN_Abandon);
        // Making the abandon button the CancelButton lets Escape trigger the same "no transfer"
        // path.
        CancelButton = BTN_Abandon;

        BTN_Valide.Click += (_, _) =>
        {
            // A ValeurId of 0 means no account is selected; the popup stays open and Valeur is
            // unchanged.
            if (Combo_IDCompteTransfert.ValeurId == 0)
            {
                Outils.Info("Choisissez le compte de destination du transfert.");
                return;
            }
            Valeur = Combo_IDCompteTransfert.ValeurId;
            DialogResult = DialogResult.OK;
            Close();
        };
        BTN_Abandon.Click += (_, _) =>
        {
            // Valeur is reset explicitly, so the caller sees -2 together with DialogResult.Cancel.
            Valeur = -2;
            DialogResult = DialogResult.Cancel;
            Close();
        };
    }
}
