using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalriTix.Commun;
/// <summary>Import d'un relevé (.csv/.xls/.xlsx) ou d'un relevé OFX : on relève
/// les colonnes qui comptent (date, libellé, note, débit, crédit) et une opération pour
/// chaque ligne valable. Les valeurs des cellules sont typées par le lecteur (date, nombre, texte).</summary>
public static class ImportExcel
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>Les en-têtes (première ligne si l'option « des titres » est cochée) et les lignes.</summary>
    public sealed class Fichier { public System.Collections.Generic.List<string> Titres = new(); public System.Collections.Generic.List<object[]> Lignes = new(); public bool Ofx; }

    /// <summary>Lit un .csv, un .xls ou un .xlsx ; un relevé OFX part au lecteur Ofx.</summary>
    public static Fichier Lit(string chemin, bool titres)
    {
        // OFX detection comes first, so the titles option never applies to OFX files.
        if (Ofx.EstOfx(chemin)) return Ofx.Lit(chemin);
        // l'extension .csv décide du lecteur : un CSV en Windows-1252 par défaut, séparé par ; , ou tabulation
        // FileShare.ReadWrite lets the file be read while another program still has it open.
        using var flux = File.Open(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var lecteur = Path.GetExtension(chemin).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ExcelReaderFactory.CreateCsvReader(flux, new ExcelReaderConfiguration
            {
                FallbackEncoding = Encoding.GetEncoding(1252),
                AutodetectSeparators = [';', ',', '\t']
            })
            : ExcelReaderFactory.CreateReader(flux);
        var lignes = new List<object[]>();
        while (lecteur.Read())
        {
            var ligne = new object[lecteur.FieldCount];
            for (int i = 0; i < ligne.Length; i++) ligne[i] = lecteur.GetValue(i);
            // Empty rows are dropped before the header is taken, so the titles come from the first
            // non-empty row.
            if (!ligne.All(v => v == null || Convert.ToString(v, Fr).Trim() == ""))
                lignes.Add(ligne);                          // les lignes entièrement vides ne sont pas des lignes
        }
        int nb = lignes.Count == 0 ? 0 : lignes.Max(l => l.Length);
        var f = new Fichier();
        for (int i = 0; i < nb; i++)
        {
            // A blank header cell becomes "Colonne n", with n counted from 1.
            string titre = titres && lignes.Count > 0 && i < lignes[0].Length ? Convert.ToString(lignes[0][i], Fr)?.Trim() ?? "" : "";
            f.Titres.Add(titre == "" ? "Colonne " + (i + 1) : titre);
        }
        // Shorter rows are padded with nulls, so every line has as many cells as the widest row.
        f.Lignes = lignes.Skip(titres ? 1 : 0).Select(l => l.Length == nb ? l : l.Concat(new object[nb - l.Length]).ToArray()).ToList();
        return f;
    }

    /// <summary>Le texte d'une cellule — les dates rendues en jj/mm/aaaa (avec l'heure si elle n'est pas nulle).</summary>
    public static string Texte(object v) => v switch
    {
        null => "",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("dd/MM/yyyy") : d.ToString("dd/MM/yyyy HH:mm"),
        double n => n.ToString("0.##########", Fr),
        _ => Convert.ToString(v, Fr)?.Trim() ?? ""
    };

    /// <summary>La date d'une cellule : une date, un numéro de jour Excel, ou un texte dans l'un des
    /// formats courants (jj/mm/aaaa, jj/mm/aa, aaaa-mm-jj, aaaammjj…).</summary>
    public static DateTime? Date(object v)
    {
        switch (v)
        {
            case DateTime d: return d.Date;
            // A number is read as an Excel serial day only inside this range; any other number
            // falls through to the text formats below.
            case double n when n > 1 && n < 2958466: return DateTime.FromOADate(n).Date;   // du 31/12/1899 au 9999
        }
        string s = Texte(v);
        if (s == "") return null;
        string[] formats = ["dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "dd-MM-yyyy", "dd.MM.yyyy",
                            "yyyy-MM-dd", "yyyyMMdd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm"];
        // The exact formats are tried first; any other text falls back to a general French parse.
        if (DateTime.TryParseExact(s, formats, Fr, DateTimeStyles.None, out var x)) return x.Date;
        if (DateTime.TryParse(s, Fr, DateTimeStyles.None, out x)) return x.Date;
        return null;
    }

    /// <summary>Le montant d'une cellule — les formats monétaires (1 234,56, 1 234.56, 1,234.56, (12,50), €).</summary>
    public static decimal? Montant(object v)
    {
        switch (v)
        {
            // An empty cell counts as zero, not as an error; only text that cannot be parsed gives
            // null.
            case null: return 0m;
            case double d: return (decimal)d;
            case decimal m: return m;
            case int i: return i;
            case long l: return l;
        }
        // The currency sign and the space characters used as thousand separators are removed
        // before parsing.
        string s = Texte(v).Replace("€", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Trim();
        if (s == "") return 0m;
        bool negatif = s.StartsWith("(") && s.EndsWith(")");
        if (negatif) s = s.Trim('(', ')');
        if (s.Contains(',') && s.Contains('.'))             // les deux : le dernier est la décimale
            s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "") : s.Replace(",", "");
        // Example: "1.234,56" keeps the comma, becomes "1234,56" and then 1234.56; "1,234.56"
        // gives the same value; "(12,50)" gives -12.50.
        s = s.Replace(',', '.');
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var m2)) return null;
        return negatif ? -m2 : m2;
    }

    /// <summary>La cellule de la colonne col (de 1 au nombre de colonnes), ou null hors de la ligne.</summary>
    static object Cell(object[] ligne, int col) => col >= 1 && col <= ligne.Length ? ligne[col - 1] : null;

    public sealed class Reglages
    {
        public long IdCompte, IdSfDebit, IdSfCredit, IdSimulation;
        public bool Simulation, DeuxColonnes;
        public int ColDate, ColLibelle, ColNote, ColDebit, ColCredit;   // 0 = pas d'affectation
    }

    /// <summary>La vérification des affectations et du format des cellules.</summary>
    public static string Verifie(Fichier f, Reglages r)
    {
        // Returns an empty string when the settings are usable, otherwise the first problem found.
        if (r.ColDate == 0) return "Pas d'affectation pour la colonne DATE";
        if (r.ColLibelle == 0) return "Pas d'affectation pour la colonne LIBELLE";
        if (r.ColDebit == 0) return "Pas d'affectation pour la colonne " + (r.DeuxColonnes ? "DEBIT" : "MONTANT");
        if (r.DeuxColonnes && r.ColCredit == 0) return "Pas d'affectation pour la colonne CREDIT";
        if (f.Lignes.Count == 0) return "Le fichier ne contient aucune ligne de données";
        // la première ligne de données doit avoir le format attendu
        var ligne = f.Lignes[0];
        // Only the first data line is checked; later lines with an unreadable date or amount are
        // skipped and counted by Mouvements.
        if (Date(Cell(ligne, r.ColDate)) == null) return "Erreur Format Date (première ligne : " + Texte(Cell(ligne, r.ColDate)) + ")";
        if (Montant(Cell(ligne, r.ColDebit)) == null) return r.DeuxColonnes ? "Erreur Format Monétaire Débit" : "Erreur Format Monétaire des montants";
        if (r.DeuxColonnes && Montant(Cell(ligne, r.ColCredit)) == null) return "Erreur Format Monétaire Crédit";
        return "";
    }

    /// <summary>Un mouvement à importer — la date, le montant (valeur absolue) et DC.</summary>
    public sealed class Mouvement { public int Ligne; public DateTime Date; public int DC; public decimal Montant; public string Libelle = "", Note = ""; }

    /// <summary>Les mouvements du fichier — un débit ou un crédit par ligne ; les lignes sans date
    /// et les lignes sans montant sont écartées et comptées.</summary>
    public static List<Mouvement> Mouvements(Fichier f, Reglages r, out int sansDate, out int sansMontant)
    {
        var res = new List<Mouvement>();
        sansDate = sansMontant = 0;
        int i = 0;
        foreach (var ligne in f.Lignes)
        {
            // Ligne counts from 1 among data lines, after the header and empty rows have been
            // removed, so it need not match the row in the file.
            i++;
            if (Date(Cell(ligne, r.ColDate)) is not DateTime d) { sansDate++; continue; }
            decimal debit, credit;
            if (r.DeuxColonnes)
            {
                debit = Math.Abs(Montant(Cell(ligne, r.ColDebit)) ?? 0);
                credit = Math.Abs(Montant(Cell(ligne, r.ColCredit)) ?? 0);
            }
            else
            {
                // With a single column, a negative amount is a debit and a positive one a credit.
                decimal m = Montant(Cell(ligne, r.ColDebit)) ?? 0;
                debit = m < 0 ? -m : 0;
                credit = m > 0 ? m : 0;
            }
            // An unparsable amount counts as zero here, so such lines are counted in sansMontant.
            if (debit == 0 && credit == 0) { sansMontant++; continue; }
            // With two columns, a line carrying both a debit and a credit becomes a debit only,
            // and the credit is dropped.
            int dc = debit != 0 ? 1 : 2;
            res.Add(new Mouvement
            {
                Ligne = i,
                Date = d,
                DC = dc,
                Montant = Math.Round(dc == 1 ? debit : credit, 2),
                Libelle = Texte(Cell(ligne, r.ColLibelle)),
                Note = r.ColNote != 0 ? Texte(Cell(ligne, r.ColNote)) : ""
            });
        }
        return res;
    }

    /// <summary>Le mode de règlement par défaut de chaque sous-famille — les écritures importées
    /// prennent celui du débit ou du crédit à affecter.</summary>
    public static Dictionary<long, object> ModesPaiement() =>
        Bdd.Requete("SELECT IDSOUSFAMILLE, IDMODEPAIEMENT FROM SOUSFAMILLE")
            .Rows.Cast<DataRow>().ToDictionary(x => Convert.ToInt64(x["IDSOUSFAMILLE"]), x => x["IDMODEPAIEMENT"]);

    /// <summary>L'écriture d'un mouvement — le montant est positif, sa nature dit débit ou crédit ;
    /// l'indicateur OPIMPORT repère les opérations venues d'ici. idSousFamille (si fourni) l'emporte
    /// sur la sous-famille des réglages.</summary>
    public static void CreeEcriture(Mouvement m, Reglages r, Dictionary<long, object> modes, bool pointee, long idSousFamille = 0)
    {
        // An explicit sous-famille wins; otherwise the debit or credit one from the settings is
        // chosen by DC (1 is debit, 2 is credit).
        long idSf = idSousFamille != 0 ? idSousFamille : (m.DC == 1 ? r.IdSfDebit : r.IdSfCredit);
        // A sous-famille with no entry in modes gets a null payment mode.
        var champs = new Dictionary<string, object>
        {
            ["DC"] = m.DC,
            ["MONTANT"] = m.Montant,
            ["IDSOUSFAMILLE"] = idSf,
            ["LIBELLE"] = Bdd.CoupePourColonne("OPERATION", "LIBELLE", m.Libelle),
            ["NOTE"] = m.Note,
            ["IDCOMPTE"] = r.IdCompte,
            ["SIMULATION"] = r.Simulation ? 1 : 0,
            ["IDSIMULATION"] = r.Simulation ? r.IdSimulation : DBNull.Value,
            ["IDABONNEMENT"] = DBNull.Value,
            ["POINTEE"] = pointee ? 1 : 0,
            ["IDMODEPAIEMENT"] = modes.TryGetValue(idSf, out var mp) ? mp : DBNull.Value,
            ["OPDETRANSFERT"] = 0,
            ["IDOPORIGINETRASNFERT"] = DBNull.Value,
            ["IDCOMPTETRANSFERT"] = DBNull.Value,
            ["OPIMPORT"] = 1
        };
        Tresorerie.DateDans(champs, m.Date);
        Bdd.Ajoute("OPERATION", champs);
    }

    public sealed class Resultat
    {
        public int Importees, SansDate, SansMontant;
        public bool LimiteDemo;
    }

    /// <summary>L'import du fichier dans le compte des réglages — les écritures ne sont pas pointées,
    /// portent le mode de règlement par défaut de leur sous-famille et l'indicateur OPIMPORT. En version
    /// de démonstration, l'import s'arrête une fois passé 99 opérations.</summary>
    public static Resultat Importe(Fichier f, Reglages r, Action<int> avancement = null)
    {
        var res = new Resultat();
        var mouvements = Mouvements(f, r, out res.SansDate, out res.SansMontant);
        var modes = ModesPaiement();
        // In the activated version, the count is not read and the limit is never reached.
        long nb = Globales.gbActivé ? 0 : Tresorerie.NbOperations();
        int n = 0;
        foreach (var m in mouvements)
        {
            avancement?.Invoke(++n);
            // The check runs before each insert. Starting from 98 existing operations, two are
            // imported (reaching 100) and the third stops the import. The progress callback has
            // already been called for the movement that stops it.
            if (!Globales.gbActivé && nb > 99) { res.LimiteDemo = true; break; }
            CreeEcriture(m, r, modes, false);
            res.Importees++;
            nb++;
        }
        return res;
    }
}
/// <summary>Reprise des logos de comptes : les fichiers COMPTE_LOGO_&lt;IDCOMPTE&gt;.bin d'un dossier,
/// mis dans COMPTE.LOGO.</summary>
public static class ImportLogosComptes
{
    const string Prefixe = "COMPTE_LOGO_";

