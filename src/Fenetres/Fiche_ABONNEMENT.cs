/*
 * Edits one subscription row in the ABONNEMENT table and keeps its generated entries in step
 * through Abonnements. On open, Lit loads the row, records the end date, amount, sous-famille and
 * mode de paiement as they were, and locks the fields that define the schedule: account, debit or
 * credit, simulation, start date and frequency. Valide checks the input, then either inserts a
 * full row and generates its entries, or, when editing, compares the four recorded values. If any
 * of them changed, it asks Popup_ApartirdeQuand from which date to apply the change, updates the
 * row and has Abonnements rework the entries from that date. Both paths warn when entry generation
 * reports that it stopped short.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Fiche d'abonnement.</summary>
public class Fiche_ABONNEMENT : FicheSimple
{
    private readonly ChampSaisie Sai_NOMABONNEMENT, DESCRIPTIF, Sai_Montant;
    private readonly ChampCombo Combo_IDCompte, Combo_IDSimulation, Combo_Frequence,
        Combo_IDSOUSFAMILLE, Combo_IDMODEPAIEMENT;
    private readonly RadioButton RadDebit, RadCredit;
    private readonly CheckBox Int_Simulation, Int_DernierJourMois;
    private readonly ChampDate Sai_DateDebut, Sai_DateFin;
    /// <summary>
    /// Values as loaded by Lit, compared in Valide to decide whether existing entries must be
    /// reworked; _finAvant is DateTime.MinValue when the row had no end date.
    /// </summary>
    private DateTime _finAvant;
    private decimal _montantAvant;
    private long _sfAvant;
    private long _modeAvant;

    public Fiche_ABONNEMENT(string mode, long id) : base("Gestion des abonnements", 560, 560, mode, id, 466, 44)
    {
        Sai_NOMABONNEMENT = Saisie("Nom de l'abonnement", 14, 44, 444, 28, 140, 50);
        DESCRIPTIF = Ajoute(new ChampSaisie
        {
            Libelle = "Descriptif", LibelleEnHaut = true, Multiligne = true,
            Location = new Point(14, 78), Size = new Size(444, 92)
        });
        Combo_IDCompte = Combo("Compte", 14, 180, 444,
            ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", ""), "NOMCOMPTE", "IDCOMPTE");

        Ajoute(new Label { Text = "Débit / Crédit", Location = new Point(14, 212), Size = new Size(140, 26),
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Gris });
        RadDebit = Ajoute(new RadioButton { Text = "Débit", Location = new Point(154, 213), Size = new Size(100, 24), ForeColor = Theme.Gris, Checked = true });
        RadCredit = Ajoute(new RadioButton { Text = "Crédit", Location = new Point(264, 213), Size = new Size(100, 24), ForeColor = Theme.Gris });

        Int_Simulation = Ajoute(new CheckBox { Text = "Abonnement de simulation", Location = new Point(14, 246), Size = new Size(190, 24), ForeColor = Theme.Gris });
        Combo_IDSimulation = Combo("Simulation", 210, 244, 248, "SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION"), "NOMSIMULATION", "IDSIMULATION", 76);
        Combo_IDSimulation.Enabled = false;
        Int_Simulation.CheckedChanged += (_, _) =>
        {
            // The simulation list is usable only while the box is both checked and enabled, so it
            // stays locked in edit mode, where Lit disables the checkbox.
            Combo_IDSimulation.Enabled = Int_Simulation.Checked && Int_Simulation.Enabled;
            // Unchecking clears the selected simulation, so a hidden choice is never kept.
            if (!Int_Simulation.Checked) { Combo_IDSimulation.Valeur = 0L; }
        };

        Sai_DateDebut = Ajoute(new ChampDate { Libelle = "Date de début", LargeurLibelle = 140, Location = new Point(14, 282), Size = new Size(270, 28) });
        Sai_DateFin = Ajoute(new ChampDate { Libelle = "Date de fin", LargeurLibelle = 140, Location = new Point(14, 314), Size = new Size(270, 28) });
        Sai_Montant = Montant("Montant", 14, 346, 270, 140);
        Combo_Frequence = Ajoute(new ChampCombo { Libelle = "Fréquence", LargeurLibelle = 140, Location = new Point(14, 380), Size = new Size(444, 26) });
        // Frequencies come from an in-memory table rather than a query; Creation and Lit rely on
        // an entry with ID 1 existing in it.
        Combo_Frequence.Remplit(Abonnements.TableFrequences(), "NOM", "ID", null);

        Int_DernierJourMois = Ajoute(new CheckBox { Text = "Prendre le dernier jour du mois pour un cycle mensuel", Location = new Point(154, 410), Size = new Size(320, 24), ForeColor = Theme.Gris });
        Bulle.SetToolTip(Int_DernierJourMois, "Si votre abonnement est sur un cycle mensuel (mois, 2 mois, 3 mois, etc...) et que votre date de début correspond au dernier jour du mois," + Environment.NewLine + "en cochant cet interrupteur, les écritures d'abonnement seront créées le dernier jour des mois concernés." + Environment.NewLine + Environment.NewLine + "ATTENTION : cela n'a de sens que si votre abonnement débute sur un dernier jour du mois");

        Combo_IDSOUSFAMILLE = Combo("Sous-famille", 14, 446, 444,
            "SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE || ' (' || F.FAMILLE || ')' AS NOM FROM SOUSFAMILLE S JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE ORDER BY " + Bdd.Alpha("S.SOUSFAMILLE"),
            "NOM", "IDSOUSFAMILLE");
        // Choosing a sous-famille fills in its default payment mode only when no mode is selected
        // yet, so a mode chosen by hand is never overwritten. The handler runs after construction,
        // by which time Combo_IDMODEPAIEMENT has been assigned.
        Combo_IDSOUSFAMILLE.SelectionLigne += (_, _) => Protege(() =>
        {
            if (Combo_IDMODEPAIEMENT.ValeurId == 0 && Combo_IDSOUSFAMILLE.ValeurId != 0)
            {
                object m = Bdd.Valeur("SELECT IDMODEPAIEMENT FROM SOUSFAMILLE WHERE IDSOUSFAMILLE = @S",
                    ("@S", Combo_IDSOUSFAMILLE.ValeurId));
                // A null or DBNull default leaves the mode empty.
                if (m != null && m is not DBNull) { Combo_IDMODEPAIEMENT.Valeur = Convert.ToInt64(m); }
            }
        });
        Combo_IDMODEPAIEMENT = Combo("Mode de paiement", 14, 478, 444,
            "SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT ORDER BY " + Bdd.Alpha("NOMMODEPAIEMENT"),
            "NOMMODEPAIEMENT", "IDMODEPAIEMENT");
        // The plus button beside the payment mode list opens the creation form for a new mode.
        Plus(466, 480, "Créer un nouveau mode de paiement", NouveauMode);

        Sai_DateDebut.Modification += (_, _) =>
        {
            // Checks the last-day option when the start date falls on the last day of its month,
            // such as the 30th of a 30-day month or the 28th of February outside a leap year. The
            // check only ever turns the option on, and it does nothing while the date is locked in
            // edit mode.
            if (Sai_DateDebut.Enabled && Sai_DateDebut.Valeur is DateTime d && d.Day == DateTime.DaysInMonth(d.Year, d.Month)) { Int_DernierJourMois.Checked = true; }
        };
        ChampInitial = Sai_NOMABONNEMENT;
    }

    private ChampCombo Combo(string lib, int x, int y, int l, string sql, string affiche, string memo, int largeurLib = 140)
    {
        ChampCombo c = Ajoute(new ChampCombo { Libelle = lib, LargeurLibelle = largeurLib, Location = new Point(x, y), Size = new Size(l, 26) });
        // Runs the query once and binds the displayed and stored columns; the list is not
        // refreshed afterwards unless it is filled again.
        c.Remplit(Bdd.Requete(sql), affiche, memo, "");
        return c;
    }

    private void NouveauMode()
    {
        // Without the P_MODEPAIEMENT right, nothing happens.
        if (!Droits.Autorise("P_MODEPAIEMENT")) { return; }
        using Fiche_MODEPAIEMENT f = new("Création", 0);
        if (f.ShowDialog(this) != DialogResult.OK) { return; }
        // Reloads the list so the new mode is present, then selects it by the id returned by the
        // creation form.
        Combo_IDMODEPAIEMENT.Remplit(Bdd.Requete("SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT ORDER BY " + Bdd.Alpha("NOMMODEPAIEMENT")), "NOMMODEPAIEMENT", "IDMODEPAIEMENT", "");
        Combo_IDMODEPAIEMENT.Valeur = f.IdCree;
    }

    protected override void Creation()
    {
        // A new subscription starts with an amount of 0 and frequency ID 1.
        AfficheMontant(Sai_Montant, 0);
        Combo_Frequence.Valeur = 1L;
    }

    protected override bool Lit()
    {
        DataRow l = Bdd.LitRecherchePremier("ABONNEMENT", "IDABONNEMENT", Id);
        // A missing row returns false, so the form is not filled.
        if (l == null) { return false; }
        Sai_NOMABONNEMENT.Valeur = Txt(l["NOMABONNEMENT"]).Trim();
        DESCRIPTIF.Valeur = Txt(l["DESCRIPTIF"]);
        Combo_IDCompte.Valeur = IdDe(l["IDCOMPTE"]);
        // DC stores 2 for credit; any other value, including a null read as 0, is shown as debit.
        RadCredit.Checked = Ent(l["DC"]) == 2;
        RadDebit.Checked = !RadCredit.Checked;
        Int_Simulation.Checked = Ent(l["SIMULATION"]) == 1;
        Combo_IDSimulation.Valeur = IdDe(l["IDSIMULATION"]);
        Sai_DateDebut.Valeur = l["DATEDEBUT"] is DBNull ? null : Convert.ToDateTime(l["DATEDEBUT"]);
        Sai_DateFin.Valeur = l["DATEFIN"] is DBNull ? null : Convert.ToDateTime(l["DATEFIN"]);
        AfficheMontant(Sai_Montant, Dec(l["MONTANT"]));
        // Frequency is forced to at least 1, so a stored 0 or null shows as ID 1.
        Combo_Frequence.Valeur = (long)Math.Max(1, Ent(l["FREQUENCE"]));
        Int_DernierJourMois.Checked = Ent(l["DERNIERJOURMOIS"]) == 1;
        Combo_IDSOUSFAMILLE.Valeur = IdDe(l["IDSOUSFAMILLE"]);
        Combo_IDMODEPAIEMENT.Valeur = IdDe(l["IDMODEPAIEMENT"]);
        _finAvant = Sai_DateFin.Valeur ?? DateTime.MinValue;
        _montantAvant = Dec(l["MONTANT"]);
        _sfAvant = Combo_IDSOUSFAMILLE.ValeurId;
        _modeAvant = Combo_IDMODEPAIEMENT.ValeurId;
        // These fields are fixed once the entries exist; Valide does not write them back in edit
        // mode.
        foreach (Control t in new Control[] { Combo_IDCompte, RadDebit, RadCredit, Int_Simulation, Combo_IDSimulation, Sai_DateDebut, Combo_Frequence })
        {
            t.Enabled = false;
        }
        return true;
    }

    protected override bool Valide()
    {
        if (Sai_NOMABONNEMENT.Valeur.Trim() == "")
        {
            return Refuse(Sai_NOMABONNEMENT, "Vous devez donner un nom à votre abonnement.");
        }
        if (Sai_DateDebut.Valeur == null) { return Refuse(Sai_DateDebut, "Vous devez indiquer une date de début."); }
        if (Sai_DateFin.Valeur == null) { return Refuse(Sai_DateFin, "Vous devez indiquer une date de fin."); }
        // Both dates are known to be set at this point; an equal start and end date is accepted.
        if (Sai_DateDebut.Valeur > Sai_DateFin.Valeur)
        {
            return Refuse(Sai_DateFin, "La date de début ne peut être supérieure à la date de fin.");
        }
        if (Combo_IDSOUSFAMILLE.ValeurId == 0)
        {
            return Refuse(Combo_IDSOUSFAMILLE, "Vous devez impérativement sélectionner une sous-famille.");
        }
        if (Combo_IDMODEPAIEMENT.ValeurId == 0)
        {
            return Refuse(Combo_IDMODEPAIEMENT, "Vous devez impérativement sélectionner un mode de paiement par défaut.");
        }
        if (Combo_IDCompte.ValeurId == 0)
        {
            return Refuse(Combo_IDCompte, "Vous devez impérativement sélectionner un compte sur lequel cet abonnement s'appliquera.");
        }
        if (Int_Simulation.Checked && Combo_IDSimulation.ValeurId == 0)
        {
            return Refuse(Combo_IDSimulation, "Vous avez coché l'interrupteur <Abonnement de simulation> sans sélectionner un nom de simulation.");
        }
        decimal montant = ValMontant(Sai_Montant);
        // Columns written in both modes, and the only ones an edit can change.
        Dictionary<string, object> v = new()
        {
            ["NOMABONNEMENT"] = Sai_NOMABONNEMENT.Valeur.Trim(),
            ["DESCRIPTIF"] = DESCRIPTIF.Valeur,
            ["DATEFIN"] = (DateTime)Sai_DateFin.Valeur!,
            ["MONTANT"] = montant,
            ["DERNIERJOURMOIS"] = Int_DernierJourMois.Checked ? 1 : 0,
            ["IDSOUSFAMILLE"] = Combo_IDSOUSFAMILLE.ValeurId,
            ["IDMODEPAIEMENT"] = Combo_IDMODEPAIEMENT.ValeurId
        };
        bool complet = true;
        if (ModeOuverture == "Création")
        {
            v["IDCOMPTE"] = Combo_IDCompte.ValeurId;
            v["DC"] = RadCredit.Checked ? 2 : 1;
            v["SIMULATION"] = Int_Simulation.Checked ? 1 : 0;
            // A non-simulation subscription stores DBNull rather than 0 as its simulation id.
            v["IDSIMULATION"] = Int_Simulation.Checked ? Combo_IDSimulation.ValeurId : DBNull.Value;
            v["DATEDEBUT"] = (DateTime)Sai_DateDebut.Valeur!;
            v["FREQUENCE"] = (int)Combo_Frequence.ValeurId;
            // The new key is stored in Id, so the entry generation and any later save act on the
            // inserted row.
            Id = Bdd.AjouteId("ABONNEMENT", v, "IDABONNEMENT");
            Cursor = Cursors.WaitCursor;
            // CreeEcritures returns false when it could not create every entry; the finally block
            // restores the cursor even if it throws.
            try { complet = Abonnements.CreeEcritures(Id); }
            finally { Cursor = Cursors.Default; };
        }
        else
        {
            // calcul avant l'UPDATE
            bool reporte = Sai_DateFin.Valeur!.Value != _finAvant || montant != _montantAvant
                || Combo_IDSOUSFAMILLE.ValeurId != _sfAvant || Combo_IDMODEPAIEMENT.ValeurId != _modeAvant;
            // Stays at MinValue and is not used when nothing that affects entries has changed.
            DateTime effet = DateTime.MinValue;
            if (reporte)
            {
                using Popup_ApartirdeQuand p = new(Sai_DateDebut.Valeur!.Value);
                // Cancelling the question returns false before any write, so neither the row nor
                // its entries change.
                if (p.ShowDialog(this) != DialogResult.OK) { return false; }
                effet = p.DateEffet;
            }
            // The row is updated before the entries are reworked, and the end date that was there
            // before is passed alongside the effective date.
            Bdd.Modifie("ABONNEMENT", v, "IDABONNEMENT", Id);
            if (reporte)
            {
                Cursor = Cursors.WaitCursor;
                try { complet = Abonnements.ReporteModification(Id, effet, _finAvant); }
                finally { Cursor = Cursors.Default; };
            }
        }
        if (!complet)
        {
            // Shown when entry generation stopped short; the row itself is still saved and the
            // form returns true.
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 100 opérations." + Environment.NewLine + Environment.NewLine +
                "Par conséquent, certaines opérations de votre abonnement n'ont pas été créées.");
        }
        return true;
    }

    /// <summary>
    /// Turns a null or DBNull column into 0, the value the lists and checks treat as no selection.
    /// </summary>
    private static long IdDe(object? v) => v == null || v is DBNull ? 0 : Convert.ToInt64(v);

    private static int Ent(object? v) => v == null || v is DBNull ? 0 : Convert.ToInt32(v);
}

/// <summary>Question d'application des modifications (fiche d'abonnement).</summary>
public class Popup_ApartirdeQuand : FenetreTitre
{
    /// <summary>Date retenue.</summary>
    public DateTime DateEffet { get; private set; }

    /// <summary>
    /// Asks for the date from which changes apply: either the subscription start passed in, or a
    /// date the user picks. DateEffet is set only when the dialog closes with OK.
    /// </summary>
    public Popup_ApartirdeQuand(DateTime debutAbonnement)
        : base("Modification de l'abonnement", 500, 190, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label { Text = "A partir de quand souhaitez vous appliquer vos modifications aux écritures de l'abonnement ?",
            Location = new Point(14, 44), Size = new Size(472, 22), ForeColor = Theme.Texte, Font = Theme.PoliceTitre });
        RadioButton choix1 = new() { Text = "Début de l'abonnement (" + debutAbonnement.ToString("dd/MM/yyyy") + ")", Location = new Point(20, 74), Size = new Size(300, 24), Checked = true, ForeColor = Theme.Texte };
        RadioButton choix2 = new() { Text = "Date spécifique (précisez ci-contre)", Location = new Point(20, 106), Size = new Size(240, 24), ForeColor = Theme.Texte };
        ChampDate date = new() { Libelle = "Date", LargeurLibelle = 44, Location = new Point(270, 104), Size = new Size(190, 28), Enabled = false };
        // The date field is usable only with the second choice, and it is filled with today's date
        // the first time that choice is taken while it is empty.
        choix2.CheckedChanged += (_, _) => { date.Enabled = choix2.Checked; if (choix2.Checked && date.Valeur == null) { date.Valeur = DateTime.Today; } };
        Controls.AddRange(new Control[] { choix1, choix2, date });
        BoutonCampinGest ok = new() { Text = "OK", Location = new Point(300, 148), Size = new Size(88, 26), Principal = true };
        BoutonCampinGest annuler = new() { Text = "Annuler", Location = new Point(396, 148), Size = new Size(88, 26) };
        Controls.Add(ok);
        Controls.Add(annuler);
        AcceptButton = ok;
        CancelButton = annuler;
        ok.Click += (_, _) =>
        {
            // The date can still be cleared after the second choice fills it in, so an empty date
            // is refused and the dialog stays open.
            if (choix2.Checked && date.Valeur == null)
            {
                Outils.Info("Vous avez sélectionné le deuxième choix sans spécifier de date de début."); return;
            }
            // With the first choice, the subscription start date is returned and any date typed in
            // the field is ignored.
            DateEffet = choix1.Checked ? debutAbonnement : date.Valeur!.Value;
            DialogResult = DialogResult.OK;
            Close();
        };
        annuler.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
    }
}
