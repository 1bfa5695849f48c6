using System.IO;

namespace ZalriTix.Commun;

/// <summary>
/// Les postes connectés à une base (licences flottantes), lus dans MON$ATTACHMENTS : un poste
/// par PC (hôte et utilisateur) et par appareil à distance (l'identifiant à la fin du nom de
/// programme « …-ANDROID-id »), nommés par TELEPHONE et POSTECONNECTE.
/// </summary>
public static class PostesConnectes
{
    private const string Appareil = "-ANDROID-";

    /// <summary>Un poste connecté.</summary>
    public sealed class Poste
    {
        /// <summary>Clé du poste (celle de POSTECONNECTE.POSTE).</summary>
        public string Cle { get; set; } = "";
        public string Libelle { get; set; } = "";
        /// <summary>Vrai pour la connexion qui fait la demande.</summary>
        public bool CetAppareil { get; set; }
    }

    /// <summary>
    /// Les postes du programme parmi les connexions (hôte, programme, connexion courante, début),
    /// nommés par les inscrits ('T' code du téléphone et nom, 'P' poste et collaborateur).
    /// </summary>
    public static List<Poste> Liste(List<(string, string, bool, DateTime?)> attachements,
                                    List<(string, string, string)> inscrits, string programme)
    {
        var postes = new List<Poste>();
        foreach (var (hote, processus, courant, _) in attachements)
        {
            string cle = Cle(hote, processus, programme);
            if (cle == null) continue;
            Poste p = postes.FirstOrDefault(x => x.Cle == cle);
            if (p == null)
            {
                string telephone = inscrits.FirstOrDefault(i => i.Item1 == "T" && i.Item2.Equals(cle, StringComparison.OrdinalIgnoreCase)).Item3;
                string collaborateur = inscrits.FirstOrDefault(i => i.Item1 == "P" && i.Item2 == cle).Item3;
                string nom = !string.IsNullOrEmpty(telephone) ? telephone
                    : processus.Contains(Appareil) ? "Appareil " + cle.Substring(0, Math.Min(8, cle.Length))
                    : hote.Split('|')[0];
                postes.Add(p = new Poste { Cle = cle, Libelle = string.IsNullOrEmpty(collaborateur) ? nom : nom + " (" + collaborateur + ")" });
            }
            p.CetAppareil |= courant;
        }
        return postes;
    }

    /// <summary>Les postes du dossier, plus ceux des autres dossiers qui n'y sont pas déjà.</summary>
    public static List<Poste> Fusion(List<Poste> dossier, IEnumerable<Poste> autres) =>
        dossier.Concat(autres.Where(a => !dossier.Any(d => d.Cle == a.Cle)).GroupBy(a => a.Cle).Select(g => g.First())).ToList();

    /// <summary>La clé de la connexion courante si elle est du programme ; null sinon.</summary>
    public static string CleCourante(List<(string, string, bool, DateTime?)> attachements, string programme)
    {
        foreach (var (hote, processus, courant, _) in attachements)
            if (courant) return Cle(hote, processus, programme);
        return null;
    }

    /// <summary>Un poste d'une ligne de <see cref="Ligne"/> ; null si elle ne se lit pas.</summary>
    public static Poste Lit(string ligne)
    {
        string[] m = (ligne ?? "").Trim().Split(' ');
        return m.Length == 2 && m[0] != ""
            ? new Poste { Cle = ProtocoleTelephone.NomDepuisReseau(m[0]), Libelle = ProtocoleTelephone.NomDepuisReseau(m[1]) }
            : null;
    }

    /// <summary>Un poste en une ligne, pour la réponse TELRALOR-POSTES du service de licence.</summary>
    internal static string Ligne(Poste p) =>
        ProtocoleTelephone.NomVersReseau(p.Cle) + " " + ProtocoleTelephone.NomVersReseau(p.Libelle);

    private static string Cle(string hote, string processus, string programme)
    {
        int i = processus.IndexOf(Appareil, StringComparison.Ordinal);
        if (i >= 0) return processus.Substring(i + Appareil.Length);
        // A native client reports a full path, FirebirdClient its ApplicationName.
        return Path.GetFileNameWithoutExtension(processus.Replace('\\', '/')).StartsWith(programme, StringComparison.OrdinalIgnoreCase)
            ? hote : null;
    }
}
