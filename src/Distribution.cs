/* TelmeNex : pose des regles Firefox (distribution\policies.json)
 * et du manifeste d'hote natif.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelmeNex
{
    /// <summary>
    /// Builds the browser policy JSON from a template and a native host manifest. Both are written
    /// with Coffre.EcrireAtomique as UTF-8 without BOM.
    /// </summary>
    public static class Distribution
    {
        /// <summary>
        /// Placeholder in the policy template, replaced by the escaped install root.
        /// </summary>
        public const string Marqueur = "@@RACINE@@";

        public const string NomHoteNatif = "telmenex";

        /// <summary>Racine locale pour une URL file:/// : slashes, caracteres
        /// hors [A-Za-z0-9/-_.:~] en octets UTF-8 %XX, sans slash final.
        /// Refuse les chemins reseau ou relatifs.</summary>
        public static string RacinePourUrl(string racine)
        {
            // Trailing backslashes are trimmed, so C:\ becomes C: and the result never ends with a
            // slash.
            string entier = Path.GetFullPath(racine).TrimEnd('\\');
            // Paths starting with two backslashes, UNC shares included, are refused.
            if (entier.StartsWith("\\\\", StringComparison.Ordinal))
                throw new ArgumentException("chemin reseau refuse");
            if (!Regex.IsMatch(entier, @"^[A-Za-z]:(\\|\z)"))
                throw new ArgumentException("chemin local absolu attendu");
            var sb = new StringBuilder();
            // Example: C:\Program Files\é becomes C:/Program%20Files/%C3%A9; each unlisted
            // character is written as the %XX of its UTF-8 bytes.
            string avec = entier.Replace('\\', '/');
            for (int i = 0; i < avec.Length; i++)
            {
                char c = avec[i];
                bool sur = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') ||
                           (c >= 'a' && c <= 'z') || c == '/' || c == '-' ||
                           c == '_' || c == '.' || c == ':' || c == '~';
                // A surrogate pair is encoded as one 4-byte UTF-8 sequence, and i is moved past
                // its second half.
                if (sur) sb.Append(c);
                else
                    foreach (byte b in Encoding.UTF8.GetBytes(char.IsSurrogatePair(avec, i) ? avec.Substring(i++, 2) : c.ToString()))
                        sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>JSON final : marqueur remplace, aucun marqueur restant,
        /// JSON valide exige, fins de ligne LF.</summary>
        public static string PoliciesFinales(string modele, string racine)
        {
            if (modele == null || modele.IndexOf(Marqueur, StringComparison.Ordinal) < 0)
                throw new ArgumentException("modele sans marqueur");
            string fini = modele.Replace(Marqueur, RacinePourUrl(racine));
            // Any leftover "@@" fails, even one that is not the marker.
            if (fini.IndexOf("@@", StringComparison.Ordinal) >= 0)
                throw new ArgumentException("marqueur inconnu restant");
            // The parse only validates. The text returned is the replaced string, not a
            // re-serialized object.
            var ser = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 16 };
            var obj = ser.DeserializeObject(fini) as Dictionary<string, object>;
            // The top level must be a JSON object with a "policies" key.
            if (obj == null || !obj.ContainsKey("policies"))
                throw new ArgumentException("JSON des regles invalide");
            // Only CRLF pairs become LF; a lone CR stays.
            return fini.Replace("\r\n", "\n");
        }

        public static void PoserPolicies(string modele, string racine, string dossierFirefox)
        {
            string fini = PoliciesFinales(modele, racine);
            Coffre.EcrireAtomique(
                Path.Combine(dossierFirefox, "distribution", "policies.json"),
                Utf8.GetBytes(fini));
        }

        /// <summary>
        /// No BOM. The second argument makes GetBytes throw on unpaired surrogates instead of
        /// writing replacement bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Escapes backslash and double quote for a JSON string, so C:\App\x.exe is written
        /// C:\\App\\x.exe. Control characters are refused, not escaped.
        /// </summary>
        private static string Echapper(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c < ' ') throw new ArgumentException("caractere de controle");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Manifeste d'hote natif ; le chemin ecrit est complet.</summary>
        public static string ManifesteNatif(string cheminExe)
        {
            string entier = Path.GetFullPath(cheminExe);
            // Requires a drive letter followed by a backslash; paths starting with two backslashes
            // are refused.
            if (!Regex.IsMatch(entier, @"^[A-Za-z]:\\") || entier.StartsWith("\\\\", StringComparison.Ordinal))
                throw new ArgumentException("chemin local absolu attendu");
            // The name and the allowed extension id are fixed literals; only path depends on the
            // input.
            return "{\n" +
                   "  \"name\": \"telmenex\",\n" +
                   "  \"description\": \"TelmeNex\",\n" +
                   "  \"path\": \"" + Echapper(entier) + "\",\n" +
                   "  \"type\": \"stdio\",\n" +
                   "  \"allowed_extensions\": [\"telmenex@talranor.top\"]\n" +
                   "}\n";
        }

        public static void PoserManifesteNatif(string cheminExe, string cheminManifeste)
        {
            Coffre.EcrireAtomique(cheminManifeste,
                Utf8.GetBytes(ManifesteNatif(cheminExe)));
        }
    }
}
