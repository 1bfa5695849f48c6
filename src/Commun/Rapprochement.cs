using System.Text.RegularExpressions;

namespace ZalriTix.Commun;

/// <summary>Rapprochement d'un relevé avec les écritures déjà saisies dans Telralor. Une écriture
/// correspondante est pointée : on ne crée pas de doublon lorsque les
/// opérations ont déjà été saisies à la main (ou par un import précédent).</summary>
public static class Rapprochement
{
   public const int JoursGroupe = 45;

   public enum Etat
   {
      /// <summary>Écriture trouvée non pointée : elle sera pointée.</summary>
      Rapprochee,
      /// <summary>Groupe d'écritures non pointées qui reconstitue le montant : à vérifier.</summary>
      AVerifier,
      /// <summary>Opération inconnue : elle sera créée (et pointée).</summary>
      Nouvelle,
      /// <summary>Écriture déjà pointée correspondante : rien à faire.</summary>
      DejaPointee,
   }

   public sealed class Ligne
   {
      public ImportExcel.Mouvement Mouvement = null!;
      public Etat Etat;
      public long IdOperation;
      public DateTime DateOperation;
      public string LibelleOperation = "";
      public int Ecart;
      public int Possibles;
      /// <summary>Les écritures qui forment la contrepartie lorsqu'un groupe est détecté.</summary>
      public readonly List<Ecriture> Groupe = new();
      public string ModeGroupe = "";
      /// <summary>Coché = cette proposition est retenue. L'utilisateur peut le modifier.</summary>
      public bool Retenue;
      /// <summary>Sous-famille retenue (classement automatique ou choix manuel).</summary>
      public long IdSousFamille;
      /// <summary>La sous-famille vient de l'historique Telralor (et non d'une valeur par défaut).</summary>
      public bool SousFamilleApprise;
      /// <summary>Le groupe a été renseigné à la main : il ne sera pas remplacé par la détection.</summary>
      public bool GroupeManuel;
      /// <summary>
      /// A DejaPointee line that the user checks is created as a new entry, not pointed again.
      /// </summary>
      public bool ACreer => Etat is Etat.Nouvelle or Etat.DejaPointee;
      /// <summary>Identifiants des écritures à pointer pour valider cette ligne.</summary>
      public IEnumerable<long> APointer => Etat switch
      {
         Etat.Rapprochee or Etat.AVerifier => Groupe.Count > 0
            ? Groupe.Where(e => !e.Pointee).Select(e => e.Id)
            : [IdOperation],
         _ => [],
      };
   }

   public sealed class Ecriture
   {
      public long Id;
      public DateTime Date;
      public int DC;
      public decimal Montant;
      public bool Pointee;
      public string Libelle = "";
      public string Mode = "";
      public long IdMode;
   }

