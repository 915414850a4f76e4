/* TelmeNex : compte local, type Compte, 81 octets
 * [01][IkmMail 32][KSearch 32][userId 16] dans un coffre DPAPI.
 */
using System;
using System.IO;

namespace TelmeNex
{
    /// <summary>Secrets derives du compte local.</summary>
    public sealed class CompteLocal
    {
        /// <summary>
        /// 1 version byte + 32 + 32 + 16 = 81.
        /// </summary>
        public const int Taille = 81;

        public byte[] IkmMail;
        public byte[] KSearch;
        public byte[] UserId16;

        /// <summary>
        /// Zeroes the arrays in place; the references stay set, so a cleared instance holds zeros,
        /// not nulls.
        /// </summary>
        public void Effacer()
        {
            byte[][] tous = { IkmMail, KSearch, UserId16 };
            foreach (byte[] o in tous)
                if (o != null) Array.Clear(o, 0, o.Length);
        }

        public static void Ecrire(string chemin, CompteLocal c)
        {
            byte[] octets = new byte[Taille];
            try
            {
                octets[0] = 1;
                // Each field must hold at least 32, 32 and 16 bytes, or Array.Copy throws before
                // anything is written.
                Array.Copy(c.IkmMail, 0, octets, 1, 32);
                Array.Copy(c.KSearch, 0, octets, 33, 32);
                Array.Copy(c.UserId16, 0, octets, 65, 16);
                Coffre.Ecrire(chemin, octets, TypeCoffre.Compte);
            }
            finally
            {
                // The plaintext buffer is cleared even when the write fails.
                Array.Clear(octets, 0, octets.Length);
            }
        }

        /// <summary>Null quand le fichier n'existe pas.</summary>
        public static CompteLocal Lire(string chemin)
        {
            // Only a missing file gives null. An unreadable vault throws CryptographicException; a
            // wrong size or version byte throws InvalidDataException.
            if (!File.Exists(chemin)) return null;
            byte[] octets = Coffre.Lire(chemin, TypeCoffre.Compte);
            try
            {
                if (octets.Length != Taille || octets[0] != 1)
                    throw new InvalidDataException("compte local illisible");
                var c = new CompteLocal
                {
                    IkmMail = new byte[32],
                    KSearch = new byte[32],
                    UserId16 = new byte[16]
                };
                Array.Copy(octets, 1, c.IkmMail, 0, 32);
                Array.Copy(octets, 33, c.KSearch, 0, 32);
                Array.Copy(octets, 65, c.UserId16, 0, 16);
                return c;
            }
            finally
            {
                // Clears the decrypted buffer whether parsing succeeded or not; the returned
                // arrays are separate copies.
                Array.Clear(octets, 0, octets.Length);
            }
        }
    }
}
