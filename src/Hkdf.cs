/*
 * Implements HKDF over HMAC-SHA256 as an extract step followed by an expand step. AccountSecret
 * uses it to derive 32-byte keys from a 32-byte Diffie-Hellman value, accepting only a fixed list
 * of labels. Intermediate key material is zeroed once it has been used.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelmeNex {
    /// <summary>
    /// HKDF RFC 5869 en SHA-256.
    /// </summary>
    public static class Hkdf {
        public const int HashLen = 32;

        public static byte[] Extract(byte[] salt, byte[] ikm) {
            if (ikm == null) throw new ArgumentNullException("ikm");
            // A null or empty salt becomes 32 zero bytes, as HKDF specifies.
            byte[] s = (salt == null || salt.Length == 0) ? new byte[HashLen] : salt;
            using (var hmac = new HMACSHA256(s)) return hmac.ComputeHash(ikm);
        }

        public static byte[] Expand(byte[] prk, byte[] info, int length) {
            if (prk == null || prk.Length < HashLen) throw new ArgumentException("prk");
            // The upper bound of 255 × 32 = 8160 bytes keeps the one-byte counter from going past
            // 255.
            if (length < 1 || length > 255 * HashLen) throw new ArgumentOutOfRangeException("length");
            byte[] inf = info ?? new byte[0];
            var okm = new byte[length];
            byte[] t = new byte[0];
            int copie = 0;
            using (var hmac = new HMACSHA256(prk)) {
                // Block i is HMAC(prk, T(i-1) || info || i), with T(0) empty. For a length of 40,
                // block 1 supplies 32 bytes and block 2 the remaining 8.
                for (byte compteur = 1; copie < length; compteur++) {
                    var entree = new byte[t.Length + inf.Length + 1];
                    Buffer.BlockCopy(t, 0, entree, 0, t.Length);
                    Buffer.BlockCopy(inf, 0, entree, t.Length, inf.Length);
                    entree[entree.Length - 1] = compteur;
                    byte[] frais = hmac.ComputeHash(entree);
                    // The input and the previous block are zeroed as soon as the new block exists.
                    Array.Clear(entree, 0, entree.Length);
                    Array.Clear(t, 0, t.Length);
                    t = frais;
                    int peu = Math.Min(HashLen, length - copie);
                    Buffer.BlockCopy(t, 0, okm, copie, peu);
                    copie += peu;
                }
            }
            Array.Clear(t, 0, t.Length);
            return okm;
        }

        public static byte[] DeriveKey(byte[] ikm, byte[] salt, byte[] info, int length) {
            byte[] prk = Extract(salt, ikm);
            // prk is zeroed whether Expand succeeds or throws.
            try { return Expand(prk, info, length); }
            finally { Array.Clear(prk, 0, prk.Length); }
        }
    }

    /// <summary>
    /// Sel et labels de s = HKDF-SHA256(Y, sel, label, 32) : tout label hors
    /// de la liste admise est refusé.
    /// </summary>
    public static class AccountSecret {
        public const string Sel = "talranor-account-secret-v1";
        public const string LabelMail = "talranor-mail-v1";
        public const string LabelSearch = "telmenex-v1";
        /// <summary>
        /// Only these two labels pass EstAutorise. The comparison is exact and case-sensitive.
        /// </summary>
        private static readonly string[] Autorises = { LabelMail, LabelSearch };

        public static bool EstAutorise(string label) {
            return Array.IndexOf(Autorises, label) >= 0;
        }

        /// <summary>
        /// Requires exactly 32 bytes of input and an admitted label. The salt and the label are
        /// encoded as ASCII, and the result is 32 bytes.
        /// </summary>
        public static byte[] Deriver(byte[] scalaireDh, string label) {
            if (scalaireDh == null || scalaireDh.Length != 32) throw new ArgumentException("scalaire dh : 32 octets attendus");
            if (!EstAutorise(label)) throw new ArgumentException("label non autorise pour TelmeNex");
            return Hkdf.DeriveKey(scalaireDh, Encoding.ASCII.GetBytes(Sel), Encoding.ASCII.GetBytes(label), 32);
        }
    }
}
