/*
 * Edits collaborators (PERSONNE), their rights profiles (GROUPWARE) and the accounts each
 * collaborator may see (COMPTEVISIBLE) through three WinForms screens backed by a Firebird
 * database. Fiche_Personne fills its controls in Lit and saves them in Valide. Before saving, it
 * refuses any change that would leave no collaborator who has both no groupware and no account
 * restriction. It then writes the account restriction separately in EnregistreComptes.
 * Fen_GroupwareTableau lists the groupwares and opens Fiche_GROUPWARE for editing. Fiche_GROUPWARE
 * builds one checkbox per entry of its Cases table and stores each as a 0/1 column named after the
 * entry's key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fiche d'un collaborateur : coordonnées, groupware (droits) et comptes visibles.
/// </summary>
public class Fiche_Personne : FicheSimple
{
    private readonly ComboBox Combo_Civilite;
    private readonly ChampSaisie SAI_NOMPRENOM;
    private readonly ChampSaisie EMail;
    private readonly ChampSaisie Adresse;
    private readonly ChampSaisie CodePostal;
    private readonly ChampSaisie Ville;
    private readonly ChampSaisie Pays;
    private readonly ChampSaisie Telephone1;
    private readonly ChampSaisie Telephone2;
    private readonly ChampSaisie Mobile;
    private readonly ChampSaisie Telecopie;
    private readonly ChampSaisie Commentaire;
    private readonly ChampCombo Combo_Groupware;
    private readonly OngletTelralor ONG_Onglet1;
    private readonly RadioButton RadTousComptes;
    private readonly RadioButton RadComptesCoches;
    private readonly CheckedListBox TABLE_COMPTES;

    /// <summary>
    /// The order matters: CIVILITE is stored as the combo index plus one, so Madame is 1,
    /// Mademoiselle 2 and Monsieur 3, and reordering would change the meaning of values already
    /// saved.
    /// </summary>
    private static readonly string[] Civilites = new string[] { "Madame", "Mademoiselle", "Monsieur" };

    public Fiche_Personne(string mode = "Création", long id = 0L)
        : base("Gestion des collaborateurs", 614, 577, mode, id, 520, 38)
    {
        Ajoute(new Label
        {
            Text = "ATTENTION : pensez à laisser au moins une personne en mode \"Superviseur\"",
            Location = new Point(15, 44),
            Size = new Size(496, 20),
            ForeColor = Color.Red,
            Font = Theme.Police
        });
        // The tab control sits on the form while every field below sits inside a tab page, which
        // is why their coordinates go through Position.
        ONG_Onglet1 = Ajoute(new OngletTelralor { Location = new Point(15, 86), Size = new Size(586, 477) });

        TabPage voletCoordonnees = new TabPage("Coordonnées") { BackColor = Color.White };
        TabPage voletCommentaire = new TabPage("Commentaire") { BackColor = Color.White };
        TabPage voletComptes = new TabPage("Comptes") { BackColor = Color.White };
        // Tabs are added as Coordonnées, Comptes, Commentaire, so Comptes is index 1, the index
        // Valide selects when no account is checked.
        ONG_Onglet1.TabPages.AddRange(new TabPage[] { voletCoordonnees, voletComptes, voletCommentaire });

        // --- Volet Coordonnées ---
        AjouteA(voletCoordonnees, new Label
        {
            Text = "Civilité",
            Location = Position(21, 128),
            AutoSize = true,
            ForeColor = Theme.Gris,
            Font = Theme.Police
        });
        Combo_Civilite = AjouteA(voletCoordonnees, new ComboTelralor { Location = Position(91, 123), Width = 195 });
        // Only the three fixed entries are loaded, so SelectedIndex ranges over -1 to 2.
        Combo_Civilite.Items.AddRange(Civilites);

        // ChampVolet always uses a 70-pixel label; the last argument becomes MaxLength, here 50
        // characters for the name.
        SAI_NOMPRENOM = ChampVolet(voletCoordonnees, "Nom", 21, 153, 572, 32, 50);
        Bulle.SetToolTip(SAI_NOMPRENOM, "Nom + prénom du collaborateur");
        EMail = ChampVolet(voletCoordonnees, "E-Mail", 21, 214, 572, 32, 250);
        Adresse = ChampVolet(voletCoordonnees, "Adresse", 21, 244, 572, 90, 250);
        Adresse.Multiligne = true;
        CodePostal = ChampVolet(voletCoordonnees, "CP", 21, 334, 163, 32, 10);
        // Built directly instead of through ChampVolet because its label is 40 pixels wide, not
        // the helper's fixed 70.
        Ville = AjouteA(voletCoordonnees, new ChampSaisie
        {
            Libelle = "Ville",
            LargeurLibelle = 40,
            Location = Position(184, 334),
            Size = new Size(409, 32),
            MaxLength = 100
        });
        Pays = ChampVolet(voletCoordonnees, "Pays", 21, 364, 572, 32, 100);
        Telephone1 = ChampVolet(voletCoordonnees, "Tél. (1)", 21, 394, 279, 32, 20);
        // Built directly so it can sit on the same row as Tél. (1), starting at x 301.
        Telephone2 = AjouteA(voletCoordonnees, new ChampSaisie
        {
            Libelle = "Tél. (2)",
            LargeurLibelle = 70,
            Location = Position(301, 394),
            Size = new Size(292, 32),
            MaxLength = 20
        });
        Mobile = ChampVolet(voletCoordonnees, "Mobile", 21, 424, 279, 32, 20);
        Telecopie = AjouteA(voletCoordonnees, new ChampSaisie
        {
            Libelle = "Télécopie",
            LargeurLibelle = 70,
            Location = Position(301, 424),
            Size = new Size(292, 32),
            MaxLength = 20
        });

        AjouteA(voletCoordonnees, new Label
        {
            Text = "Droits utilisateur - Sélectionnez un profil de groupware" + Environment.NewLine +
                   "Sans groupware, le collaborateur est \"Superviseur\", c'est à dire avec tous les droits.",
            Location = Position(20, 470),
            Size = new Size(573, 36),
            Font = Theme.Police,
            ForeColor = Theme.Texte
        });
        // An id of 0 in this combo means no groupware, which the labels call Superviseur; Lit
        // writes 0 for a null column and Valide turns 0 back into NULL.
        Combo_Groupware = AjouteA(voletCoordonnees, new ChampCombo
        {
            Libelle = "Groupware",
            LargeurLibelle = 80,
            Location = Position(21, 509),
            Size = new Size(265, 24)
        });
        RemplitGroupwares();

        BoutonCampinGest boutonGroupwares = AjouteA(voletCoordonnees, new BoutonCampinGest
        {
            Location = Position(290, 509),
            Size = new Size(26, 24),
            Image = ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png", 0)
        });
        // Falls back to a "..." caption when the icon image could not be loaded, so the button is
        // never blank.
        if (boutonGroupwares.Image == null)
        {
            boutonGroupwares.Text = "...";
        }
        Bulle.SetToolTip(boutonGroupwares, "Gérer les Groupwares");
        boutonGroupwares.Click += (s, e) =>
        {
            // Opening the groupware list requires the P_GROUPWARE right; without it the click does
            // nothing.
            Protege(() =>
            {
                if (!Droits.Autorise("P_GROUPWARE"))
                {
                    return;
                }
                // The current choice is kept and reapplied after the combo is refilled, because
                // the dialog can add, rename or delete groupwares.
                object valeurPrecedente = Combo_Groupware.Valeur;
                using (Fen_GroupwareTableau tableau = new Fen_GroupwareTableau())
                {
                    tableau.ShowDialog(this);
                }
                RemplitGroupwares();
                Combo_Groupware.Valeur = valeurPrecedente;
            });
        };

        // --- Volet Comptes ---
        AjouteA(voletComptes, new Label
        {
            Text = "Comptes que ce collaborateur peut voir (sur le PC et sur le téléphone)." + Environment.NewLine +
                   "Ce réglage est indépendant du groupware : le groupware dit ce que le collaborateur peut faire (créer, modifier, pointer...), ce volet dit sur quels comptes. Il s'applique à tous, Superviseur compris." + Environment.NewLine +
                   "Un collaborateur limité à certains comptes n'a jamais accès à la gestion des collaborateurs, des groupwares ni de l'accès à distance, même sans groupware (sinon il pourrait rouvrir sa fiche et cocher d'autres comptes)." + Environment.NewLine +
                   "Exemple : un salarié qui saisit ses notes de frais ne voit que son compte de notes de frais, ni les banques ni leurs soldes.",
            Location = Position(21, 122),
            Size = new Size(560, 110),
            Font = Theme.Police,
            ForeColor = Theme.Texte
        });
        RadTousComptes = AjouteA(voletComptes, new RadioButton
        {
            Text = "Tous les comptes, y compris ceux créés plus tard",
            Location = Position(21, 238),
            Size = new Size(540, 24),
            ForeColor = Theme.Gris,
            Checked = true
        });
        RadComptesCoches = AjouteA(voletComptes, new RadioButton
        {
            Text = "Seulement les comptes cochés ci-dessous (un compte créé plus tard devra être coché ici)",
            Location = Position(21, 266),
            Size = new Size(560, 24),
            ForeColor = Theme.Gris
        });
        // The list is filled once, here, with every account sorted by name. Lit only changes the
        // checks, so accounts created while the form is open do not appear.
        TABLE_COMPTES = AjouteA(voletComptes, new CheckedListBox
        {
            Location = Position(41, 296),
            Size = new Size(520, 230),
            CheckOnClick = true,
            IntegralHeight = false,
            Font = Theme.Police
        });
        foreach (DataRow ligne in Bdd.Requete("SELECT IDCOMPTE, NOMCOMPTE FROM COMPTE ORDER BY " + Bdd.Alpha("NOMCOMPTE"),
                     Array.Empty<(string, object)>()).Rows)
        {
            // Each item keeps the account id beside its displayed name, so checks can be matched
            // to COMPTEVISIBLE rows by id rather than by text.
            TABLE_COMPTES.Items.Add(new ElementCompte
            {
                Id = Convert.ToInt64(ligne["IDCOMPTE"]),
                Nom = Txt(ligne["NOMCOMPTE"]).Trim()
            });
        }
        // The list can only be edited in "checked accounts" mode.
        RadComptesCoches.CheckedChanged += (s, e) =>
        {
            TABLE_COMPTES.Enabled = RadComptesCoches.Checked;
        };
        // Starts disabled to match RadTousComptes being checked by default.
        TABLE_COMPTES.Enabled = false;

        // --- Volet Commentaire ---
        Commentaire = AjouteA(voletCommentaire, new ChampSaisie
        {
            Libelle = "Commentaire",
            LibelleEnHaut = true,
            Multiligne = true,
            Location = Position(21, 122),
            Size = new Size(540, 420),
            MaxLength = 500
        });
    }

    private void RemplitGroupwares()
    {
        // Reloads the groupware names sorted by Bdd.Alpha, with IDGROUPWARE as the value behind
        // each name.
        Combo_Groupware.Remplit(
            Bdd.Requete("SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY " + Bdd.Alpha("NOMGROUPWARE"),
                Array.Empty<(string, object)>()),
            "NOMGROUPWARE", "IDGROUPWARE", "");
    }

    /// <summary>
    /// Vrai si le collaborateur est sans groupware et qu'aucun autre ne l'est.
    /// </summary>
    public static bool EstDernierSuperviseur(long id)
    {
        // A person who already has a groupware cannot be a supervisor, so the answer is false at
        // once.
        object groupware = Bdd.Valeur("SELECT IDGROUPWARE FROM PERSONNE WHERE PECLEUNIK = @P",
            new (string, object)[] { ("@P", id) });
        if (groupware != null && groupware != DBNull.Value)
        {
            return false;
        }
        // Otherwise counts the other people with a NULL groupware. For example, if person 5 and
        // person 7 both have none, asking about 5 counts 1 and returns false; only a count of 0
        // gives true.
        return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE IS NULL AND PECLEUNIK <> @P",
            new (string, object)[] { ("@P", id) })) == 0;
    }

    protected override void Creation()
    {
        // A new collaborator starts with no civility selected and with focus on the name field.
        Combo_Civilite.SelectedIndex = -1;
        ChampInitial = SAI_NOMPRENOM;
    }

    protected override bool Lit()
    {
        // A missing row makes Lit return false, and no field is filled.
        DataRow ligne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Id);
        if (ligne == null)
        {
            return false;
        }
        // Null CIVILITE is read as 0.
        int civilite = ligne["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(ligne["CIVILITE"]);
        // Values 1 to 3 map to indexes 0 to 2; anything else, such as 0 or 4, leaves no selection.
        // For example, 3 selects index 2, Monsieur.
        Combo_Civilite.SelectedIndex = civilite >= 1 && civilite <= 3 ? civilite - 1 : -1;
        SAI_NOMPRENOM.Valeur = Txt(ligne["NOMPRENOM"]);
        Combo_Groupware.Valeur = ligne["IDGROUPWARE"] is DBNull ? 0L : Convert.ToInt64(ligne["IDGROUPWARE"]);
        EMail.Valeur = Txt(ligne["EMAIL"]);
        Adresse.Valeur = Txt(ligne["ADRESSE"]);
        CodePostal.Valeur = Txt(ligne["CODEPOSTAL"]);
        Ville.Valeur = Txt(ligne["VILLE"]);
        Pays.Valeur = Txt(ligne["PAYS"]);
        Telephone1.Valeur = Txt(ligne["TELEPHONE1"]);
        Telephone2.Valeur = Txt(ligne["TELEPHONE2"]);
        Mobile.Valeur = Txt(ligne["MOBILE"]);
        Telecopie.Valeur = Txt(ligne["TELECOPIE"]);
        Commentaire.Valeur = Txt(ligne["COMMENTAIRE"]);
        // The window title is rebuilt from the loaded name.
        Text = "Gestion de : " + SAI_NOMPRENOM.Valeur.Trim();

        // The column check lets a database without COMPTESLIMITES load; such a person is shown
        // with access to all accounts.
        bool limite = ligne.Table.Columns.Contains("COMPTESLIMITES")
                      && !(ligne["COMPTESLIMITES"] is DBNull)
                      && Convert.ToInt32(ligne["COMPTESLIMITES"]) == 1;
        // Both radios are set explicitly. Checking RadComptesCoches also fires its handler, which
        // enables or disables the list.
        RadComptesCoches.Checked = limite;
        RadTousComptes.Checked = !limite;
        if (limite)
        {
            // Builds the set of account ids this person may see, then checks each list item whose
            // id is in the set. In unrestricted mode the checks are left as built, all unchecked.
            HashSet<long> visibles = new HashSet<long>(
                Bdd.Requete("SELECT IDCOMPTE FROM COMPTEVISIBLE WHERE PECLEUNIK = @P",
                        new (string, object)[] { ("@P", Id) })
                    .Rows.Cast<DataRow>()
                    .Select(x => Convert.ToInt64(x["IDCOMPTE"])));
            for (int i = 0; i < TABLE_COMPTES.Items.Count; i++)
            {
                TABLE_COMPTES.SetItemChecked(i, visibles.Contains(((ElementCompte)TABLE_COMPTES.Items[i]).Id));
            }
        }
        return true;
    }

    protected override bool Valide()
    {
        // The name is the only required field; the other checks below run only once it is filled.
        if (Obligatoire.Refuse(SAI_NOMPRENOM, "Veuillez indiquer le nom/prénom du collaborateur."))
        {
            return false;
        }
        long idGroupware = Combo_Groupware.ValeurId;
        // Only applies to an existing person. A person being created is not yet in PERSONNE, so
        // EstDernierSuperviseur cannot concern them.
        if (idGroupware != 0L && ModeOuverture != "Création" && EstDernierSuperviseur(Id))
        {
            Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : laissez-le sans groupware.");
            Combo_Groupware.Combo.Focus();
            return false;
        }
        // Whenever the edited person would lose full powers, whether through a groupware or
        // through restricted accounts, another unrestricted supervisor must exist. In creation the
        // key 0 is passed, so every existing person is counted as long as no row has key 0.
        if (idGroupware != 0L || RadComptesCoches.Checked)
        {
            if (!ResteUnAdministrateur(ModeOuverture == "Création" ? 0L : Id))
            {
                Outils.Info("Il doit rester au moins un \"Superviseur\" (sans groupware) qui voit tous les comptes :" + Environment.NewLine +
                            "sinon plus personne ne pourrait gérer les collaborateurs.");
                return false;
            }
        }
        // Restricted mode with nothing checked is refused and the Comptes tab is brought forward.
        if (RadComptesCoches.Checked && TABLE_COMPTES.CheckedItems.Count == 0)
        {
            Outils.Info("Cochez au moins un compte, ou choisissez « Tous les comptes ».");
            ONG_Onglet1.SelectedIndex = 1;
            return false;
        }

        Dictionary<string, object> valeurs = new Dictionary<string, object>
        {
            ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
            ["CIVILITE"] = Combo_Civilite.SelectedIndex + 1,
            ["IDGROUPWARE"] = idGroupware == 0L ? DBNull.Value : (object)idGroupware,
            ["EMAIL"] = EMail.Valeur,
            ["ADRESSE"] = Adresse.Valeur,
            ["CODEPOSTAL"] = CodePostal.Valeur,
            ["VILLE"] = Ville.Valeur,
            ["PAYS"] = Pays.Valeur,
            ["TELEPHONE1"] = Telephone1.Valeur,
            ["TELEPHONE2"] = Telephone2.Valeur,
            ["MOBILE"] = Mobile.Valeur,
            ["TELECOPIE"] = Telecopie.Valeur,
            ["COMMENTAIRE"] = Commentaire.Valeur
        };
        if (ModeOuverture == "Création")
        {
            // Id must hold the new key before EnregistreComptes runs, because the restriction rows
            // are written against it.
            Id = Bdd.AjouteId("PERSONNE", valeurs, "PECLEUNIK");
        }
        else
        {
            Bdd.Modifie("PERSONNE", valeurs, "PECLEUNIK", Id);
        }
        // Runs after the PERSONNE row exists in both modes. Its own failures are caught inside, so
        // Valide still returns true.
        EnregistreComptes();
        return true;
    }

    /// <summary>
    /// Vrai s'il reste, en dehors du collaborateur indiqué, un Superviseur qui voit tous les comptes.
    /// </summary>
    private static bool ResteUnAdministrateur(long id)
    {
        try
        {
            // A supervisor who sees everything has a null or 0 groupware and a null or 0
            // COMPTESLIMITES; the edited person is excluded by key.
            return Convert.ToInt32(Bdd.Valeur(
                "SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(IDGROUPWARE, 0) = 0 AND COALESCE(COMPTESLIMITES, 0) = 0 AND PECLEUNIK <> @P",
                new (string, object)[] { ("@P", id) })) > 0;
        }
        catch (FbException)
        {
            // Base pas encore à jour (pas de colonne COMPTESLIMITES).
            return Convert.ToInt32(Bdd.Valeur(
                "SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(IDGROUPWARE, 0) = 0 AND PECLEUNIK <> @P",
                new (string, object)[] { ("@P", id) })) > 0;
        }
    }

    private void EnregistreComptes()
    {
        try
        {
            // Sets the flag and then replaces the person's visible accounts: all existing rows are
            // deleted and one row per checked account is inserted. In all-accounts mode the delete
            // leaves the table empty for this person.
            Bdd.Execute("UPDATE PERSONNE SET COMPTESLIMITES = @L WHERE PECLEUNIK = @P",
                new (string, object)[] { ("@L", RadComptesCoches.Checked ? 1 : 0), ("@P", Id) });
            Bdd.Execute("DELETE FROM COMPTEVISIBLE WHERE PECLEUNIK = @P",
                new (string, object)[] { ("@P", Id) });
            if (RadComptesCoches.Checked)
            {
                foreach (ElementCompte compte in TABLE_COMPTES.CheckedItems)
                {
                    Bdd.Execute("INSERT INTO COMPTEVISIBLE (PECLEUNIK, IDCOMPTE) VALUES (@P, @C)",
                        new (string, object)[] { ("@P", Id), ("@C", compte.Id) });
                }
            }
        }
        catch (FbException)
        {
            // A Firebird error is reported only when accounts were being restricted. In
            // all-accounts mode the failure passes silently.
            if (RadComptesCoches.Checked)
            {
                Outils.Info("Les comptes visibles n'ont pas pu être enregistrés : la base n'est pas encore à jour." + Environment.NewLine +
                            "Relancez le logiciel (la base se met à jour à l'ouverture du dossier), puis recommencez.");
            }
        }
        // Called whether or not saving succeeded.
        ComptesVisibles.Oublie();
    }

    /// <summary>
    /// Position dans un volet à partir des coordonnées de la fiche.
    /// </summary>
    internal static Point Position(int x, int y)
    {
        // Turns coordinates measured on the form into coordinates inside a tab page by subtracting
        // 15 and 112. For example, Position(21, 128) gives (6, 16).
        return new Point(x - 15, y - 112);
    }

    /// <summary>
    /// Returns the same control it adds, so a field can be created, placed and assigned in one
    /// expression.
    /// </summary>
    internal static T AjouteA<T>(TabPage volet, T controle) where T : Control
    {
        volet.Controls.Add(controle);
        return controle;
    }

    /// <summary>
    /// Every field built here shares the 70-pixel label width; callers supply only the label text,
    /// position, size and length limit.
    /// </summary>
    private static ChampSaisie ChampVolet(TabPage volet, string libelle, int x, int y, int largeur, int hauteur, int max)
    {
        return AjouteA(volet, new ChampSaisie
        {
            Libelle = libelle,
            LargeurLibelle = 70,
            Location = Position(x, y),
            Size = new Size(largeur, hauteur),
            MaxLength = max
        });
    }

    /// <summary>
    /// List item for TABLE_COMPTES; the CheckedListBox displays the text returned by ToString,
    /// which is the trimmed account name.
    /// </summary>
    private sealed class ElementCompte
    {
        public long Id;
        public string Nom = "";

        public override string ToString()
        {
            return Nom;
        }
    }
}

/// <summary>
/// Liste des groupwares (profils de droits).
/// </summary>
public class Fen_GroupwareTableau : TableauSP
{
    /// <summary>
    /// Lists groupwares by name, keyed by IDGROUPWARE, with a single visible column.
    /// </summary>
    public Fen_GroupwareTableau()
        : base("Gestion des Groupwares", 401, 288,
            "SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY " + Bdd.Alpha("NOMGROUPWARE"),
            "IDGROUPWARE",
            new (string, string, int)[] { ("NOMGROUPWARE", "Groupware (droits d'accès)", 0) })
    {
    }

    protected override void Nouveau()
    {
        OuvreFiche(new Fiche_GROUPWARE("Création", 0L));
    }

    protected override void Modifier()
    {
        // Without a selected row the command does nothing.
        if (IdSelectionne != 0L)
        {
            OuvreFiche(new Fiche_GROUPWARE("Modif", IdSelectionne));
        }
    }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0L || !Outils.OuiNon("Voulez-vous supprimer l'enregistrement?"))
        {
            return;
        }
        // People using the groupware are first set back to no groupware, so no PERSONNE row keeps
        // pointing at a deleted id. As a result they become supervisors with every right.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE IDGROUPWARE = @I",
            new (string, object)[] { ("@I", id) });
        Bdd.Execute("DELETE FROM GROUPWARE WHERE IDGROUPWARE = @I",
            new (string, object)[] { ("@I", id) });
        // Flags the list as changed and redraws it without the deleted row.
        Modifie = true;
        Affiche();
    }
}

/// <summary>
/// Fiche d'un groupware : une case à cocher par droit, rangées par volet.
/// </summary>
public class Fiche_GROUPWARE : FicheSimple
{
    private readonly ChampSaisie NOMGROUPWARE;
    /// <summary>
    /// Maps each right key to its checkbox; the key is also the GROUPWARE column that Lit reads and
    /// Valide writes.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _cases = new Dictionary<string, CheckBox>();

    /// <summary>
    /// The position of each name is the tab index used as the second item of every Cases entry.
    /// </summary>
    private static readonly string[] Volets = new string[]
    {
        "Règles de paramétrage", "Règles d'Ajout", "Règles de Modification",
        "Règles de Suppression", "Analyses et éditions", "Règles Diverses"
    };

    /// <summary>
    /// Each entry is the column key, the tab index in Volets and the label; [L] in a label is
    /// replaced by the product name when the checkbox is created.
    /// </summary>
    internal static readonly (string, int, string)[] Cases = new (string, int, string)[]
    {
        ("P_COMPTE", 0, "Peut créer, modifier et supprimer les comptes"),
        ("P_FAMILLE", 0, "Peut créer, modifier et supprimer les familles et sous-familles"),
        ("P_SIMULATION", 0, "Peut créer, modifier et supprimer les simulations"),
        ("P_MODEPAIEMENT", 0, "Accède au paramétrage des modes de paiement"),
        ("P_BUDGET", 0, "Accède aux budgets (noms et montants)"),
        ("P_LICENCE", 0, "Peut enregistrer/désenregistrer la licence de [L]"),
        ("A_OPERATION", 1, "Peut créer des écritures (y compris par Copier/Coller)"),
        ("A_ABONNEMENT", 1, "Peut créer des abonnements"),
        ("A_DOC", 1, "Peut joindre des documents aux écritures (justificatifs, photos)"),
        ("M_OPERATION", 2, "Peut modifier et déplacer des écritures"),
        ("M_POINTE", 2, "Peut pointer et dépointer des écritures"),
        ("M_ABONNEMENT", 2, "Peut modifier des abonnements"),
        ("M_DOC", 2, "Peut remplacer les documents qu'il a joints"),
        ("M_DOCAUTRE", 2, "Peut remplacer les documents joints par les autres"),
        ("S_OPERATION", 3, "Peut supprimer des écritures (y compris par Couper/Coller)"),
        ("S_ABONNEMENT", 3, "Peut supprimer des abonnements"),
        ("S_DOC", 3, "Peut supprimer des documents joints (sur le téléphone : seulement les siens)"),
        ("P_PLAN", 4, "Accède au plan de trésorerie"),
        ("P_ANALYSE", 4, "Accède aux analyses graphiques et aux statistiques"),
        ("P_ANALYSEBUDGET", 4, "Accède à l'analyse des budgets"),
        ("P_LISTE", 4, "Accède à la liste des opérations (impression, export Excel)"),
        ("P_IMPORT", 5, "Peut importer des écritures depuis Excel"),
        ("P_CHANGEFAMILLE", 5, "Peut changer la sous-famille des écritures en masse"),
        ("P_SAUVEGARDE", 5, "Peut réaliser des sauvegardes de la base de données"),
        ("P_RESTAURE", 5, "Peut restaurer une sauvegarde en mode monoposte")
    };

    public Fiche_GROUPWARE(string mode = "Création", long id = 0L)
        : base("Gestion du Groupware", 922, 427, mode, id, 829, 52)
    {
        Ajoute(new Label
        {
            Text = "Note : inutile de créer un groupware ayant tous les droits. Il suffit de ne pas sélectionner de groupware dans la fiche du collaborateur pour être \"Superviseur\"",
            Location = new Point(10, 35),
            Size = new Size(906, 20),
            ForeColor = Theme.Texte,
            Font = Theme.PoliceTitre,
            UseMnemonic = false
        });
        NOMGROUPWARE = Saisie("Nom du Groupware", 17, 64, 636, 32, 110, 50);
        OngletTelralor onglets = Ajoute(new OngletTelralor { Location = new Point(6, 115), Size = new Size(908, 300) });

        foreach (string volet in Volets)
        {
            onglets.TabPages.Add(new TabPage(volet) { BackColor = Color.White });
        }

        // Counts the checkboxes already placed on each tab so the next one goes 34 pixels lower.
        // For example, the third right of tab 0 gets y = 8 + 2 × 34 = 76.
        int[] nombreParVolet = new int[Volets.Length];
        foreach ((string cle, int volet, string libelle) in Cases)
        {
            CheckBox caseDroit = new CheckBox
            {
                Text = libelle.Replace("[L]", "SoftyGest Trésorerie"),
                Location = new Point(11, 8 + nombreParVolet[volet] * 34),
                AutoSize = true,
                ForeColor = Theme.Texte,
                Font = Theme.Police,
                UseMnemonic = false
            };
            onglets.TabPages[volet].Controls.Add(caseDroit);
            // A repeated key would overwrite the earlier dictionary entry, leaving that checkbox
            // displayed but neither loaded nor saved.
            _cases[cle] = caseDroit;
            nombreParVolet[volet]++;
        }

        for (int i = 0; i < Volets.Length; i++)
        {
            // Copied into a local so each button's lambda captures its own tab index; capturing i
            // would see its final value, Volets.Length.
            int volet = i;
            BoutonCampinGest boutonAucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(798, 12), Size = new Size(44, 24) };
            BoutonCampinGest boutonTous = new BoutonCampinGest { Text = "Tous", Location = new Point(844, 12), Size = new Size(44, 24) };
            boutonAucun.Click += (s, e) => Coche(volet, false);
            boutonTous.Click += (s, e) => Coche(volet, true);
            onglets.TabPages[i].Controls.Add(boutonAucun);
            onglets.TabPages[i].Controls.Add(boutonTous);
        }
    }

    /// <summary>
    /// Checks or unchecks every right whose tab index equals volet, using the same Cases table that
    /// built the checkboxes.
    /// </summary>
    private void Coche(int volet, bool valeur)
    {
        foreach ((string cle, int voletCase, string _) in Cases)
        {
            if (voletCase == volet)
            {
                _cases[cle].Checked = valeur;
            }
        }
    }

    protected override bool Lit()
    {
        DataRow ligne = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", Id);
        if (ligne == null)
        {
            return false;
        }
        NOMGROUPWARE.Valeur = Txt(ligne["NOMGROUPWARE"]);
        foreach (KeyValuePair<string, CheckBox> caseDroit in _cases)
        {
            // A right is checked only when its column holds exactly 1; NULL or any other value
            // leaves it unchecked.
            caseDroit.Value.Checked = !(ligne[caseDroit.Key] is DBNull) && Convert.ToInt32(ligne[caseDroit.Key]) == 1;
        }
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(NOMGROUPWARE, "Veuillez donner un nom à votre groupware."))
        {
            return false;
        }
        // The trimmed name plus one 0/1 value per checkbox, stored in the column named by its key.
        Dictionary<string, object> valeurs = new Dictionary<string, object>
        {
            ["NOMGROUPWARE"] = NOMGROUPWARE.Valeur.Trim()
        };
        foreach (KeyValuePair<string, CheckBox> caseDroit in _cases)
        {
            valeurs[caseDroit.Key] = caseDroit.Value.Checked ? 1 : 0;
        }
        if (ModeOuverture == "Création")
        {
            Id = Bdd.AjouteId("GROUPWARE", valeurs, "IDGROUPWARE");
        }
        else
        {
            Bdd.Modifie("GROUPWARE", valeurs, "IDGROUPWARE", Id);
        }
        return true;
    }
}