   private static List<Ecriture> Ecritures(long idCompte, DateTime debut, DateTime fin)
   {
      var rows = Bdd.Requete(@"
SELECT O.IDOPERATION, O.DATE_, O.DC, O.MONTANT, O.POINTEE, O.LIBELLE, O.IDMODEPAIEMENT, M.NOMMODEPAIEMENT
FROM OPERATION O LEFT JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT
WHERE O.IDCOMPTE = @C AND COALESCE(O.SIMULATION, 0) = 0 AND O.DATE_ BETWEEN @D AND @F
ORDER BY O.DATE_, O.IDOPERATION", ("@C", idCompte), ("@D", debut), ("@F", fin)).Rows;
      return rows.Cast<System.Data.DataRow>().Select(r => new Ecriture
      {
         Id = Convert.ToInt64(r["IDOPERATION"]),
         Date = Convert.ToDateTime(r["DATE_"]).Date,
         DC = r["DC"] is DBNull ? 0 : Convert.ToInt32(r["DC"]),
         Montant = Math.Round(r["MONTANT"] is DBNull ? 0m : Convert.ToDecimal(r["MONTANT"]), 2),
         Pointee = r["POINTEE"] is not DBNull && Convert.ToInt32(r["POINTEE"]) == 1,
         Libelle = (Convert.ToString(r["LIBELLE"]) ?? "").Trim(),
         IdMode = r["IDMODEPAIEMENT"] is DBNull ? 0 : Convert.ToInt64(r["IDMODEPAIEMENT"]),
         Mode = (Convert.ToString(r["NOMMODEPAIEMENT"]) ?? "").Trim(),
      }).ToList();
   }

   /// <summary>Calcule, pour chaque mouvement, l'écriture Telralor correspondante.</summary>
   public static List<Ligne> Calcule(List<ImportExcel.Mouvement> mouvements, long idCompte, int tolerance)
   {
      var lignes = mouvements.Select(m => new Ligne { Mouvement = m }).ToList();
      if (lignes.Count == 0)
         return lignes;
      // The start goes back at least JoursGroupe days so that group detection has earlier entries
      // to use; the end only goes forward by the tolerance. With tolerance 3 and the earliest
      // movement on day 50, entries from day 5 onward are loaded.
      DateTime debut = mouvements.Min(m => m.Date).AddDays(-Math.Max(tolerance, JoursGroupe)), fin = mouvements.Max(m => m.Date).AddDays(tolerance);
      var ecritures = Ecritures(idCompte, debut, fin);
      // Pairs are sorted by day gap, then file line, then id, so the greedy loop below gives each
      // entry to the closest movement.
      var paires = Associe(false);
      foreach (var l in lignes)
         l.Possibles = paires.Count(c => c.l == l);
      var prises = new HashSet<long>();
      // D'abord les rapprochements certains, dans les deux sens : un écart plus faible gagne.
      foreach (var (l, e, ecart) in paires)
      {
         // A line keeps only its first (closest) pair, and an entry is used by one line only.
         if (l.IdOperation != 0 || prises.Contains(e.Id))
            continue;
         prises.Add(e.Id);
         l.Etat = Etat.Rapprochee;
         l.IdOperation = e.Id;
         l.DateOperation = e.Date;
         l.LibelleOperation = e.Libelle;
         l.Ecart = ecart;
         l.Retenue = true;
      }
      // Already pointed entries are tried only after unpointed ones, so an unpointed match always
      // wins.
      foreach (var (l, e, ecart) in Associe(true))
      {
         if (l.IdOperation != 0 || prises.Contains(e.Id))
            continue;
         prises.Add(e.Id);
         l.Etat = Etat.DejaPointee;
         l.IdOperation = e.Id;
         l.DateOperation = e.Date;
         l.LibelleOperation = e.Libelle;
         l.Ecart = ecart;
         l.Retenue = false; // déjà complète : rien à faire
      }
      // Enfin les contreparties qui apparaissent en plusieurs lignes (regroupement bancaire).
      foreach (var l in lignes.Where(x => x.IdOperation == 0).OrderBy(x => x.Mouvement.Date))
      {
         // Unpointed groups are tried before pointed ones; a line with neither becomes a new
         // entry.
         if (!ProposeGroupe(l, ecritures, prises, tolerance, false) && !ProposeGroupe(l, ecritures, prises, tolerance, true))
         {
            l.Etat = Etat.Nouvelle;
            l.Retenue = true;
         }
      }
      return lignes;

      // Amounts must be equal to the cent and DC identical; the gap is in whole days, in either
      // direction.
      List<(Ligne l, Ecriture e, int ecart)> Associe(bool pointees) => lignes.SelectMany(l => ecritures, (l, e) => new { l, e })
         .Where(a => a.e.Pointee == pointees
                     && a.e.DC == a.l.Mouvement.DC
                     && a.e.Montant == a.l.Mouvement.Montant)
         .Select(a => new { a.l, a.e, ecart = Math.Abs((a.e.Date - a.l.Mouvement.Date).Days) })
         .Where(a => a.ecart <= tolerance)
         .OrderBy(a => a.ecart).ThenBy(a => a.l.Mouvement.Ligne).ThenBy(a => a.e.Id)
         .Select(a => (a.l, a.e, a.ecart)).ToList();
   }

   /// <summary>Cherche plusieurs écritures <b>de même sens</b> qui reconstituent le montant, avec le
   /// même mode de paiement et dans la période du mois. Les lignes groupées sont pointées ensemble.</summary>
   private static bool ProposeGroupe(Ligne l, List<Ecriture> ecritures, HashSet<long> prises, int tolerance, bool pointees)
   {
      var m = l.Mouvement;
      DateTime mois = new(m.Date.Year, m.Date.Month, 1);
      // Tried in order: the whole previous calendar month, then the last 31 days, then JoursGroupe
      // days. The first period that fits wins. For a movement in April, the first period is 1 to
      // 31 March.
      var periodes = new[] { (de: mois.AddMonths(-1), a: mois.AddDays(-1)),
                                 (de: m.Date.AddDays(-31), a: m.Date.AddDays(tolerance)),
                                 (de: m.Date.AddDays(-JoursGroupe), a: m.Date.AddDays(tolerance)) };
      // Entries with no payment mode are never grouped.
      var candidates = ecritures.Where(e => e.Pointee == pointees && !prises.Contains(e.Id) && e.DC == m.DC && e.IdMode != 0).ToList();
      foreach (var (de, a) in periodes)
      foreach (var grp in candidates.Where(e => e.Date >= de && e.Date <= a).GroupBy(e => e.IdMode))
      {
         var combo = grp.ToList();
         // All same-mode entries in the period must sum exactly to the amount; no subset is tried,
         // and a single entry is not a group.
         if (combo.Count < 2 || combo.Sum(e => e.Montant) != m.Montant)
            continue;
         l.Groupe.AddRange(combo);
         foreach (var e in combo)
            prises.Add(e.Id);
         l.Etat = pointees ? Etat.DejaPointee : Etat.AVerifier;
         l.ModeGroupe = combo[0].Mode;
         // Left unchecked so that the user confirms the group.
         l.Retenue = false;
         return true;
      }
      return false;
   }

   /// <summary>Écritures candidates pour composer le groupe d'une ligne (vérification manuelle) :
   /// mêmes sens, hors écritures déjà retenues ailleurs.</summary>
   public static List<Ecriture> CandidatsGroupe(List<Ligne> lignes, Ligne l, long idCompte, bool avecPointees)
   {
      // Excludes the entries already used by every other line, whether in groups or as direct
      // matches.
      var prises = new HashSet<long>(lignes.Where(x => x != l).SelectMany(x => x.Groupe.Select(e => e.Id).Append(x.IdOperation)));
      var m = l.Mouvement;
      // This window is fixed and does not depend on the tolerance used in Calcule.
      return Ecritures(idCompte, m.Date.AddDays(-JoursGroupe), m.Date.AddDays(10))
         .Where(e => (avecPointees || !e.Pointee) && e.DC == m.DC && !prises.Contains(e.Id)).ToList();
   }

   /// <summary>Sous-famille proposée pour chaque ligne, déduite de l'historique Telralor : telle
   /// opération a-t-elle déjà été importée dans cette sous-famille ? À défaut, la sous-famille
   /// de débit ou de crédit fournie est retenue.</summary>
   public static void ProposeSousFamilles(List<Ligne> lignes, long sfDebit, long sfCredit)
   {
      var connues = new Dictionary<(int DC, string Cle), long>();
      // Newest operations come first, and TryAdd keeps the first value, so the most recent import
      // decides the sub-family.
      foreach (System.Data.DataRow r in Bdd.Requete(
                 "SELECT LIBELLE, DC, IDSOUSFAMILLE FROM OPERATION WHERE OPIMPORT = 1 AND IDSOUSFAMILLE IS NOT NULL ORDER BY IDOPERATION DESC").Rows)
      {
         string cle = Cle(Convert.ToString(r["LIBELLE"]));
         if (cle != "" && r["DC"] is not DBNull)
            if (!connues.ContainsKey((Convert.ToInt32(r["DC"]), cle))) connues[(Convert.ToInt32(r["DC"]), cle)] = Convert.ToInt64(r["IDSOUSFAMILLE"]);
      }
      foreach (var l in lignes)
      {
         // Cut to the column width first, so the key matches the one built from stored libellés.
         string cle = Cle(Bdd.CoupePourColonne("OPERATION", "LIBELLE", l.Mouvement.Libelle));
         l.SousFamilleApprise = cle != "" && connues.TryGetValue((l.Mouvement.DC, cle), out l.IdSousFamille);
         if (!l.SousFamilleApprise)
            l.IdSousFamille = l.Mouvement.DC == 1 ? sfDebit : sfCredit;
      }

      // Clé de comparaison : majuscules, lettres seules, séparées par un espace.
      static string Cle(string libelle) => string.Join(" ",
         Regex.Replace((libelle ?? "").ToUpperInvariant(), @"[^\p{L}]+", " ")
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
   }

   public sealed class Bilan
   {
      public int Pointees, Creees, Bloquees;
      public bool LimiteDemo;
   }

   /// <summary>Applique les choix : mise à jour / création. Les verrous (poste réel Telralor, écriture
   /// verrouillée) sont respectés : la ligne n'est alors pas pointée et apparaît dans le bilan.</summary>
   public static Bilan Applique(List<Ligne> lignes, ImportExcel.Reglages r)
   {
      var bilan = new Bilan();
      var modes = ImportExcel.ModesPaiement();
      // Demo mode counts existing operations and allows creation until the total exceeds 99. From
      // 98, two lines are created and the limit is then reached. Pointing is never limited.
      long dejaPris = Globales.gbActivé ? 0 : Tresorerie.NbOperations();
      foreach (var l in lignes.Where(x => x.Retenue))
      {
         if (!l.ACreer)
         {
            foreach (long id in l.APointer)
            {
               // A locked entry is skipped alone; the other members of its group are still
               // pointed.
               if (Verrous.BloquePar("OPERATION", id) != "")
               {
                  bilan.Bloquees++;
                  continue;
               }
               Tresorerie.Pointe(id, true);
               bilan.Pointees++;
            }
            continue;
         }
         if (!Globales.gbActivé && dejaPris > 99)
         {
            bilan.LimiteDemo = true;
            // Continue rather than stop, so that later lines that only need pointing are still
            // applied.
            continue;
         }
         // Created entries are pointed at once, so the next reconciliation finds them as
         // DejaPointee.
         ImportExcel.CreeEcriture(l.Mouvement, r, modes, pointee: true, l.IdSousFamille);
         bilan.Creees++;
         dejaPris++;
      }
      return bilan;
   }
}
