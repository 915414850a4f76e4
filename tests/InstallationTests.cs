/*
 * Tests the install and update checks. Update versions are compared and a fixed signed message is
 * built. The update manifest is parsed strictly, an origin is cut from a URL for the chest link,
 * and the chest secret is normalised. Add-on archives are copied into the app folder only after
 * hash and signature-entry checks, and downloads are refused on a wrong size or SHA-256. Two
 * helpers build a manifest JSON and a zip with or without META-INF entries, so that each refusal
 * can be triggered alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Mise à jour, chest, extensions et téléchargement de Firefox.
    /// </summary>
    public class InstallationTests {
        [Fact]
        public void SignatureMajPlusRecenteEtMessage() {
            // Parts compare as numbers: 1.10.0 is newer than 1.9.9. Equal versions, a two-part
            // version and a part with a leading zero are not newer.
            Assert.True(SignatureMaj.PlusRecente("1.10.0", "1.9.9"));
            Assert.False(SignatureMaj.PlusRecente("1.0.0", "1.0.0"));
            Assert.False(SignatureMaj.PlusRecente("2.0", "1.0.0"));
            Assert.False(SignatureMaj.PlusRecente("01.0.0", "1.0.0"));
            // The message joins a prefix, the version and a 64-character lowercase hex digest with
            // '|'; an uppercase digest throws ArgumentException.
            Assert.Equal("telmenex-update-v1|1.2.3|" + new string('f', 64), SignatureMaj.Message("1.2.3", new string('f', 64)));
            Assert.Throws<ArgumentException>(() => SignatureMaj.Message("1.2.3", new string('F', 64)));
            // A 64-byte signature of zeros does not verify against the built-in update key.
            Assert.False(SignatureMaj.Verifier(ClePubliqueMaj.X, ClePubliqueMaj.Y, "1.2.3", new string('f', 64), new byte[64]));
        }

        /// <summary>
        /// The signature field is the Base64 of `octets` zero bytes, and `plus` is inserted before
        /// the closing brace to add fields.
        /// </summary>
        static string Manifeste(string version, string sha, int octets, string plus = "") {
            return "{\"version\":\"" + version + "\",\"sha256\":\"" + sha + "\",\"signature\":\"" + Convert.ToBase64String(new byte[octets]) + "\"" + plus + "}";
        }

        [Fact]
        public void LireManifeste() {
            string sha = new string('0', 64);
            var m = Paquet.LireManifeste(Manifeste("1.0.2", sha, 64));
            Assert.Equal("1.0.2", m.Version);
            Assert.Equal(64, m.Signature.Length);
            // Refused in turn: a 63-byte signature, a two-part version, an uppercase digest, an
            // unknown field, a top-level array, truncated JSON and a signature that is not Base64.
            foreach (string j in new[] { Manifeste("1.0.2", sha, 63), Manifeste("1.0", sha, 64), Manifeste("1.0.2", sha.ToUpperInvariant().Replace('0', 'A'), 64),
                                         Manifeste("1.0.2", sha, 64, ",\"x\":1"), "[]", "{", "{\"version\":\"1.0.2\",\"sha256\":\"" + sha + "\",\"signature\":\"!\"}" })
                Assert.Throws<RefusPaquet>(() => Paquet.LireManifeste(j));
        }

        [Fact]
        public void OrigineDuChest() {
            // Only the scheme, the lowercased host and a non-default port are kept. The path,
            // query and user info are dropped, port 443 on https is removed, and an IPv6 host
            // stays in brackets.
            Assert.Equal("https://mail.example", OrigineChest.Depuis("https://Mail.Example/boite?x=1"));
            Assert.Equal("http://a.example:8080", OrigineChest.Depuis("http://u:p@a.example:8080/"));
            Assert.Equal("https://a.example", OrigineChest.Depuis("https://a.example:443/"));
            Assert.Equal("https://[::1]:8443", OrigineChest.Depuis("https://[::1]:8443/"));
            // Non-http(s) schemes, scheme-less text, empty and null all give null.
            foreach (string u in new[] { "ftp://a.example", "javascript:alert(1)", "a.example", "", null })
                Assert.Null(OrigineChest.Depuis(u));
        }

        [Fact]
        public void SecretNormalise() {
            // Letters are uppercased and hyphens and spaces removed, leaving exactly 10
            // characters; "ab2c-d3ef 4g" becomes "AB2CD3EF4G".
            Assert.Equal("AB2CD3EF4G", ClientChest.SecretNormalise("ab2c-d3ef 4g"));
            Assert.Equal("ZZZZZ99999", ClientChest.SecretNormalise("ZZZZZ-99999"));
            // Refused: O, I, 1 or 0, nine or eleven characters, an underscore, and null.
            foreach (string s in new[] { "AB2CD3EF4O", "AB2CD3EF4I", "AB2CD3EF41", "AB2CD3EF40", "AB2CD3EF4", "AB2CD3EF4GH", "AB2CD3EF4_G", null })
                Assert.Null(ClientChest.SecretNormalise(s));
        }

        /// <summary>
        /// Writes a zip at dossier/nom with an empty manifest.json, plus five empty META-INF
        /// signature entries when signee is true, and returns its path.
        /// </summary>
        static string Xpi(string dossier, string nom, bool signee) {
            string f = Path.Combine(dossier, nom);
            using (var z = ZipFile.Open(f, ZipArchiveMode.Create)) {
                z.CreateEntry("manifest.json");
                if (signee) foreach (string e in new[] { "META-INF/mozilla.rsa", "META-INF/mozilla.sf", "META-INF/manifest.mf", "META-INF/cose.sig", "META-INF/cose.manifest" }) z.CreateEntry(e);
            }
            return f;
        }

        [Fact]
        public void PoserAppVerifieEmpreinteEtSignature() {
            using (var r = new Racine()) {
                string signee = Xpi(r.Dossier, "a.xpi", true), nue = Xpi(r.Dossier, "b.xpi", false);
                string h = FirefoxInstallation.Sha256Fichier(signee);
                // Each archive name maps to {source path, expected SHA-256}. The hash is accepted
                // in upper case, and the returned map holds it as Sha256Fichier gives it.
                var posees = Installation.PoserApp(r.Dossier, new Dictionary<string, string[]> { { "a.xpi", new[] { signee, h.ToUpperInvariant() } } });
                Assert.Equal(h, posees["a.xpi"]);
                // The archive is copied under the app subfolder with identical content.
                Assert.Equal(h, FirefoxInstallation.Sha256Fichier(Path.Combine(r.Dossier, "app", "a.xpi")));
                // Refused: a wrong hash, an archive without the META-INF entries, and a name
                // containing '..' that would leave the app folder.
                Assert.Throws<RefusInstallation>(() => Installation.PoserApp(r.Dossier, new Dictionary<string, string[]> { { "a.xpi", new[] { signee, new string('0', 64) } } }));
                Assert.Throws<RefusInstallation>(() => Installation.PoserApp(r.Dossier, new Dictionary<string, string[]> { { "b.xpi", new[] { nue, FirefoxInstallation.Sha256Fichier(nue) } } }));
                Assert.Throws<RefusInstallation>(() => Installation.PoserApp(r.Dossier, new Dictionary<string, string[]> { { "../a.xpi", new[] { signee, h } } }));
                // With false as the third argument, the archive without signature entries is
                // accepted.
                Installation.PoserApp(r.Dossier, new Dictionary<string, string[]> { { "b.xpi", new[] { nue, FirefoxInstallation.Sha256Fichier(nue) } } }, false);
            }
        }

        [Fact]
        public void TelechargerRefuseTailleEtEmpreinte() {
            // Statique serves its Fichiers map under s.Base, and Racine supplies the destination
            // folder.
            using (var s = new Statique())
            using (var r = new Racine()) {
                byte[] contenu = Encoding.ASCII.GetBytes("installeur");
                string sha;
                using (var h = SHA256.Create()) sha = MailRepertoire.Hex(h.ComputeHash(contenu));
                s.Fichiers["/f.exe"] = contenu;
                string dest = Path.Combine(r.Dossier, "f.exe");
                // The 10-byte body "installeur" is fetched with its exact length and hash.
                FirefoxInstallation.Telecharger(s.Base + "f.exe", contenu.Length, sha, dest, 10, true);
                Assert.Equal(contenu, File.ReadAllBytes(dest));
                // An expected size of 9 for the 10-byte body gives a message containing "taille";
                // a zero digest gives one containing "empreinte".
                Assert.Contains("taille", Assert.Throws<RefusInstallation>(() => FirefoxInstallation.Telecharger(s.Base + "f.exe", 9, sha, dest + "2", 10, true)).Message);
                Assert.Contains("empreinte", Assert.Throws<RefusInstallation>(() => FirefoxInstallation.Telecharger(s.Base + "f.exe", contenu.Length, new string('0', 64), dest + "2", 10, true)).Message);
                // False as the last argument refuses even a matching file, and a missing URL is
                // refused too.
                Assert.Throws<RefusInstallation>(() => FirefoxInstallation.Telecharger(s.Base + "f.exe", contenu.Length, sha, dest + "2", 10, false));
                Assert.Throws<RefusInstallation>(() => FirefoxInstallation.Telecharger(s.Base + "absent", contenu.Length, sha, dest + "2", 10, true));
                // None of the refusals leaves the destination or its ".part" file behind.
                Assert.False(File.Exists(dest + "2") || File.Exists(dest + "2.part"));
            }
        }
    }
}
