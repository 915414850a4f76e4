/*
 * Checks that KZ1 private-key text is parsed or refused with a specific ErreurCle code, where each
 * code names the check that failed. It also checks that a Coffre written under one TypeCoffre
 * cannot be read under another, and that a raw file is refused. Finally, importing a key the
 * server does not know drops the stored index of the previous account.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Clé privée KZ1, compte local, coffres et import.
    /// </summary>
    public class CleTests {
        /// <summary>
        /// Parses with the second argument set to true and returns the Code of the ErreurCle that
        /// must be thrown; the test fails if parsing succeeds.
        /// </summary>
        static string Code(string texte) {
            return Assert.Throws<ErreurCle>(() => ClePrivee.Analyser(texte, true)).Code;
        }

        [Fact]
        public void CodesDeLaClePrivee() {
            // A leading space, a trailing newline, lower case and 'o' in place of '0' must still
            // read as the same key.
            var c = ClePrivee.Analyser(" " + Cles.Texte(3).ToLowerInvariant().Replace('0', 'o') + "\n", true);
            // Dh is the 32-byte slice of the decoded body that starts at offset 33, so Dh[7] is
            // body byte 40.
            Assert.Equal(Cles.Corps(3)[40], c.Dh[7]);
            // Effacer zeroes Dh in place.
            c.Effacer();
            Assert.Equal(new byte[32], c.Dh);
            Assert.Equal("key_format", Code("bonjour"));
            // Text cut to 140 characters is reported as key_format, not key_checksum.
            Assert.Equal("key_format", Code(Cles.Texte(3).Substring(0, 140)));
            Assert.Equal("key_token", Code("  {\"token\":1}"));
            // Both the text prefix and body byte 0 carry the version: KZ2- text and a body whose
            // first byte is 2 both give key_version.
            Assert.Equal("key_version", Code("KZ2-" + Cles.Texte(3).Substring(4)));
            Assert.Equal("key_checksum", Code(Cles.Texte(Cles.Corps(3), true)));
            var corps = Cles.Corps(3);
            corps[0] = 2;
            Assert.Equal("key_version", Code(Cles.Texte(corps)));
            corps = Cles.Corps(3);
            // Setting bytes 33 to 64 (the Dh scalar) to 0xff passes the format and checksum checks
            // but is refused as key_scalar.
            for (int i = 33; i < 65; i++) corps[i] = 0xff;
            Assert.Equal("key_scalar", Code(Cles.Texte(corps)));
            Assert.Equal("key_format", Assert.Throws<ErreurCle>(() => ClePrivee.AnalyserOctets(new byte[1028], true)).Code);
        }

        [Fact]
        public void CoffreDUnAutreTypeEtCompteLocalIllisible() {
            string f = Path.GetTempFileName();
            try {
                Coffre.Ecrire(f, new byte[] { 1, 2, 3 }, TypeCoffre.Reglages);
                Assert.Equal(new byte[] { 1, 2, 3 }, Coffre.Lire(f, TypeCoffre.Reglages));
                // A file written as Reglages cannot be opened as Compte.
                Assert.Throws<CryptographicException>(() => Coffre.Lire(f, TypeCoffre.Compte));
                Coffre.Ecrire(f, new byte[CompteLocal.Taille], TypeCoffre.Compte);
                // A Compte vault holding CompteLocal.Taille zero bytes decrypts, but its content
                // is refused with InvalidDataException rather than CryptographicException.
                Assert.Throws<InvalidDataException>(() => CompteLocal.Lire(f));
                File.WriteAllBytes(f, new byte[] { 0x4b, 0x53, 0x44, 0x31 });
                Assert.Throws<CryptographicException>(() => Coffre.Lire(f, TypeCoffre.Compte));
            } finally { File.Delete(f); }
        }

        [Fact]
        public void UnAutreUserIdEffaceLIndex() {
            using (var r = new Racine(avecMail: true)) {
                r.Cle = Cles.Texte(1);
                // Publishes a directory for this key with one account; cle.importer reads the key
                // from r.Cle.
                r.Repertoire(r.Cle, 1, 1, "{\"" + Aides.Mbx(1) + "\":{\"addr\":\"alice@talranor.top\"}}");
                r.T("{\"n\":1,\"t\":\"cle.importer\"}");
                r.Cle = Cles.Texte(1);
                Assert.Contains("alice@talranor.top", r.T("{\"n\":2,\"t\":\"cle.importer\"}"));
                // Clé inconnue du serveur : l'index de l'autre compte part, la liste reste.
                r.Cle = Cles.Texte(2);
                Assert.Equal("{\"n\":3,\"ok\":{\"comptes\":[]}}", r.T("{\"n\":3,\"t\":\"cle.importer\"}"));
                Assert.False(File.Exists(Relais.FichierIndex(r.Cfg)));
            }
        }
    }
}
