/* TelmeNex : coffres locaux (DPAPI + format fixe + atomicite).
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelmeNex
{
    /// <summary>
    /// Vault format: a 4-byte magic, one byte holding the TypeCoffre value, then a DPAPI blob bound
    /// to the current Windows user and to an entropy string for that type.
    /// </summary>
    public static class Coffre
    {
        private static readonly byte[] Magique = Encoding.ASCII.GetBytes("KSD1");

        public static string Nom(TypeCoffre t)
        {
            switch (t)
            {
                case TypeCoffre.Compte: return "compte";
                case TypeCoffre.Comptes: return "comptes";
                case TypeCoffre.Reglages: return "reglages";
                case TypeCoffre.Chest: return "chest";
                case TypeCoffre.Infos: return "infos";
                // Reached for any enum value without a case; Proteger and Ouvrir then throw too,
                // through Entropie.
                default: throw new ArgumentException("type de coffre inconnu");
            }
        }

        private static byte[] Entropie(TypeCoffre t)
        {
            // For Compte this gives "telmenex-compte-v1"; a blob protected for one type cannot be
            // unprotected with another type's entropy.
            return Encoding.UTF8.GetBytes("telmenex-" + Nom(t) + "-v1");
        }

        /// <summary>Chiffre clair -> coffre (en-tete + blob DPAPI).</summary>
        public static byte[] Proteger(byte[] clair, TypeCoffre t)
        {
            if (clair == null) throw new ArgumentNullException("clair");
            byte[] blob = ProtectedData.Protect(clair, Entropie(t),
                DataProtectionScope.CurrentUser);
            byte[] o = new byte[Magique.Length + 1 + blob.Length];
            Buffer.BlockCopy(Magique, 0, o, 0, Magique.Length);
            o[Magique.Length] = (byte)t;
            Buffer.BlockCopy(blob, 0, o, Magique.Length + 1, blob.Length);
            return o;
        }

        /// <summary>Coffre -> clair. En-tete invalide ou fichier tronque :
        /// CryptographicException.</summary>
        public static byte[] Ouvrir(byte[] blob, TypeCoffre t)
        {
            // The magic, the type byte and at least one blob byte are required, so 5 bytes or
            // fewer are rejected.
            if (blob == null || blob.Length <= Magique.Length + 1)
                throw new CryptographicException("coffre illisible");
            for (int i = 0; i < Magique.Length; i++)
                if (blob[i] != Magique[i])
                    throw new CryptographicException("coffre illisible");
            // A type mismatch is reported here, before DPAPI is called.
            if (blob[Magique.Length] != (byte)t)
                throw new CryptographicException("coffre d'un autre type");
            byte[] d = new byte[blob.Length - Magique.Length - 1];
            Buffer.BlockCopy(blob, Magique.Length + 1, d, 0, d.Length);
            // DPAPI failures, such as a vault made under another Windows user, also surface as
            // CryptographicException.
            return ProtectedData.Unprotect(d, Entropie(t),
                DataProtectionScope.CurrentUser);
        }

        public static void Ecrire(string chemin, byte[] clair, TypeCoffre t)
        {
            EcrireAtomique(chemin, Proteger(clair, t));
        }

        public static byte[] Lire(string chemin, TypeCoffre t)
        {
            // A missing file throws from File.ReadAllBytes; CompteLocal.Lire tests for existence
            // first.
            return Ouvrir(File.ReadAllBytes(chemin), t);
        }

        /// <summary>Ecriture atomique : temporaire du meme dossier (donc du
        /// meme volume pour le replacement), puis File.Replace quand la cible
        /// existe, File.Move sinon. Le TMP est efface quoi qu'il arrive.</summary>
        public static void EcrireAtomique(string chemin, byte[] octets)
        {
            string dossier = Path.GetDirectoryName(Path.GetFullPath(chemin));
            Directory.CreateDirectory(dossier);
            // A leading dot plus a 32-hex-digit GUID keeps the name unique; CreateNew fails rather
            // than reuse an existing file.
            string tmp = Path.Combine(dossier, "." + Path.GetFileName(chemin) +
                "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    fs.Write(octets, 0, octets.Length);
                    // Flush(true) asks the OS to put the bytes on disk before the rename takes
                    // place.
                    fs.Flush(true);
                }
                // File.Replace, with no backup, swaps the content in when the target exists;
                // File.Move covers the first write.
                if (File.Exists(chemin)) File.Replace(tmp, chemin, null);
                else File.Move(tmp, chemin);
            }
            finally
            {
                // After a successful replace or move the temporary is gone, so this only deletes
                // it after a failure.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
