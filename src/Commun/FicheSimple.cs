using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Fiche d'un enregistrement, ouverte en « Création », « Modif » ou « Consultation » : à l'ouverture
/// <see cref="Creation"/> prépare une nouvelle fiche, ou <see cref="Lit"/> lit l'enregistrement <see cref="Id"/> ;
/// le bouton OK appelle <see cref="Valide"/> et ferme la fiche si l'enregistrement est fait. Les boutons OK et Annuler
/// sont l'un sous l'autre à la place donnée.
/// </summary>
public abstract class FicheSimple : FenetreTitre
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private Control? _champInitial;

    protected FicheSimple(string titre, int largeur, int hauteur, string mode, long id, int xBoutons, int yBoutons)
        : base(titre, largeur, hauteur)
    {
        ModeOuverture = mode;
        Id = id;
        var ok = new BoutonCampinGest { Text = "OK", Principal = true, Location = new Point(xBoutons, yBoutons), Size = new Size(80, 30) };
        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(xBoutons, yBoutons + 36), Size = new Size(80, 30) };
        ok.Click += (_, _) => Protege(Enregistre);
        annuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(ok);
        Controls.Add(annuler);
        CancelButton = annuler;
        Load += (_, _) =>
        {
            // The buttons exist before the fields; they are put last in the tab order.
            ok.TabIndex = Controls.Count;
            annuler.TabIndex = Controls.Count + 1;
            Protege(Ouvre);
        };
        Shown += (_, _) => Focalise(_champInitial);
    }

    /// <summary>« Création », « Modif » ou « Consultation ».</summary>
    protected string ModeOuverture { get; }

    /// <summary>Identifiant de l'enregistrement (0 en création, tant que rien n'est enregistré).</summary>
    protected long Id { get; set; }

    /// <summary>Les bulles d'aide de la fiche.</summary>
    protected ToolTip Bulle { get; } = new();

    /// <summary>Le champ qui a la main à l'ouverture.</summary>
    protected Control ChampInitial { set => _champInitial = value; }

    /// <summary>Prépare une nouvelle fiche (valeurs par défaut) ; rien par défaut.</summary>
    protected virtual void Creation() { }

    /// <summary>Lit l'enregistrement <see cref="Id"/> dans les champs ; faux s'il n'existe pas.</summary>
    protected abstract bool Lit();

    /// <summary>Contrôle les champs et enregistre ; faux si un contrôle refuse (la fiche reste ouverte).</summary>
    protected abstract bool Valide();

    private void Ouvre()
    {
        if (ModeOuverture == "Création")
            Creation();
        else if (!Lit())
        {
            Outils.Info("Cette fiche n'existe plus : elle a peut-être été supprimée depuis un autre poste.");
            // The window is still loading here; it closes once loaded.
            BeginInvoke(new Action(Close));
        }
    }

    private void Enregistre()
    {
        if (!Valide())
            return;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Refus d'une saisie : montre le message, rend la main au champ et renvoie faux (pour <c>return Refuse(...)</c>).</summary>
    protected bool Refuse(Control c, string message)
    {
        Outils.Info(message);
        Focalise(c);
        return false;
    }

    private static void Focalise(Control? c)
    {
        if (c is ChampSaisie s)
            s.Saisie.Focus();
        else
            c?.Focus();
    }

    /// <summary>Exécute une action de la fiche ; une erreur est montrée et notée au journal, la fiche reste ouverte.</summary>
    protected void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex); }
    }

    /// <summary>Pose un contrôle sur la fiche et le rend.</summary>
    protected T Ajoute<T>(T controle) where T : Control
    {
        Controls.Add(controle);
        return controle;
    }

    /// <summary>
    /// Champ de saisie posé sur la fiche : libellé de <paramref name="libelle"/> pixels, au plus
    /// <paramref name="maxLength"/> caractères (0 : sans limite).
    /// </summary>
    protected ChampSaisie Saisie(string texte, int x, int y, int largeur, int hauteur = 28, int libelle = 110, int maxLength = 0)
        => Ajoute(new ChampSaisie
        {
            Libelle = texte, LargeurLibelle = libelle, MaxLength = maxLength,
            Location = new Point(x, y), Size = new Size(largeur, hauteur),
        });

    /// <summary>Champ de montant (cadré à droite), à lire par <see cref="ValMontant"/>.</summary>
    protected ChampSaisie Montant(string texte, int x, int y, int largeur, int largeurLibelle = 110)
    {
        var c = Saisie(texte, x, y, largeur, 28, largeurLibelle, 20);
        c.AlignementDroite = true;
        return c;
    }

    /// <summary>Affiche un montant à la française (1 234,56).</summary>
    protected void AfficheMontant(ChampSaisie c, decimal montant) => c.Valeur = montant.ToString("N2", Fr);

    /// <summary>Le montant d'un champ ; les séparateurs de milliers et le signe € sont ignorés.</summary>
    protected decimal ValMontant(ChampSaisie c)
        => Outils.Val(c.Valeur.Replace("€", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", ""));

    /// <summary>Petit bouton « + » à côté d'un champ, avec sa bulle d'aide.</summary>
    protected Control Plus(int x, int y, string aide, Action action)
    {
        var b = Ajoute(new BoutonCampinGest { Text = "+", Location = new Point(x, y), Size = new Size(24, 24), TabStop = false });
        Bulle.SetToolTip(b, aide);
        b.Click += (_, _) => Protege(action);
        return b;
    }

    /// <summary>Le texte d'une colonne lue ("" si elle est vide).</summary>
    protected static string Txt(object valeur) => valeur is null or DBNull ? "" : Convert.ToString(valeur, CultureInfo.CurrentCulture);

    /// <summary>Le nombre d'une colonne lue (0 si elle est vide).</summary>
    protected static decimal Dec(object valeur) => valeur is null or DBNull ? 0 : Convert.ToDecimal(valeur);
}
