/* TelmeNex : chemin d'import de cle (derivation, comparaison constante
 * en temps, ecritures atomiques, effacement).
 */
using System;
using System.IO;

namespace TelmeNex
{
    public static class Connexion
    {
        /// <summary>IkmMail et KSearch sont derives de la cle Dh ; les derives
        /// et la cle sont remis a zero dans finally ; le compte s'ecrit
        /// atomiquement, l'index s'efface si l'ancien compte est illisible ou
        /// d'un autre userId.</summary>
        public static void Importer(ConfigRelais cfg, CleAnalysee cle)
        {
            byte[] ikm = null, ks = null;
            try
            {
                // Both keys come from the same Dh scalar under different labels.
                ikm = AccountSecret.Deriver(cle.Dh, AccountSecret.LabelMail);
                ks = AccountSecret.Deriver(cle.Dh, AccountSecret.LabelSearch);
                // c shares the ikm and ks arrays, so the finally below also wipes what c holds.
                var c = new CompteLocal { IkmMail = ikm, KSearch = ks, UserId16 = cle.UserId16 };
                string chemin = Relais.FichierCompte(cfg);
                CompteLocal ancien = null;
                bool corrompu = false;
                // A null result means no previous account: nothing is reset.
                try { ancien = CompteLocal.Lire(chemin); }
                catch (System.Security.Cryptography.CryptographicException) { corrompu = true; }
                catch (InvalidDataException) { corrompu = true; }
                // The index is kept only when the old account is readable and has the same userId.
                bool raz = corrompu || (ancien != null && !MemeOctets(ancien.UserId16, cle.UserId16));
                if (ancien != null) ancien.Effacer();
                // The account is written before the index is deleted, so a failed delete leaves
                // the new account in place.
                CompteLocal.Ecrire(chemin, c);
                if (raz)
                {
                    string idx = Relais.FichierIndex(cfg);
                    if (File.Exists(idx)) File.Delete(idx);
                }
            }
            finally
            {
                if (ikm != null) Array.Clear(ikm, 0, ikm.Length);
                if (ks != null) Array.Clear(ks, 0, ks.Length);
                // The key is consumed even on failure; the caller must not reuse it.
                cle.Effacer();
            }
        }

        /// <summary>Efface compte, index et chest. Idempotent.</summary>
        public static void Oublier(ConfigRelais cfg)
        {
            string[] fichiers =
            {
                Relais.FichierCompte(cfg),
                Relais.FichierIndex(cfg),
                Relais.FichierChest(cfg)
            };
            foreach (string f in fichiers)
                if (File.Exists(f)) File.Delete(f);
        }

        /// <summary>Actualise l'index depuis le serveur ; le compte local est
        /// efface a la fin. Renvoie le nombre de comptes presents (absents
        /// exclus).</summary>
        public static int Actualiser(ConfigRelais cfg, string baseUrl, bool permettreHttpLocal)
        {
            CompteLocal c = CompteLocal.Lire(Relais.FichierCompte(cfg));
            if (c == null)
                throw new ErreurMail("pas-connecte", "aucune cle importee");
            try
            {
                IndexComptes precedent = IndexComptes.Lire(Relais.FichierIndex(cfg));
                ResultatMail r = MailClient.Actualiser(
                    baseUrl, c.IkmMail,
                    precedent == null ? 0L : precedent.E,
                    precedent == null ? 0L : precedent.Rev,
                    30, permettreHttpLocal);
                IndexComptes fusion = IndexComptes.Fusionner(
                    precedent, c.KSearch, r.Epoque, r.Rev, r.Comptes);
                var sb = new System.Text.StringBuilder();
                // The userId is stored as 32 lowercase hex characters.
                foreach (byte b in c.UserId16) sb.Append(b.ToString("x2"));
                fusion.UserId = sb.ToString();
                fusion.Ecrire(Relais.FichierIndex(cfg));
                int actifs = 0;
                // Entries marked Absent stay in the index but are not counted.
                foreach (var e in fusion.Comptes) if (!e.Absent) actifs++;
                return actifs;
            }
            finally
            {
                c.Effacer();
            }
        }

        private static bool MemeOctets(byte[] a, byte[] b)
        {
            // Only the length can end the comparison early; the contents are compared without an
            // early exit.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
