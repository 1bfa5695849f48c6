using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalriTix.Commun;

/// <summary>Lecture des relevés bancaires au format <b>OFX / QFX</b> (et QIF), émis par la plupart des
/// banques françaises (LCL, Crédit Mutuel, CIC...).
/// Le résultat prend la même forme que <see cref="ImportExcel.Fichier"/> (date, libellé,
/// montant, note) pour être rapproché et saisi comme un import Excel ordinaire.</summary>
public static class Ofx
{
   public static bool EstOfx(string chemin)
   {
      string ext = Path.GetExtension(chemin).ToLowerInvariant();
      return ext is ".ofx" or ".qfx" or ".qif";
   }

   public static ImportExcel.Fichier Lit(string chemin)
   {
      if (Path.GetExtension(chemin).Equals(".qif", StringComparison.OrdinalIgnoreCase))
         return LitQif(chemin);
      byte[] octets = File.ReadAllBytes(chemin);
      // Only the first 400 bytes are read as ASCII, to find the ENCODING header.
      string entete = Encoding.ASCII.GetString(octets, 0, Math.Min(octets.Length, 400));
      bool utf8 = Regex.IsMatch(entete, @"ENCODING\s*[:=]\s*""?UTF-?8", RegexOptions.IgnoreCase)
                  || (octets.Length >= 3 && octets[0] == 0xEF && octets[1] == 0xBB);
      string texte = (utf8 ? Encoding.UTF8 : Encoding.GetEncoding(1252)).GetString(octets);

      var fichier = new ImportExcel.Fichier { Ofx = true, Titres = { "Date", "Libellé", "Montant", "Note" } };
      // Corps SGML : balises `<BALISE>valeur` sans fermeture (OFX 1). En XML, fermées : même format.
      foreach (Match t in Regex.Matches(texte, @"<STMTTRN>(.*?)(</STMTTRN>|(?=<STMTTRN>)|</BANKTRANLIST>)",
                  RegexOptions.Singleline | RegexOptions.IgnoreCase))
      {
         string bloc = t.Groups[1].Value;
         string dtposted = Valeur(bloc, "DTPOSTED");
         string montant = Valeur(bloc, "TRNAMT");
         // Le libellé banque (NAME) est en général la version lisible ; MEMO porte le détail (n° de
         // carte, heure). On les met dans deux colonnes, NAME d'abord comme libellé.
         string name = Valeur(bloc, "NAME");
         string memo = Valeur(bloc, "MEMO");
         // If NAME is missing, MEMO becomes the libellé; a MEMO identical to the libellé is
         // dropped.
         if (name == "")
         {
            name = memo;
            memo = "";
         }
         if (memo == name)
            memo = "";
         // Keeps only the YYYYMMDD part of DTPOSTED and drops the time and zone.
         fichier.Lignes.Add([dtposted.Length >= 8 ? dtposted[..8] : dtposted, name, montant, memo]);
      }
      return fichier;
   }

   /// <summary>Le texte QIF est lu en UTF-8 strict ; à défaut on retombe sur Windows-1252.</summary>
   private static readonly UTF8Encoding Utf8Strict = new(false, throwOnInvalidBytes: true);

   private static string Texte(byte[] octets)
   {
      // Invalid bytes throw here, which triggers the 1252 fallback; a leading BOM is removed.
      try { return Utf8Strict.GetString(octets).TrimStart('\uFEFF'); }
      catch (DecoderFallbackException)
      {
         return Encoding.GetEncoding(1252).GetString(octets);
      }
   }

   /// <summary>Format QIF : une transaction par bloc de lignes terminé par `^`,
   /// champs `D` (date), `T` (montant), `P` (libellé) et `M` (note).</summary>
   private static ImportExcel.Fichier LitQif(string chemin)
   {
      var fichier = new ImportExcel.Fichier { Ofx = true, Titres = { "Date", "Libellé", "Montant", "Note" } };
      string date = "", libelle = "", montant = "", note = "";
      foreach (string brut in Texte(File.ReadAllBytes(chemin)).Split('\n'))
      {
         // Handles CRLF line endings.
         string ligne = brut.TrimEnd('\r');
         if (ligne.Length == 0)
            continue;
         string valeur = ligne[1..].Trim();
         // Unlisted codes, including the !Type header, are ignored.
         switch (ligne[0])
         {
            // QIF years may follow an apostrophe, as in 3/15'24, which becomes 3/15/24.
            case 'D': date = valeur.Replace('\'', '/').Replace(" ", ""); break;
            case 'T': montant = valeur; break;
            case 'P': libelle = valeur; break;
            case 'M': note = valeur; break;
            case '^':
               // A block with neither date nor amount is dropped; the fields are reset after every
               // ^.
               if (date != "" || montant != "")
               {
                  if (libelle == "") { libelle = note; note = ""; }
                  if (note == libelle) note = "";
                  fichier.Lignes.Add([date, libelle, montant, note]);
               }
               date = libelle = montant = note = "";
               break;
         }
      }
      return fichier;
   }

   private static string Valeur(string bloc, string balise)
   {
      // The value stops at the next tag or line end, which suits both SGML and XML; entities such
      // as &amp; are decoded.
      var m = Regex.Match(bloc, @"<" + balise + @">([^<\r\n]*)", RegexOptions.IgnoreCase);
      return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
   }
}
