/*
 * Holds an account's settings: a security level, an erase-on-close flag and an optional proxy.
 * Valider enforces the rules on these values. VersJson runs Valider and then writes a version-1
 * JSON object. DepuisJson parses that object strictly, rejecting unknown keys and wrong types, and
 * finishes with the same Valider, so both directions accept the same values. ConfigRelais and
 * RoleRelais only carry values, apart from RoleRelais deriving the home role from the profile id.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO.Compression;
using System.Globalization;
using System.Management;
using System.Security.Principal;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TelmeNex
{
    // Compte Talranor et réglages.
    // L'effacement à la fermeture se pose explicitement ; un gabarit ne le décide pas.
    public sealed class ReglagesCompte
    {
        /// <summary>
        /// The three accepted level strings; Valider rejects any other value, null included.
        /// </summary>
        public const string Standard = "standard";
        public const string PlusSur = "plus-sur";
        public const string LePlusSur = "le-plus-sur";
        public string Niveau = Standard;
        public bool EffacerFermeture;
        public ProxyCompte Proxy;  // null = sans proxy

        /// <summary>
        /// The erase flag follows the caller's accueil argument, with level Standard and no proxy.
        /// </summary>
        public static ReglagesCompte ParDefaut(bool accueil)
        {
            return new ReglagesCompte { Niveau = Standard, EffacerFermeture = accueil, Proxy = null };
        }
        public static bool NiveauValide(string n) { return n == Standard || n == PlusSur || n == LePlusSur; }
        /// <summary>
        /// The lookahead caps the whole name at 253 characters; each label is 1 to 63 lowercase
        /// letters, digits or hyphens, not starting or ending with a hyphen, so "a-b.example"
        /// matches and "-a.example" does not.
        /// </summary>
        static readonly Regex ReNomDns = new Regex(
            @"^(?=.{1,253}\z)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*\z");

        // Hôte valide -> forme canonique, sinon null.
        // Nom DNS en minuscules, IPv4 pointée sans zéros de tête,
        // IPv6 entre crochets sous sa forme normalisée.
        public static string HoteValide(string h)
        {
            if (string.IsNullOrEmpty(h) || h.Length > 255) return null;
            // The bracketed form accepts IPv6 only: "[0:0:0:0:0:0:0:1]" returns "[::1]", and a
            // bracketed IPv4 address fails the family check.
            if (h[0] == '[' && h[h.Length - 1] == ']')
            {
                string inner = h.Substring(1, h.Length - 2);
                if (inner.IndexOf('%') >= 0) return null; // pas de zone (scope id)
                System.Net.IPAddress ip6;
                if (System.Net.IPAddress.TryParse(inner, out ip6)
                    && ip6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    return "[" + ip6.ToString() + "]";
                return null;
            }
            if (Regex.IsMatch(h, @"^\d{1,3}(\.\d{1,3}){3}\z"))
            {
                foreach (string o in h.Split('.'))
                {
                    if (o.Length > 1 && o[0] == '0') return null; // pas de zéros ambigus
                    if (int.Parse(o, System.Globalization.CultureInfo.InvariantCulture) > 255) return null;
                }
                return h; // « 8.8.8.08 » n'est pas accepté
            }
            // Uppercase is rejected rather than lowered, so any name that passes is already in
            // canonical form.
            string low = h.ToLowerInvariant();
            if (low != h) return null;             // minuscules seulement
            if (!ReNomDns.IsMatch(h)) return null; // syntaxe DNS
            // Requiring a letter stops digit-only strings that failed the IPv4 pattern, such as
            // "1.2.3" or "1.2.3.4.5", from passing as names.
            if (!Regex.IsMatch(h, "[a-z]")) return null; // pas de nom tout-numérique
            return h;
        }

        // Texte d'identifiant proxy : imprimables seulement. Pas de contrôle,
        // pas de séparateur de ligne ni de paragraphe.
        public static bool TexteImprimable(string s, int max)
        {
            // Null means the field is absent and passes; an empty string does not.
            if (s == null) return true;
            if (s.Length == 0 || s.Length > max) return false;
            foreach (char ch in s)
            {
                // Rejects C0 controls, DEL, C1 controls and the Unicode line and paragraph
                // separators; every other character, including non-ASCII letters, is accepted.
                if (ch < 0x20 || ch == 0x7F) return false;           // contrôles
                if ((ch >= 0x80 && ch <= 0x9F) || ch == '\u2028' || ch == '\u2029') return false;
            }
            return true;
        }

        /// <summary>
        /// Throws ArgumentException naming the first failing field. For the host it only checks
        /// that HoteValide returns non-null; Proxy.Hote keeps the text it was given.
        /// </summary>
        public void Valider()
        {
            if (!NiveauValide(Niveau)) throw new ArgumentException("niveau");
            if (Proxy == null) return;
            if (Proxy.Type != "socks5" && Proxy.Type != "http") throw new ArgumentException("proxy.type");
            if (HoteValide(Proxy.Hote) == null) throw new ArgumentException("proxy.hote");
            if (Proxy.Port < 1 || Proxy.Port > 65535) throw new ArgumentException("proxy.port");
            if (!TexteImprimable(Proxy.Utilisateur, 255)) throw new ArgumentException("proxy.utilisateur");
            if (!TexteImprimable(Proxy.MotDePasse, 255)) throw new ArgumentException("proxy.motDePasse");
            // A user without a password is allowed; a password without a user is not.
            if (Proxy.MotDePasse != null && Proxy.Utilisateur == null) throw new ArgumentException("proxy.motDePasse sans utilisateur");
        }

        public string VersJson()
        {
            // Validating first means an invalid object throws before anything is serialized.
            Valider();
            var o = new Dictionary<string, object>();
            // Format version; DepuisJson accepts only the integer 1.
            o["v"] = 1;
            o["niveau"] = Niveau;
            o["effacerFermeture"] = EffacerFermeture;
            // A missing proxy, user or password is written as JSON null, which DepuisJson reads
            // back as null.
            if (Proxy == null) o["proxy"] = null;
            else
            {
                var p = new Dictionary<string, object>();
                p["type"] = Proxy.Type;
                p["hote"] = Proxy.Hote;
                p["port"] = Proxy.Port;
                p["utilisateur"] = Proxy.Utilisateur;
                p["motDePasse"] = Proxy.MotDePasse;
                o["proxy"] = p;
            }
            return new JavaScriptSerializer().Serialize(o);
        }

        public static ReglagesCompte DepuisJson(string json)
        {
            // Size and nesting limits make the serializer reject oversized or deeply nested input
            // before any field is read.
            var ser = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
            object r = ser.DeserializeObject(json);
            var o = r as Dictionary<string, object>;
            if (o == null) throw new ArgumentException("objet attendu");
            // "infos" is an accepted key but its value is never read.
            foreach (string k in o.Keys)
                if (k != "v" && k != "niveau" && k != "effacerFermeture" && k != "proxy" && k != "infos")
                    throw new ArgumentException("champ inconnu : " + k);   // toute clé inconnue est refusée
            // The version must deserialize as an int equal to 1; a string "1" fails the is-int
            // test.
            if (!o.ContainsKey("v") || !(o["v"] is int) || (int)o["v"] != 1) throw new ArgumentException("version");
            var d = new ReglagesCompte();
            // A non-string level becomes null through "as", so Valider rejects it.
            d.Niveau = o.ContainsKey("niveau") ? o["niveau"] as string : null; // nul/absent -> refusé à la validation
            // Unlike the level, the erase flag has no fallback: it must be present and be a JSON
            // boolean.
            if (!o.ContainsKey("effacerFermeture") || !(o["effacerFermeture"] is bool))
                throw new ArgumentException("effacerFermeture");
            d.EffacerFermeture = (bool)o["effacerFermeture"];
            if (o.ContainsKey("proxy") && o["proxy"] != null)
            {
                var p = o["proxy"] as Dictionary<string, object>;
                if (p == null) throw new ArgumentException("proxy");
                foreach (string k in p.Keys)
                    if (k != "type" && k != "hote" && k != "port" && k != "utilisateur" && k != "motDePasse")
                        throw new ArgumentException("champ inconnu : proxy." + k);
                // The port must be an integer; "80" as a string fails here, before the range check
                // in Valider.
                if (!p.ContainsKey("port") || !(p["port"] is int)) throw new ArgumentException("proxy.port");
                d.Proxy = new ProxyCompte {
                    Type = p.ContainsKey("type") ? p["type"] as string : null,   // tout ce qui n'est pas une chaîne -> null
                    Hote = p.ContainsKey("hote") ? p["hote"] as string : null,
                    Port = (int)p["port"],                                       // déjà int (contrôlé ci-dessus)
                    Utilisateur = p.ContainsKey("utilisateur") ? p["utilisateur"] as string : null,
                    MotDePasse = p.ContainsKey("motDePasse") ? p["motDePasse"] as string : null };
            }
            // Final check on the built object, so DepuisJson never returns settings that VersJson
            // would refuse.
            d.Valider();  // imprimables, mot de passe sans identifiant : refusé ici aussi
            return d;
        }
    }

    /// <summary>
    /// Relay configuration passed as a bag of values, with no logic of its own.
    /// </summary>
    public sealed class ConfigRelais
    {
        public string Manifeste;
        public string IdExtension;
        public string FirefoxExe;
        public string Racine;
        public string Version;
        public Dictionary<string, string> EmpreintesApp;
        public string UrlMail;
        public string UrlMaj;
        public bool HttpLocal;
        public Func<CleAnalysee> DemanderCle;
        public UserJs.Modeles Modeles;
        public Func<ClientChest> Chest;
        public Func<string> DemanderSecret;
        public Action<string> Relancer;
        public bool FirefoxVerifie;
    }

    public sealed class RoleRelais
    {
        public string IdProfil;
        /// <summary>
        /// True only when IdProfil is exactly "accueil"; null or any other id gives false.
        /// </summary>
        public bool Accueil { get { return IdProfil == "accueil"; } }
    }

}
