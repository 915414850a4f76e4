/*
 * Tests per-account settings. Proxy host names are validated, ReglagesCompte must round-trip
 * through strict JSON, and user.js is assembled from three template levels plus proxy preferences.
 * The personal-information map is validated against InfosCompte.Champs. The templates are a small
 * fixed Modeles, so the assertions can see which lines each level adds and which defaults the
 * assembly writes itself.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Réglages d'un compte, user.js et informations personnelles.
    /// </summary>
    public class ReglagesTests {
        [Fact]
        public void HoteValide() {
            // Names must be lowercase and IPv4 addresses in plain dotted form. IPv6 comes back
            // compressed in brackets, so [0:0::1] gives [::1].
            Assert.Equal("proxy.example", ReglagesCompte.HoteValide("proxy.example"));
            Assert.Equal("10.0.0.1", ReglagesCompte.HoteValide("10.0.0.1"));
            Assert.Equal("[::1]", ReglagesCompte.HoteValide("[0:0::1]"));
            // Refused: upper case, a leading zero, an octet of 256, a trailing newline, a zone
            // index, an all-digit name, an empty label, a label starting with '-', empty and null.
            foreach (string h in new[] { "Proxy.example", "10.0.0.01", "10.0.0.256", "10.0.0.1\n", "[fe80::1%2]", "123", "a..b", "-a.b", "", null })
                Assert.Null(ReglagesCompte.HoteValide(h));
        }

        [Fact]
        public void ReglagesDepuisJson() {
            var r = ReglagesCompte.DepuisJson("{\"v\":1,\"niveau\":\"plus-sur\",\"effacerFermeture\":true,\"proxy\":{\"type\":\"http\",\"hote\":\"p.example\",\"port\":80,\"utilisateur\":\"u\",\"motDePasse\":\"m\"}}");
            // Serialising, parsing and serialising again gives the same text.
            Assert.Equal(r.VersJson(), ReglagesCompte.DepuisJson(r.VersJson()).VersJson());
            // Each throws ArgumentException: v 2, a non-boolean flag, an unknown field, missing
            // niveau, type socks4, port 70000, a password without a user, and a newline in the
            // user.
            foreach (string j in new[] {
                "{\"v\":2,\"niveau\":\"standard\",\"effacerFermeture\":true}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":1}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":true,\"x\":1}",
                "{\"v\":1,\"effacerFermeture\":true}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":true,\"proxy\":{\"type\":\"socks4\",\"hote\":\"a.b\",\"port\":1}}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":true,\"proxy\":{\"type\":\"http\",\"hote\":\"a.b\",\"port\":70000}}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":true,\"proxy\":{\"type\":\"http\",\"hote\":\"a.b\",\"port\":1,\"motDePasse\":\"m\"}}",
                "{\"v\":1,\"niveau\":\"standard\",\"effacerFermeture\":true,\"proxy\":{\"type\":\"http\",\"hote\":\"a.b\",\"port\":1,\"utilisateur\":\"a\\nb\"}}" })
                Assert.Throws<ArgumentException>(() => ReglagesCompte.DepuisJson(j));
        }

        /// <summary>
        /// PlusSur uses CRLF and a comment line, so the assembly is checked on more than one plain
        /// line.
        /// </summary>
        static readonly UserJs.Modeles Modeles = new UserJs.Modeles {
            Base = "user_pref(\"a.b\", 1);",
            PlusSur = "user_pref(\"webgl.disabled\", true);\r\n// note\r\n",
            LePlusSur = "user_pref(\"javascript.enabled\", false);"
        };

        /// <summary>
        /// The settings carry only niveau and proxy; every other field keeps its default.
        /// </summary>
        static string Assembler(string niveau, ProxyCompte proxy) {
            return UserJs.Assembler(Modeles, new ReglagesCompte { Niveau = niveau, Proxy = proxy });
        }

        [Fact]
        public void UserJsNiveauxEtProxy() {
            // At standard the assembly writes the opposite values of the higher levels' prefs
            // (webgl.disabled false, javascript.enabled true) and proxy type 0 when there is no
            // proxy.
            string standard = Assembler("standard", null);
            Assert.Contains("user_pref(\"a.b\", 1);\n", standard);
            Assert.Contains("user_pref(\"webgl.disabled\", false);", standard);
            Assert.Contains("user_pref(\"javascript.enabled\", true);", standard);
            Assert.Contains("user_pref(\"network.proxy.type\", 0);", standard);
            // A socks5 proxy puts the socks host and port on consecutive lines, turns on remote
            // DNS and writes an empty http host.
            string plus = Assembler("plus-sur", new ProxyCompte { Type = "socks5", Hote = "10.0.0.1", Port = 1080 });
            Assert.Contains("user_pref(\"webgl.disabled\", true);", plus);
            Assert.Contains("user_pref(\"javascript.enabled\", true);", plus);
            Assert.Contains("user_pref(\"network.proxy.socks\", \"10.0.0.1\");\nuser_pref(\"network.proxy.socks_port\", 1080);", plus);
            Assert.Contains("user_pref(\"network.proxy.socks_remote_dns\", true);", plus);
            Assert.Contains("user_pref(\"network.proxy.http\", \"\");", plus);
            // le-plus-sur also gets plus-sur's webgl line, so the levels add up.
            string lePlus = Assembler("le-plus-sur", null);
            Assert.Contains("user_pref(\"javascript.enabled\", false);", lePlus);
            Assert.Contains("user_pref(\"webgl.disabled\", true);", lePlus);
            // This template set is refused with ArgumentException, as is a null Modeles.
            Assert.Throws<ArgumentException>(() => UserJs.Assembler(new UserJs.Modeles { Base = "", PlusSur = "user_pref(\"x.y\", 1);", LePlusSur = "" }, new ReglagesCompte()));
            Assert.Throws<ArgumentException>(() => UserJs.Assembler(null, new ReglagesCompte()));
        }

        /// <summary>
        /// Every field in InfosCompte.Champs is present and null except ville, so the map is valid.
        /// </summary>
        static Dictionary<string, object> Infos() {
            var m = new Dictionary<string, object>();
            foreach (string c in InfosCompte.Champs) m[c] = null;
            m["ville"] = "Lyon";
            return m;
        }

        [Fact]
        public void InfosValider() {
            // A valid map comes back as JSON in the order shown, with nulls kept.
            Assert.Equal("{\"prenom\":null,\"nom\":null,\"naissance\":null,\"adresse\":null,\"codePostal\":null,\"ville\":\"Lyon\",\"pays\":null,\"telephone\":null,\"email\":null}", InfosCompte.Valider(Infos()));
            // Valider returns null rather than throwing for each fault: a missing field, an extra
            // field, a tab, a non-string value, or 129 characters.
            var m = Infos(); m.Remove("pays");
            Assert.Null(InfosCompte.Valider(m));
            m = Infos(); m["autre"] = null;
            Assert.Null(InfosCompte.Valider(m));
            m = Infos(); m["nom"] = "a\tb";
            Assert.Null(InfosCompte.Valider(m));
            m = Infos(); m["nom"] = 3;
            Assert.Null(InfosCompte.Valider(m));
            m = Infos(); m["nom"] = new string('a', 129);
            Assert.Null(InfosCompte.Valider(m));
        }
    }
}