    /// <summary>Met les logos dans COMPTE — retourne le nombre posés (un compte qui n'existe plus
    /// n'en pose aucun : l'UPDATE ne touche pas de ligne, et une remarque le signale).</summary>
    public static int Reprend(FbConnection cnx, string dossier, List<string> remarques)
    {
        int posés = 0;
        if (!Directory.Exists(dossier)) return 0;
        foreach (var fichier in Directory.GetFiles(dossier, Prefixe + "*.bin"))
        {
            // The part after the prefix must be a whole number: COMPTE_LOGO_12.bin updates account
            // 12, and other names are skipped without a remark.
            if (!long.TryParse(Path.GetFileNameWithoutExtension(fichier)[Prefixe.Length..], out long idCompte)) continue;
            byte[] logo = File.ReadAllBytes(fichier);
            // Empty files are skipped and leave the existing logo in place.
            if (logo.Length == 0) continue;
            // Each file has its own transaction, which is committed even when no account matched.
            using var tr = cnx.BeginTransaction();
            using var cmd = new FbCommand("UPDATE COMPTE SET LOGO = @L WHERE IDCOMPTE = @ID", cnx, tr);
            cmd.Parameters.Add("@L", FbDbType.Binary).Value = logo;
            cmd.Parameters.AddWithValue("@ID", idCompte);
            if (cmd.ExecuteNonQuery() == 1) posés++;
            else remarques.Add("Logo " + Path.GetFileName(fichier) + " non repris : le compte " + idCompte + " n'existe pas.");
            tr.Commit();
        }
        return posés;
    }
}
