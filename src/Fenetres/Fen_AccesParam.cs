/*
 * Shows a modal password prompt with an on-screen keyboard and reports whether the typed text
 * matched an expected code. The abstract base builds the form and, on OK, asks the subclass for
 * the expected code through MotDePasseAttendu, then compares the two exactly; an empty expected
 * code means no entry can be accepted. Each subclass exposes a static Ouvre that builds an
 * instance, runs it modally through the base Ouvre and returns Resultat. The mobile variant builds
 * its code from a stored prefix plus the current local date and hour, and the PA variant reverses
 * the last eight characters of the licence string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Base des boîtes d'accès paramètres : mot de passe + clavier virtuel (form standard).</summary>
public abstract class FenetreAccesParam : Form
{
    protected readonly ChampSaisie Sai_PassWord;
    private readonly ClavierTactile FI_CLAVIER;

    /// <summary>Mot de passe attendu (calculé au moment du OK).</summary>
    protected abstract string MotDePasseAttendu();

    /// <summary>True si validé.</summary>
    public bool Resultat { get; private set; }

    protected FenetreAccesParam(string titre)
    {
        Text = titre;
        Name = GetType().Name;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        // Load handlers run in subscription order, so screen scaling is applied before
        // FenetreAccesParam_Load decides whether to hide the keyboard.
        Load += (_, _) => EchelleEcran.Applique(this);
        BackColor = Color.White;
        Font = Theme.Police;
        ClientSize = new Size(1018, 416);
        PositionFenetre.Memorise(this);
        Sai_PassWord = new ChampSaisie { Name = "Sai_PassWord", Location = new Point(13, 15), Size = new Size(548, 33), Libelle = "Mot de passe", LargeurLibelle = 125, MaxLength = 250, TabIndex = 0 };
        // Masks the typed characters with the system password character.
        Sai_PassWord.Saisie.UseSystemPasswordChar = true;
        Controls.Add(Sai_PassWord);
        Button ok = new() { Name = "OK", Text = "OK", Location = new Point(903, 12), Size = new Size(110, 45), TabIndex = 1 };
        Theme.StyleBoutonAction(ok, "IA_ok_gris_24.png", 8);
        Button annuler = new() { Name = "Annuler", Text = "Annuler", Location = new Point(903, 63), Size = new Size(110, 45), TabIndex = 2 };
        Theme.StyleBoutonAction(annuler, "IA_annuler_gris_24.png", 8);
        Controls.Add(ok);
        Controls.Add(annuler);
        AcceptButton = ok;
        CancelButton = annuler;
        FI_CLAVIER = new ClavierTactile { Name = "FI_CLAVIER", Location = new Point(-1, 129), Size = new Size(1020, 286), TabStop = false };
        Controls.Add(FI_CLAVIER);
        // The keyboard sends its keys to whatever ChampDestination points at; resetting it on
        // Enter keeps it bound to the password box, and the next line sets it so keys work before
        // the field first gets focus.
        Sai_PassWord.Saisie.Enter += (_, _) => FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie;
        FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie;
        ok.Click += (_, _) => OK_Clic();
        annuler.Click += (_, _) => { Resultat = false; Close(); };
        Load += FenetreAccesParam_Load;
        Shown += (_, _) => Sai_PassWord.Saisie.Focus();
    }

    /// <summary>Message si le mot de passe est indisponible.</summary>
    protected virtual string MessageIndisponible => "Le mot de passe saisi n'est pas correct.";

    private void OK_Clic()
    {
        string saisi = Sai_PassWord.Saisie.Text;
        // Only spaces are stripped, so input made only of spaces counts as empty: the user is told
        // and focus goes back to the field without computing the expected code.
        if (saisi.Replace(" ", "") == "")
        {
            Outils.Info("Vous n'avez rien saisi."); Sai_PassWord.Saisie.Focus(); return;
        }
        string attendu = MotDePasseAttendu();
        // An empty expected code means none could be derived (no prefix, or no licence string), so
        // every entry is refused with the subclass's message.
        if (attendu == "")
        {
            Outils.Info(MessageIndisponible); return;
        }
        // Ordinal comparison is case-sensitive and character by character; on a match the dialog
        // closes with Resultat set to true, otherwise it stays open for another try.
        if (string.Equals(saisi, attendu, StringComparison.Ordinal))
        {
            Resultat = true; Close(); return;
        }
        Outils.Info("Le mot de passe saisi n'est pas correct.");
    }

    /// <summary>Raccourci ShowDialog + retour true si OK.</summary>
    protected static bool Ouvre(IWin32Window? parent, FenetreAccesParam f)
    {
        // The form is disposed once the modal loop ends; Resultat is read before that, and it
        // stays false if the window is closed by any means other than OK.
        using (f)
        {
            f.ShowDialog(parent);
            return f.Resultat;
        }
    }

    private void FenetreAccesParam_Load(object? sender, EventArgs e)
    {
        if (Globales.bNePasUtiliseClavierVirtuel || !Edition.ClavierVirtuel)
        {
            FI_CLAVIER.Visible = false;
            // Hides the keyboard and removes its 286-pixel height from the client area, so a
            // 416-pixel-high form shrinks to 130 and only the field and buttons remain.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height - 286);
        }
        else
        {
            Outils.VerifClavier();
        }
    }
}

/// <summary>Accès paramètres mobile (code du jour).</summary>
public class Fen_AccesParamMobile : FenetreAccesParam
{
    public Fen_AccesParamMobile() : base("Saisie code admin") { }

    protected override string MotDePasseAttendu()
    {
        // The prefix is the maker's secret, kept out of the program; without it no code is accepted.
        string prefixe = SecretsLus.Lit("PrefixeCodeAdmin");
        if (prefixe == "") return "";
        // Now is read once, so the date part and the hour part always come from the same instant.
        DateTime now = DateTime.Now;
        // For day 5 of month 3 at 14:20 local time, the code is the prefix followed by 05/03/, the
        // four-digit year and then 14, so it changes every hour; the slash in the format is
        // replaced by the current culture's date separator.
        return prefixe + now.ToString("dd/MM/yyyy") + now.ToString("HH");
    }

    /// <summary>True si mot de passe correct.</summary>
    public static bool Ouvre(IWin32Window? parent) => FenetreAccesParam.Ouvre(parent, new Fen_AccesParamMobile());
}

/// <summary>Accès paramètres PA (clé de licence inversée).</summary>
public class Fen_AccesParamPA : FenetreAccesParam
{
    public Fen_AccesParamPA() : base("Saisie code admin") { }

    protected override string MotDePasseAttendu()
    {
        string n = Globales.MaChaineLicence ?? "";
        // Keeps at most the last eight characters; for a licence string of ABCD12345678 this gives
        // 12345678, and the loop below turns it into 87654321. A shorter string is reversed whole,
        // and a null one gives an empty code.
        string huit = n.Length > 8 ? n[^8..] : n;
        char[] rev = new char[huit.Length];
        for (int i = 0; i < rev.Length; i++)
        {
            rev[i] = huit[rev.Length - 1 - i];
        }
        return new string(rev);
    }

    /// <summary>True si mot de passe correct.</summary>
    public static bool Ouvre(IWin32Window? parent) => FenetreAccesParam.Ouvre(parent, new Fen_AccesParamPA());
}
