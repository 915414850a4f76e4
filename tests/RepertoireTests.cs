/*
 * Tests the account index, the directory reader, key derivations and AES-GCM sealing. Fusionner
 * merges a directory listing into the previous index using e and rev: it keeps ids stable, marks
 * accounts gone from the directory as absent and refuses going back. LecteurRepertoire.Lire and
 * IndexComptes.DepuisJson parse strictly, refusing unknown shapes, duplicates, control characters
 * and excess nesting. MailRepertoire opens a wrapped key and a directory blob whose associated
 * data binds dirId and counters, so any change to the binding or the bytes fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Index des comptes, lecture du répertoire, dérivations et chiffrement.
    /// </summary>
    public class RepertoireTests {
        /// <summary>
        /// Fixed key from which profile ids are derived, so the assertions can recompute them.
        /// </summary>
        static readonly byte[] KSearch = new byte[32];

        static List<CompteMail> Rep(params string[] adresses) {
            // An address starting with x is marked deleted.
            return adresses.Select(a => new CompteMail { Adresse = a, Supprime = a.StartsWith("x") }).ToList();
        }

        [Fact]
        public void FusionMarqueLesAbsentsEtRefuseLeRetourArriere() {
            var a = IndexComptes.Fusionner(null, KSearch, 1, 1, Rep("a@t", "b@t"));
            // At rev 2, b stays first, the deleted xc is not listed, and a, no longer in the
            // directory, is kept last with Absent set.
            var b = IndexComptes.Fusionner(a, KSearch, 1, 2, Rep("b@t", "xc@t"));
            Assert.Equal(new[] { "b@t", "a@t" }, b.Comptes.Select(c => c.Adresse));
            Assert.Equal(new[] { false, true }, b.Comptes.Select(c => c.Absent));
            // Ids are derived from KSearch and the address, so the kept entry has the same id.
            Assert.Equal(Profils.Id(KSearch, "a@t"), b.Comptes[1].Id);
            // Refused: rev 1 under the same e after rev 2, and a lower e even with a higher rev.
            Assert.Throws<InvalidDataException>(() => IndexComptes.Fusionner(b, KSearch, 1, 1, Rep()));
            Assert.Throws<InvalidDataException>(() => IndexComptes.Fusionner(b, KSearch, 0, 9, Rep()));
            var relu = IndexComptes.DepuisJson(b.VersJson());
            Assert.Equal(b.VersJson(), relu.VersJson());
        }

        [Fact]
        public void PlafondDe128Comptes() {
            // With 128 entries already stored, the new account goes first and the last old entry,
            // 127@t, is dropped to stay at 128. A fresh directory of 129 is refused outright.
            var ancien = IndexComptes.Fusionner(null, KSearch, 1, 1, Rep(Enumerable.Range(0, 128).Select(i => i + "@t").ToArray()));
            var nv = IndexComptes.Fusionner(ancien, KSearch, 1, 2, Rep("neuf@t"));
            Assert.Equal(128, nv.Comptes.Count);
            Assert.Equal("neuf@t", nv.Comptes[0].Adresse);
            Assert.Null(nv.Trouver(Profils.Id(KSearch, "127@t")));
            Assert.Throws<InvalidDataException>(() => IndexComptes.Fusionner(null, KSearch, 1, 1, Rep(Enumerable.Range(0, 129).Select(i => i + "@t").ToArray())));
        }

        [Fact]
        public void IndexDepuisJsonStrict() {
            // The entry is left unclosed so each case can close it or add fields.
            string entree = "{\"id\":\"" + Aides.Mbx(1) + "\",\"addr\":\"a@t\",\"label\":\"\",\"absent\":false";
            Func<string, string> index = comptes => "{\"v\":1,\"userId\":null,\"e\":1,\"rev\":1,\"comptes\":[" + comptes + "]}";
            Assert.Equal("a@t", IndexComptes.DepuisJson(index(entree + "}")).Comptes[0].Adresse);
            Assert.Throws<InvalidDataException>(() => IndexComptes.DepuisJson(index(entree + ",\"x\":1}")));
            Assert.Throws<InvalidDataException>(() => IndexComptes.DepuisJson(index(entree + "}," + entree + "}")));
            Assert.Throws<InvalidDataException>(() => IndexComptes.DepuisJson(index(entree.Replace("a@t", "a\\u0007t") + "}")));
            Assert.Throws<InvalidDataException>(() => IndexComptes.DepuisJson(index("").Replace("\"v\":1", "\"v\":1,\"w\":2")));
        }

        /// <summary>
        /// The reader takes raw UTF-8 bytes.
        /// </summary>
        static RepertoireLu Lire(string json) { return LecteurRepertoire.Lire(Encoding.UTF8.GetBytes(json)); }

        static string Comptes(int vivants) {
            // Builds `vivants` live entries keyed by Aides.Mbx(i), with addresses 0@t, 1@t and so
            // on.
            return string.Join(",", Enumerable.Range(0, vivants).Select(i => "\"" + Aides.Mbx(i) + "\":{\"addr\":\"" + i + "@t\"}"));
        }

        [Fact]
        public void LecteurDuRepertoire() {
            // Five live accounts plus a deleted one whose unknown nested fields are skipped give
            // six entries, the last marked Supprime. An unknown top-level string and a trailing
            // space are accepted.
            var r = Lire("{\"v\":1,\"e\":3,\"accounts\":{" + Comptes(5) + ",\"" + Aides.Mbx(9) + "\":{\"del\":true,\"autre\":[1,{\"a\":null}]}},\"x\":\"\\u00e9\"} ");
            Assert.Equal(6, r.Comptes.Count);
            Assert.True(r.Comptes[5].Supprime);
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"e\":1,\"accounts\":{" + Comptes(6) + "}}"));
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"v\":1,\"e\":1}"));
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"\\u0065\":1,\"e\":1}"));
            Assert.Throws<InvalidDataException>(() => LecteurRepertoire.Lire(new byte[] { 0x7b, 0x22, 0xff, 0x22, 0x3a, 0x31, 0x7d }));
            // Arrays nested 9 deep inside the object are refused; 8 deep passes.
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"e\":1,\"x\":" + new string('[', 9) + new string(']', 9) + "}"));
            Lire("{\"v\":1,\"e\":1,\"x\":" + new string('[', 8) + new string(']', 8) + "}");
            // Also refused: an uppercase mailbox key, v 2 and trailing text after the object.
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"e\":1,\"accounts\":{\"" + Aides.Mbx(1).ToUpperInvariant() + "\":{}}}"));
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":2,\"e\":1}"));
            Assert.Throws<InvalidDataException>(() => Lire("{\"v\":1,\"e\":1}x"));
        }

        [Fact]
        public void RepertoireAltereRefuse() {
            byte[] ikm = new byte[32], amk = new byte[32];
            string dirId = MailRepertoire.Hex(MailRepertoire.DirId(ikm));
            byte[] nonce = new byte[12];
            // Builds the envelope: 12 bytes matching the nonce, followed by the ciphertext and
            // tag.
            Func<byte[], byte[]> env = ct => { var e = new byte[12 + ct.Length]; Array.Copy(ct, 0, e, 12, ct.Length); return e; };
            // The wrap's associated data names dirId and 2, so opening it with 3 fails.
            byte[] wrap = env(AesGcm.Chiffrer(MailRepertoire.KekRec(ikm), nonce, amk, Encoding.ASCII.GetBytes("talranor-mail-wrap-rec-v1|" + dirId + "|2")));
            // The blob is sealed under DirKey(amk, 2) with associated data naming dirId, 5 and 2.
            // Opening with 4 instead of 5, or after flipping the first ciphertext byte at offset
            // 12, fails.
            byte[] blob = env(AesGcm.Chiffrer(MailRepertoire.DirKey(amk, 2), nonce, new byte[] { 42 }, Encoding.ASCII.GetBytes("talranor-mail-dir-v1|" + dirId + "|5|2")));
            Assert.Equal(amk, MailRepertoire.OuvrirWrapRec(MailRepertoire.KekRec(ikm), wrap, dirId, 2));
            Assert.Throws<CryptographicException>(() => MailRepertoire.OuvrirWrapRec(MailRepertoire.KekRec(ikm), wrap, dirId, 3));
            Assert.Equal(new byte[] { 42 }, MailRepertoire.OuvrirRepertoire(MailRepertoire.DirKey(amk, 2), blob, dirId, 5, 2));
            Assert.Throws<CryptographicException>(() => MailRepertoire.OuvrirRepertoire(MailRepertoire.DirKey(amk, 2), blob, dirId, 4, 2));
            blob[12] ^= 1;
            Assert.Throws<CryptographicException>(() => MailRepertoire.OuvrirRepertoire(MailRepertoire.DirKey(amk, 2), blob, dirId, 5, 2));
            // Bytes round-trip through Base64Url, and text containing '+' or '=' is refused with
            // FormatException.
            Assert.Equal(new byte[] { 0xfb, 0xff }, MailRepertoire.DepuisBase64Url(MailRepertoire.Base64Url(new byte[] { 0xfb, 0xff })));
            Assert.Throws<FormatException>(() => MailRepertoire.DepuisBase64Url("a+b="));
        }

        [Fact]
        public void HkdfRfc5869Cas1() {
            // Inputs of 22, 13 and 10 bytes with an output length of 42 must give exactly the
            // expected bytes.
            byte[] okm = Hkdf.DeriveKey(Aides.Hex(string.Concat(Enumerable.Repeat("0b", 22))),
                Aides.Hex("000102030405060708090a0b0c"), Aides.Hex("f0f1f2f3f4f5f6f7f8f9"), 42);
            Assert.Equal("3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf34007208d5b887185865", MailRepertoire.Hex(okm));
            // Deriver refuses a label it does not expect.
            Assert.Throws<ArgumentException>(() => AccountSecret.Deriver(new byte[32], "autre-v1"));
        }

        [Fact]
        public void AesGcmEtiquette() {
            // NIST, cas de test 2 : clé, nonce et clair nuls.
            byte[] c = AesGcm.Chiffrer(new byte[16], new byte[12], new byte[16], null);
            // 16 bytes of plaintext give 32 bytes: the ciphertext, then a 16-byte tag; null
            // associated data is allowed.
            Assert.Equal("0388dace60b6a392f328c2b971b2fe78ab6e47d42cec13bdf53a67b21257bddf", MailRepertoire.Hex(c));
            byte[] ad = { 1 };
            // With a 32-byte key, decryption needs the same associated data and an intact tag, and
            // a 15-byte input, shorter than a tag, fails.
            byte[] d = AesGcm.Chiffrer(new byte[32], new byte[12], new byte[] { 7, 8 }, ad);
            Assert.Equal(new byte[] { 7, 8 }, AesGcm.Dechiffrer(new byte[32], new byte[12], d, ad));
            Assert.Throws<CryptographicException>(() => AesGcm.Dechiffrer(new byte[32], new byte[12], d, new byte[] { 2 }));
            d[d.Length - 1] ^= 1;
            Assert.Throws<CryptographicException>(() => AesGcm.Dechiffrer(new byte[32], new byte[12], d, ad));
            Assert.Throws<CryptographicException>(() => AesGcm.Dechiffrer(new byte[32], new byte[12], new byte[15], ad));
        }
    }
}
