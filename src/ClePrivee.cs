/* TelmeNex : decodage de la cle privee locale KZ1.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelmeNex
{
    /// <summary>
    /// Text keys decode to a fixed 85-byte layout: version byte (1), Identite (32), Dh (32),
    /// UserId16 (16), checksum (4). They are checked in order: checksum, version byte, scalar
    /// ranges, then, if asked, the user id derived from the first scalar.
    /// </summary>
    public static class ClePrivee
    {
        /// <summary>ordre n de P-256 (constante publique de la courbe).</summary>
        private static readonly byte[] OrdreN = HexVersOctets(
            "ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");

        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Character limit shared by Analyser, AnalyserOctets (which allows 3 more bytes for a
        /// UTF-8 BOM) and the input box of the key window.
        /// </summary>
        public const int TexteMax = 1024;

        /// <summary>
        /// Prefix hashed in front of the 81 payload bytes; the first 4 bytes of that SHA-256 must
        /// match the key's last 4 bytes.
        /// </summary>
        private static readonly byte[] EnteteSomme =
            Encoding.UTF8.GetBytes("talranor-privkey-v1|");

        /// <summary>PKCS8 PrivateKeyInfo P-256 sans cle publique : 35 octets
        /// fixes. Permet a CNG de recalculer Qd depuis le scalaire.</summary>
        private static readonly byte[] EntetePkcs8 = HexVersOctets(
            "3041020100301306072a8648ce3d020106082a8648ce3d030107042730250201010420");

        /// <summary>En-tete SubjectPublicKeyInfo P-256 : 26 octets.</summary>
        private static readonly byte[] EnteteSpki = HexVersOctets(
            "3059301306072a8648ce3d020106082a8648ce3d030107034200");

        private static byte[] HexVersOctets(string h)
        {
            // Two hex digits make one byte; with an odd-length string the last digit is ignored by
            // the integer division.
            byte[] o = new byte[h.Length / 2];
            for (int i = 0; i < o.Length; i++)
                o[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
            return o;
        }

        /// <summary>Separateurs acceptes dans le corps d'une cle.</summary>
        private static bool Separateur(char c)
        {
            // Accepts ASCII whitespace, the hyphen, no-break space U+00A0, narrow no-break space
            // U+202F, the dashes U+2010 to U+2015 and the minus sign U+2212, so keys pasted with
            // typographic dashes or spaces still read.
            return c == ' ' || c == '\t' || c == '\r' || c == '\n' ||
                   c == 0xa0 || c == 0x202f || c == '-' ||
                   (c >= 0x2010 && c <= 0x2015) || c == 0x2212;
        }

        /// <summary>userid = SHA-256(SPKI(Qs))[0:16], depuis le scalaire brut
        /// (32 octets). L'en-tete constant est suivi du scalaire, CNG recalcule
        /// Qd (octets 8 a 71 du blob public), l'SPKI reconstruit reprend
        /// l'en-tete fixe. Renvoie null si le fournisseur refuse la cle ou si
        /// CNG n'est pas disponible.</summary>
        public static byte[] UserIdDepuisScalaire(byte[] d)
        {
            // The PKCS8 blob is the fixed header followed by exactly 32 bytes of d, so d must hold
            // at least 32 bytes.
            byte[] octets = new byte[EntetePkcs8.Length + 32];
            Array.Copy(EntetePkcs8, octets, EntetePkcs8.Length);
            Array.Copy(d, 0, octets, EntetePkcs8.Length, 32);
            try
            {
                using (CngKey cle = CngKey.Import(octets, CngKeyBlobFormat.Pkcs8PrivateBlob))
                {
                    // A P-256 EccPublicBlob is an 8-byte header followed by X and Y of 32 bytes
                    // each, hence the 72-byte check and the copy from offset 8.
                    byte[] publique = cle.Export(CngKeyBlobFormat.EccPublicBlob);
                    if (publique.Length != 72) return null;
                    // The SPKI is the 26-byte header, the uncompressed-point byte 0x04, then X and
                    // Y: 91 bytes in all.
                    byte[] spki = new byte[EnteteSpki.Length + 1 + 64];
                    Array.Copy(EnteteSpki, spki, EnteteSpki.Length);
                    spki[EnteteSpki.Length] = 0x04;
                    Array.Copy(publique, 8, spki, EnteteSpki.Length + 1, 64);
                    byte[] hash;
                    using (SHA256 sha = SHA256.Create())
                        hash = sha.ComputeHash(spki);
                    // The user id is the first 16 of the 32 hash bytes.
                    byte[] uid = new byte[16];
                    Array.Copy(hash, uid, 16);
                    return uid;
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }
            catch (NotImplementedException)
            {
                return null;
            }
            finally
            {
                // Runs on every path, the null returns included, so this copy of the scalar is
                // zeroed before the method leaves.
                Array.Clear(octets, 0, octets.Length);
            }
        }

        /// <summary>Decode une cle privee en texte. verifierUserId=true compare
        /// le userId porte au userId calcule depuis Qs ; false le saute.</summary>
        public static CleAnalysee Analyser(string texte, bool verifierUserId)
        {
            // Null or more than 1024 characters fails before any parsing.
            if (texte == null || texte.Length > TexteMax)
                throw new ErreurCle("key_format");
            // Only one leading U+FEFF is dropped; a second one is not a separator and later fails
            // the alphabet lookup.
            if (texte.Length > 0 && texte[0] == '\uFEFF')
                texte = texte.Substring(1);

            // Skips leading separators but stops at '-', so key_token is raised only when the
            // first non-blank character is '{'.
            int i = 0;
            while (i < texte.Length && Separateur(texte[i]) && texte[i] != '-') i++;
            if (i < texte.Length && texte[i] == '{')
                throw new ErreurCle("key_token");

            // Separators are removed everywhere, so "KZ1-ABCD EFGH" becomes "KZ1ABCDEFGH".
            var corpsSep = new StringBuilder();
            foreach (char c in texte)
                if (!Separateur(c)) corpsSep.Append(c);

            // Casse : seules les lettres minuscules ASCII sont depliees.
            var sb = new StringBuilder();
            // Only a to z are uppercased; any other letter passes through unchanged and later
            // fails the alphabet lookup as key_format.
            foreach (char c in corpsSep.ToString())
                sb.Append(c >= 'a' && c <= 'z' ? (char)(c - 32) : c);
            string s = sb.ToString();

            // The prefix test runs on the cleaned text, so "kz1" and "K Z 1" both pass.
            if (s.Length < 3 || s.Substring(0, 2) != "KZ")
                throw new ErreurCle("key_format");
            // Another digit in third place, such as "KZ2", gives key_version; any other character
            // gives key_format.
            if (s[2] != '1')
                throw new ErreurCle(s[2] >= '0' && s[2] <= '9'
                    ? "key_version" : "key_format");

            var sb2 = new StringBuilder();
            // Folding applies after the prefix only, so the "KZ1" itself is never altered.
            foreach (char c in s.Substring(3))
                sb2.Append(c == 'O' ? '0' : (c == 'I' || c == 'L' ? '1' : c));
            string blocs = sb2.ToString();
            // 136 symbols of 5 bits are 680 bits, exactly 85 bytes, so no padding bits are left
            // over.
            if (blocs.Length != 136)
                throw new ErreurCle("key_format");

            // 81 payload bytes followed by 4 checksum bytes.
            byte[] c81 = new byte[85];
            try
            {
                int bits = 0, val = 0, n = 0;
                foreach (char ch in blocs)
                {
                    // IndexOf gives -1 for any character outside the alphabet, U and non-ASCII
                    // text included.
                    int v = Alphabet.IndexOf(ch);
                    if (v < 0) throw new ErreurCle("key_format");
                    // Bits enter most-significant first. After two symbols bits is 10: one byte is
                    // taken from the top 8 bits and the low 2 bits wait for the next symbol.
                    val = (val << 5) | v;
                    bits += 5;
                    if (bits >= 8)
                    {
                        bits -= 8;
                        c81[n++] = (byte)((val >> bits) & 0xff);
                        // The mask keeps val below 2^bits, so it never needs more than 12 bits.
                        val &= (1 << bits) - 1;
                    }
                }

                byte[] octets;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] somme = new byte[EnteteSomme.Length + 81];
                    Array.Copy(EnteteSomme, somme, EnteteSomme.Length);
                    Array.Copy(c81, 0, somme, EnteteSomme.Length, 81);
                    octets = sha.ComputeHash(somme);
                    // Cleared because it holds a copy of the secret payload.
                    Array.Clear(somme, 0, somme.Length);
                }
                // The checksum is tested before the version byte, so a damaged key reports
                // key_checksum even if its version byte is also wrong.
                if (!EgalTempsConstant(octets, 0, c81, 81, 4))
                    throw new ErreurCle("key_checksum");

                if (c81[0] != 1)
                    throw new ErreurCle("key_version");
                // Each scalar, read as a big-endian integer, must lie between 1 and the curve
                // order minus 1.
                if (!ScalaireValide(c81, 1) || !ScalaireValide(c81, 33))
                    throw new ErreurCle("key_scalar");

                var r = new CleAnalysee
                {
                    Identite = new byte[32],
                    Dh = new byte[32],
                    UserId16 = new byte[16]
                };
                // Fields are copied out so that clearing c81 in finally leaves the returned arrays
                // intact.
                Array.Copy(c81, 1, r.Identite, 0, 32);
                Array.Copy(c81, 33, r.Dh, 0, 32);
                Array.Copy(c81, 65, r.UserId16, 0, 16);

                // If UserIdDepuisScalaire returns null, the comparison is skipped and the key is
                // returned as parsed.
                if (verifierUserId)
                {
                    byte[] calc = UserIdDepuisScalaire(r.Identite);
                    if (calc != null && !EgalTempsConstant(calc, 0, r.UserId16, 0, 16))
                    {
                        // Zeroes the fresh copies before throwing, since the caller never receives
                        // r.
                        r.Effacer();
                        throw new ErreurCle("key_userid");
                    }
                }
                return r;
            }
            finally
            {
                Array.Clear(c81, 0, c81.Length);
            }
        }

        /// <summary>Lecture d'un fichier : octets ASCII, BOM UTF-8 accepte,
        /// 1027 octets maximum.</summary>
        public static CleAnalysee AnalyserOctets(byte[] octets, bool verifierUserId)
        {
            // 1027 is 1024 characters plus a 3-byte UTF-8 BOM.
            if (octets == null || octets.Length > 1027)
                throw new ErreurCle("key_format");
            int debut = (octets.Length >= 3 && octets[0] == 0xef &&
                         octets[1] == 0xbb && octets[2] == 0xbf) ? 3 : 0;
            // Without a BOM the 1027 bound is brought back to 1024.
            if (octets.Length - debut > TexteMax)
                throw new ErreurCle("key_format");
            var sb = new StringBuilder();
            for (int i = debut; i < octets.Length; i++)
                sb.Append(octets[i] < 0x80 ? (char)octets[i] : '\uFFFD');
            return Analyser(sb.ToString(), verifierUserId);
        }

        /// <summary>
        /// Rejects an all-zero value, then compares byte by byte, big-endian, against OrdreN. The
        /// first differing byte decides; a value equal to OrdreN runs through the loop and returns
        /// false.
        /// </summary>
        private static bool ScalaireValide(byte[] c, int debut)
        {
            bool nul = true;
            for (int i = 0; i < 32; i++) if (c[debut + i] != 0) { nul = false; break; }
            if (nul) return false;
            for (int i = 0; i < 32; i++)
            {
                if (c[debut + i] < OrdreN[i]) return true;
                if (c[debut + i] > OrdreN[i]) return false;
            }
            return false;
        }

        private static bool EgalTempsConstant(byte[] a, int ia, byte[] b, int ib, int n)
        {
            int diff = 0;
            // All n byte pairs are XORed into diff with no early exit; any differing bit leaves
            // diff non-zero.
            for (int i = 0; i < n; i++) diff |= a[ia + i] ^ b[ib + i];
            return diff == 0;
        }
    }
}
