/*
 * Produces the text of a user.js for one account. Assembler writes the base template, then proxy
 * prefs, then shutdown-clearing prefs, then the two security-level templates. Each level template
 * is either copied as is or replaced by Firefox defaults for the same pref names, found by
 * NomsDeNiveau and looked up in Defauts. Host values pass through Chaine, and every generated pref
 * line goes through Pref.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TelmeNex
{
    public static class UserJs
    {
        /// <summary>
        /// Template texts for the base prefs and the two stricter levels; Assembler throws if the
        /// object or any of the three texts is null.
        /// </summary>
        public sealed class Modeles
        {
            public string Base;
            public string PlusSur;
            public string LePlusSur;
        }

        // --- Assemblage du user.js ---

        static void Pref(StringBuilder sb, string nom, string valeurJs)
        {
            // valeurJs is inserted verbatim, so callers must pass a ready JavaScript literal: true
            // or false, a number, or a string already quoted by Chaine.
            sb.Append("user_pref(\"").Append(nom).Append("\", ").Append(valeurJs).Append(");\n");
        }

        static string Chaine(string s)
        {
            // On ne met dans le user.js que des hôtes simples ou des jetons d'adresse
            // interne : pas de retour à la ligne ni de guillemet dans l'entrée.
            foreach (char c in s)
            {
                // Only ASCII letters and digits plus . - : [ ] pass. "[::1]" and "proxy.local" are
                // accepted, while a value with a quote, space or newline throws instead of
                // breaking the generated line.
                if (!(char.IsLetterOrDigit(c) && c < 128) && c != '.' && c != '-' && c != ':'
                    && c != '[' && c != ']')
                {
                    throw new ArgumentException("valeur non sure pour user.js");
                }
            }
            return "\"" + s + "\"";
        }

        public static string Assembler(Modeles m, ReglagesCompte r)
        {
            if (m == null || m.Base == null || m.PlusSur == null || m.LePlusSur == null)
            {
                throw new ArgumentException("modeles");
            }
            r.Valider();
            StringBuilder sb = new StringBuilder();
            sb.Append("// Ecrit par TelmeNex a chaque lancement : toute modification ici sera remplacee.\n");
            sb.Append(Normaliser(m.Base));

            sb.Append("\n// --- Proxy du compte ---\n");
            bool socks = r.Proxy != null && r.Proxy.Type == "socks5";
            bool http = r.Proxy != null && r.Proxy.Type == "http";
            string hote = r.Proxy == null ? null : ReglagesCompte.HoteValide(r.Proxy.Hote);
            string port = r.Proxy == null ? "0" : r.Proxy.Port.ToString();
            // network.proxy.type 1 = proxy manuel. Sans proxy : 0.
            Pref(sb, "network.proxy.type", r.Proxy == null ? "0" : "1");
            Pref(sb, "network.proxy.socks", socks ? Chaine(hote) : "\"\"");
            Pref(sb, "network.proxy.socks_port", socks ? port : "0");
            Pref(sb, "network.proxy.socks_version", "5");
            Pref(sb, "network.proxy.socks_remote_dns", socks ? "true" : "false");
            Pref(sb, "network.proxy.socks5_remote_dns", socks ? "true" : "false");
            Pref(sb, "network.proxy.http", http ? Chaine(hote) : "\"\"");
            Pref(sb, "network.proxy.http_port", http ? port : "0");
            Pref(sb, "network.proxy.ssl", http ? Chaine(hote) : "\"\"");
            Pref(sb, "network.proxy.ssl_port", http ? port : "0");
            Pref(sb, "network.proxy.no_proxies_on", "\"\"");
            // With any proxy set, WebRTC ICE is limited to proxied connections.
            Pref(sb, "media.peerconnection.ice.proxy_only",
                r.Proxy != null ? "true" : "false");

            sb.Append("\n// --- Effacement a la fermeture ---\n");
            // One flag drives both the older clearOnShutdown prefs and their _v2 counterparts.
            string eff = r.EffacerFermeture ? "true" : "false";
            Pref(sb, "privacy.sanitize.sanitizeOnShutdown", eff);
            Pref(sb, "privacy.clearOnShutdown.cookies", eff);
            Pref(sb, "privacy.clearOnShutdown.cache", eff);
            Pref(sb, "privacy.clearOnShutdown.offlineApps", eff);
            Pref(sb, "privacy.clearOnShutdown_v2.cookiesAndStorage", eff);
            Pref(sb, "privacy.clearOnShutdown_v2.cache", eff);

            sb.Append("\n// --- Niveau de securite : ").Append(r.Niveau).Append(" ---\n");
            // Levels are cumulative, so "le-plus-sur" also turns on "plus-sur". Example:
            // "plus-sur" copies PlusSur and neutralizes LePlusSur; any other value neutralizes
            // both.
            bool plusSur = (r.Niveau == "plus-sur" || r.Niveau == "le-plus-sur");
            bool lePlusSur = (r.Niveau == "le-plus-sur");
            // A template that is not applied still yields one line for each pref it names, set to
            // its value from Defauts.
            sb.Append(plusSur ? Normaliser(m.PlusSur) : Neutres(m.PlusSur));
            sb.Append(lePlusSur ? Normaliser(m.LePlusSur) : Neutres(m.LePlusSur));

            return sb.ToString();
        }

        /// <summary>Les noms des préférences posées par un modèle de niveau, dans
        /// l'ordre du texte. Sert aussi à produire les valeurs neutres.</summary>
        public static List<string> NomsDeNiveau(string modele)
        {
            List<string> noms = new List<string>();
            // CRLF is turned into LF before splitting. A line counts only if it is exactly
            // user_pref("name", value); with one space after the comma and no ')' in the value, so
            // comment and blank lines are skipped.
            foreach (string ligne in modele.Replace("\r\n", "\n").Split('\n'))
            {
                Match m = Regex.Match(ligne, @"^user_pref\(""([a-zA-Z0-9_.@-]+)"", [^)]*\);$");
                if (m.Success)
                {
                    noms.Add(m.Groups[1].Value);
                }
            }
            return noms;
        }

        // Remettre une préférence à la valeur par défaut de Firefox équivaut
        // à ne pas la poser. Toute clé posée par un modèle et absente d'ici provoque
        // un refus d'assemblage.
        static readonly Dictionary<string, string> Defauts = new Dictionary<string, string>
        {
            { "javascript.options.ion", "true" },
            { "javascript.options.baselinejit", "true" },
            { "javascript.options.native_regexp", "true" },
            { "mathml.disabled", "false" },
            { "gfx.font_rendering.graphite.enabled", "true" },
            { "gfx.font_rendering.opentype_svg.enabled", "true" },
            { "webgl.disabled", "false" },
            { "media.peerconnection.ice.no_host", "false" },
            { "javascript.enabled", "true" },
            { "media.peerconnection.enabled", "true" }
        };

        /// <summary>Valeurs neutres d'un modèle de niveau : la valeur par défaut de
        /// Firefox pour chaque préférence du modèle.</summary>
        static string Neutres(string modele)
        {
            StringBuilder sb = new StringBuilder();
            // Output keeps the template's order. Any name missing from Defauts throws, which stops
            // the whole assembly.
            foreach (string nom in NomsDeNiveau(modele))
            {
                string valeur;
                if (!Defauts.TryGetValue(nom, out valeur))
                {
                    throw new ArgumentException("pas de valeur neutre pour " + nom);
                }
                Pref(sb, nom, valeur);
            }
            return sb.ToString();
        }

        static string Normaliser(string s)
        {
            string t = s.Replace("\r\n", "\n");
            // The trailing newline keeps the next appended section from joining the template's
            // last line.
            return t.EndsWith("\n") ? t : t + "\n";
        }
    }
}
