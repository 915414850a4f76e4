/*
 * Fetches and decrypts the directory of mail accounts. MailClient.Actualiser asks for the current
 * epoch, then fetches the directory with a bearer token derived from the key material and that
 * epoch. It refuses any epoch or revision older than the last pair seen, unwraps keys and decrypts
 * the blob through MailRepertoire, and parses the plaintext with LecteurRepertoire.
 * LecteurRepertoire is a byte-level JSON reader whose recursive methods share one read position
 * and refuse anything outside a narrow shape. Failures reach the caller as ErreurMail with a short
 * code, and keys and plaintext are zeroed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TelmeNex
{
    /// <summary>Compte mail du repertoire chiffre.</summary>
    public sealed class CompteMail
    {
        /// <summary>
        /// Key of the entry in the accounts object: exactly 32 lower-case hex characters.
        /// </summary>
        public string MbxId;
        /// <summary>
        /// null when the entry had no addr key; Lire only allows that when Supprime is true.
        /// </summary>
        public string Adresse;
        public string Libelle;
        /// <summary>
        /// Deleted entries stay in the list; only entries that are not deleted count toward
        /// VivantsMax.
        /// </summary>
        public bool Supprime;
    }

    public sealed class RepertoireLu
    {
        /// <summary>
        /// Set from the top-level key v; Lire accepts only 1.
        /// </summary>
        public long V;
        /// <summary>
        /// Set from the top-level key e; it must be at least 1, and Actualiser also requires it to
        /// equal the fetched epoch.
        /// </summary>
        public long E;
        public List<CompteMail> Comptes = new List<CompteMail>();
    }

    /// <summary>Parseur JSON strict du repertoire dechiffre : cles en double refusees, ids en hex
    /// minuscule, textes bornes, booleens stricts ; les valeurs inconnues sont sautees avec une
    /// profondeur bornee.</summary>
    public sealed class LecteurRepertoire
    {
        /// <summary>
        /// Sauter(9) throws. A top-level unknown value starts at 1 and may hold 7 nested levels;
        /// one inside an account starts at 3 and may hold 5.
        /// </summary>
        public const int ProfondeurMax = 8;
        /// <summary>
        /// The 129th account key throws before its value is read.
        /// </summary>
        public const int EntreesMax = 128;
        /// <summary>
        /// Checked after parsing, over entries not marked deleted.
        /// </summary>
        public const int VivantsMax = 5;

        /// <summary>
        /// The whole input; i is the read position shared by every method, so each call leaves i
        /// just past what it consumed.
        /// </summary>
        private readonly byte[] b;
        private int i;
        /// <summary>
        /// UTF-8 decoder with no BOM that throws: invalid bytes raise DecoderFallbackException
        /// instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        private LecteurRepertoire(byte[] octets) { b = octets; }

        /// <summary>
        /// Parses one object from octets, then checks version, epoch and live accounts; every error
        /// is an InvalidDataException.
        /// </summary>
        public static RepertoireLu Lire(byte[] octets)
        {
            if (octets == null) throw new InvalidDataException("vide");
            LecteurRepertoire l = new LecteurRepertoire(octets);
            RepertoireLu r = new RepertoireLu();
            r.V = -1;                  // absent : refuse plus bas
            r.E = -1;
            l.Blancs();
            l.Racine(r);
            // Only spaces may follow the closing brace; a trailing tab or newline is refused,
            // although Blancs accepts them inside the JSON.
            while (l.i < octets.Length)
            {
                if (octets[l.i] != 0x20) throw new InvalidDataException("octets apres le JSON");
                l.i++;
            }
            if (r.V != 1) throw new InvalidDataException("version du repertoire");
            if (r.E < 1) throw new InvalidDataException("epoque du repertoire");
            int vivants = 0;
            foreach (CompteMail c in r.Comptes)
            {
                if (!c.Supprime)
                {
                    if (c.Adresse == null) throw new InvalidDataException("compte sans adresse");
                    vivants++;
                }
            }
            // Example: 7 entries with 2 marked del leave 5 live ones and pass; a sixth live one
            // throws.
            if (vivants > VivantsMax) throw new InvalidDataException("trop de comptes vivants");
            return r;
        }

        /// <summary>
        /// Keys are compared on their decoded bytes, so only exact v, e and accounts are
        /// recognised; every other value is skipped at depth 1.
        /// </summary>
        private void Racine(RepertoireLu r)
        {
            Attendre(0x7B);
            // A fresh set for each object: duplicates are refused within one object, while the
            // same key may appear in different objects.
            var vues = new HashSet<string>();
            Blancs();
            if (Regarder() == 0x7D) { i++; return; }
            while (true)
            {
                byte[] cle = LireCleBrute(vues);
                Blancs(); Attendre(0x3A); Blancs();     // ':'
                if (Egal(cle, "v")) r.V = LireEntier();
                else if (Egal(cle, "e")) r.E = LireEntier();
                else if (Egal(cle, "accounts")) Comptes(r);
                else Sauter(1);
                Blancs();
                byte sep = Lire1();
                if (sep == 0x7D) return;
                if (sep != 0x2C) throw new InvalidDataException("virgule attendue");
                Blancs();
            }
        }

        /// <summary>
        /// accounts must be an object keyed by mbxId; an array fails at the opening brace check.
        /// </summary>
        private void Comptes(RepertoireLu r)
        {
            Attendre(0x7B);
            var vues = new HashSet<string>();
            Blancs();
            if (Regarder() == 0x7D) { i++; return; }
            int n = 0;
            while (true)
            {
                byte[] cle = LireCleBrute(vues);
                n++;
                if (n > EntreesMax) throw new InvalidDataException("trop d'entrees");
                // Ascii throws on bytes above 0x7E; the length and hex check then accepts only 32
                // lower-case hex characters, so an upper-case A is refused.
                string id = Ascii(cle);
                if (id.Length != 32 || !EstHexMinuscule(id)) throw new InvalidDataException("mbxId hors forme");
                Blancs(); Attendre(0x3A); Blancs();
                r.Comptes.Add(UnCompte(id));
                Blancs();
                byte sep = Lire1();
                if (sep == 0x7D) return;
                if (sep != 0x2C) throw new InvalidDataException("virgule attendue");
                Blancs();
            }
        }

        /// <summary>
        /// Fields not present stay null or false: an empty {} gives a live account without an
        /// address, which Lire then refuses.
        /// </summary>
        private CompteMail UnCompte(string mbxId)
        {
            CompteMail c = new CompteMail();
            c.MbxId = mbxId;
            Attendre(0x7B);
            var vues = new HashSet<string>();
            Blancs();
            if (Regarder() == 0x7D) { i++; return c; }
            while (true)
            {
                byte[] cle = LireCleBrute(vues);
                Blancs(); Attendre(0x3A); Blancs();
                // addr may hold up to 254 UTF-16 characters and label up to 64; del must be a
                // literal true or false.
                if (Egal(cle, "addr")) c.Adresse = LireTexteBorne(254);
                else if (Egal(cle, "label")) c.Libelle = LireTexteBorne(64);
                else if (Egal(cle, "del")) c.Supprime = LireBooleen();
                else Sauter(3);
                Blancs();
                byte sep = Lire1();
                if (sep == 0x7D) return c;
                if (sep != 0x2C) throw new InvalidDataException("virgule attendue");
                Blancs();
            }
        }

        // ---------------------------------------------------------------------
        // Sauter : valeurs inconnues (profondeur bornee)
        // ---------------------------------------------------------------------

        private void Sauter(int profondeur)
        {
            // Skips one value of any JSON type without keeping it. Keys of skipped objects still
            // go through LireCleBrute, so duplicate keys are refused even in ignored data.
            if (profondeur > ProfondeurMax) throw new InvalidDataException("profondeur");
            byte o = Regarder();
            if (o == 0x22) { ParcourirChaine(null); return; }
            if (o == 0x7B)  // '{'
            {
                i++;
                var vues = new HashSet<string>();
                Blancs();
                if (Regarder() == 0x7D) { i++; return; }
                while (true)
                {
                    LireCleBrute(vues);
                    Blancs(); Attendre(0x3A); Blancs();
                    Sauter(profondeur + 1);
                    Blancs();
                    byte sep = Lire1();
                    if (sep == 0x7D) return;
                    if (sep != 0x2C) throw new InvalidDataException("virgule attendue");
                    Blancs();
                }
            }
            if (o == 0x5B)  // '['
            {
                i++;
                Blancs();
                if (Regarder() == 0x5D) { i++; return; }
                while (true)
                {
                    Sauter(profondeur + 1);
                    Blancs();
                    byte sep = Lire1();
                    if (sep == 0x5D) return;
                    if (sep != 0x2C) throw new InvalidDataException("virgule attendue");
                    Blancs();
                }
            }
            if (o == 0x74) { Mot("true"); return; }
            if (o == 0x66) { Mot("false"); return; }
            if (o == 0x6E) { Mot("null"); return; }
            // Anything else must be a number; a stray character makes SauterNombre throw valeur
            // invalide.
            SauterNombre();
        }

        // ---------------------------------------------------------------------
        // Chaines
        // ---------------------------------------------------------------------

        /// <summary>Leve si UTF-8 invalide (GetString ne leve PAS, il remplace).</summary>
        private void ValiderUtf8(int debut)
        {
            // -1 means no raw block is open, so there is nothing to check.
            if (debut < 0) return;
            // Counting characters with the throwing encoding validates the raw span from debut to
            // i without building a string.
            try { Utf8.GetCharCount(b, debut, i - debut); }
            catch (DecoderFallbackException) { throw new InvalidDataException("UTF-8 invalide"); }
        }

        /// <summary>
        /// Reads one string from its opening quote. Raw bytes are copied to sortie unchanged and
        /// validated as UTF-8 block by block, and escapes are decoded to UTF-8; with sortie null
        /// the string is only checked and skipped.
        /// </summary>
        private void ParcourirChaine(MemoryStream sortie)
        {
            Attendre(0x22);
            int debutBrut = -1;       // no de depart du bloc d'octets bruts en cours
            while (true)
            {
                if (i >= b.Length) throw new InvalidDataException("chaine non terminee");
                byte o = b[i];
                if (o == 0x22) { ValiderUtf8(debutBrut); i++; return; }
                // Bytes below 0x20 must be escaped, as JSON requires.
                if (o < 0x20) throw new InvalidDataException("caractere de controle dans une chaine");
                if (o == 0x5C)
                {
                    // Un '\' INTERROMPT toujours le bloc brut : accroche-le avant
                    ValiderUtf8(debutBrut);
                    // The next raw byte opens a new block, since the span that ValiderUtf8 checks
                    // must be contiguous in b.
                    debutBrut = -1;
                    i++;
                    byte e = Lire1();
                    int cp;
                    switch (e)
                    {
                        case 0x22: cp = 0x22; break;
                        case 0x5C: cp = 0x5C; break;
                        case 0x2F: cp = 0x2F; break;
                        case 0x62: cp = 8; break;
                        case 0x66: cp = 12; break;
                        case 0x6E: cp = 10; break;
                        case 0x72: cp = 13; break;
                        case 0x74: cp = 9; break;
                        case 0x75:
                        {
                            cp = Hex4();
                            if (cp >= 0xD800 && cp <= 0xDBFF)
                            {
                                if (Lire1() != 0x5C || Lire1() != 0x75) throw new InvalidDataException("surrogate isole");
                                int lo = Hex4();
                                if (lo < 0xDC00 || lo > 0xDFFF) throw new InvalidDataException("surrogate invalide");
                                cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
                            }
                            else if (cp >= 0xDC00 && cp <= 0xDFFF)
                                throw new InvalidDataException("surrogate isole");
                            break;
                        }
                        default: throw new InvalidDataException("echappement invalide");
                    }
                    // The code point is encoded again as UTF-8, so an escaped character and its
                    // raw form give the same bytes.
                    if (sortie != null) EcrireUtf8(sortie, cp);
                    continue;
                }
                if (debutBrut < 0) debutBrut = i;
                if (sortie != null) sortie.WriteByte(o);
                i++;
            }
        }

        private static void EcrireUtf8(MemoryStream s, int cp)
        {
            // ConvertFromUtf32 builds one or two UTF-16 chars; lone surrogates cannot reach here
            // because ParcourirChaine refuses them.
            byte[] d = Utf8.GetBytes(System.Char.ConvertFromUtf32(cp));
            s.Write(d, 0, d.Length);
        }

        private int Hex4()
        {
            int v = 0;
            for (int t = 0; t < 4; t++)
            {
                byte c = Lire1();
                // Either letter case is accepted: 00e9 and 00E9 both give 0xE9 = 233.
                int d = c >= 0x30 && c <= 0x39 ? c - 0x30 : c >= 0x61 && c <= 0x66 ? c - 0x61 + 10 : c >= 0x41 && c <= 0x46 ? c - 0x41 + 10 : -1;
                if (d < 0) throw new InvalidDataException("\\u invalide");
                v = v * 16 + d;
            }
            return v;
        }

        private byte[] LireCleBrute(HashSet<string> vues)
        {
            if (Regarder() != 0x22) throw new InvalidDataException("cle attendue");
            MemoryStream s = new MemoryStream();
            ParcourirChaine(s);
            byte[] brut = s.ToArray();
            string empreinte;
            using (SHA256 sha = SHA256.Create())
                empreinte = Convert.ToBase64String(sha.ComputeHash(brut));
            if (!vues.Add(empreinte)) throw new InvalidDataException("cle en double");
            return brut;
        }

        private string LireTexteBorne(int max)
        {
            if (Regarder() != 0x22) throw new InvalidDataException("texte attendu");
            MemoryStream s = new MemoryStream();
            ParcourirChaine(s);
            // Length is counted in UTF-16 chars after decoding, so a character outside the BMP
            // counts as 2.
            string t = Utf8.GetString(s.ToArray());
            if (t.Length > max) throw new InvalidDataException("texte trop long");
            foreach (char c in t)
                if (c < 0x20 || c == 0x7F || (c >= 0x80 && c < 0xA0) || c == 0x2028 || c == 0x2029)
                    throw new InvalidDataException("caractere de controle");
            return t;
        }

        /// <summary>
        /// SauterNombre first fixes where the token ends. NumberStyles.None then refuses sign,
        /// point and exponent, so -1, 1.0 and 1e3 throw, and a token over 15 characters throws
        /// before parsing.
        /// </summary>
        private long LireEntier()
        {
            int d = i;
            SauterNombre();
            string s = Encoding.ASCII.GetString(b, d, i - d);
            long v;
            if (s.Length > 15 || !Int64.TryParse(s, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out v))
                throw new InvalidDataException("entier attendu");
            return v;
        }

        /// <summary>
        /// Follows the JSON number grammar: an optional minus, then 0 or a digit run not starting
        /// with 0, then an optional fraction and exponent that each need a digit. Regarder returns
        /// 0 at end of input, which ends every loop.
        /// </summary>
        private void SauterNombre()
        {
            int d = i;
            if (Regarder() == 0x2D) i++;
            if (Regarder() == 0x30) i++;
            else if (Regarder() >= 0x31 && Regarder() <= 0x39)
                while (Regarder() >= 0x30 && Regarder() <= 0x39) i++;
            else throw new InvalidDataException("valeur invalide");
            if (Regarder() == 0x2E)
            {
                i++;
                if (Regarder() < 0x30 || Regarder() > 0x39) throw new InvalidDataException("nombre invalide");
                while (Regarder() >= 0x30 && Regarder() <= 0x39) i++;
            }
            if (Regarder() == 0x65 || Regarder() == 0x45)
            {
                i++;
                if (Regarder() == 0x2B || Regarder() == 0x2D) i++;
                if (Regarder() < 0x30 || Regarder() > 0x39) throw new InvalidDataException("nombre invalide");
                while (Regarder() >= 0x30 && Regarder() <= 0x39) i++;
            }
            // The length is checked only after scanning, so a number longer than 32 bytes is read
            // fully and then refused.
            if (i - d > 32) throw new InvalidDataException("nombre trop long");
        }

        private bool LireBooleen()
        {
            if (Regarder() == 0x74) { Mot("true"); return true; }
            if (Regarder() == 0x66) { Mot("false"); return false; }
            throw new InvalidDataException("booleen attendu");
        }

        private void Mot(string m)
        {
            foreach (char c in m)
                if (Lire1() != c) throw new InvalidDataException("mot invalide");
        }

        // ---------------------------------------------------------------------
        // Bas niveau
        // ---------------------------------------------------------------------

        private byte Regarder() { return i < b.Length ? b[i] : (byte)0; }

        /// <summary>
        /// Unlike Regarder, throws at end of input, so every required byte is bounds-checked.
        /// </summary>
        private byte Lire1()
        {
            if (i >= b.Length) throw new InvalidDataException("fin inattendue");
            return b[i++];
        }

        private void Attendre(byte c) { if (Lire1() != c) throw new InvalidDataException("caractere attendu : " + (char)c); }

        /// <summary>
        /// Skips the four JSON whitespace bytes and never throws.
        /// </summary>
        private void Blancs()
        {
            while (i < b.Length && (b[i] == 0x20 || b[i] == 0x09 || b[i] == 0x0A || b[i] == 0x0D)) i++;
        }

        /// <summary>
        /// Compares each byte to a char, which only holds for ASCII names; a multi-byte key can
        /// never match.
        /// </summary>
        private static bool Egal(byte[] cle, string nom)
        {
            if (cle.Length != nom.Length) return false;
            for (int k = 0; k < cle.Length; k++) if (cle[k] != nom[k]) return false;
            return true;
        }

        private static string Ascii(byte[] cle)
        {
            foreach (byte o in cle) if (o > 0x7E) throw new InvalidDataException("cle non ASCII");
            return Encoding.ASCII.GetString(cle);
        }

        private static bool EstHexMinuscule(string s)
        {
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }

    /// <summary>
    /// Code is the short category raised in this file: reseau, reponse, epoque, retour-arriere,
    /// dechiffrement or aucun-repertoire.
    /// </summary>
    public sealed class ErreurMail : Exception
    {
        public readonly string Code;
        public ErreurMail(string code, string message) : base(message) { Code = code; }
    }

    public sealed class ResultatMail
    {
        /// <summary>
        /// Epoque and Rev form the pair that Actualiser compares against dernierE and dernierRev.
        /// </summary>
        public long Epoque;
        public long Rev;
        public List<CompteMail> Comptes;
    }

    /// <summary>Client du repertoire chiffre des comptes mail : epoque puis repertoire,
    /// dechiffrement local, refus de tout retour en arriere.</summary>
    public static class MailClient
    {
        /// <summary>
        /// dir/epoch and dir are appended as plain text, so the base must end with a slash.
        /// </summary>
        public const string BaseProduction = "https://mail.vendor.example/api/mail/v1/";

        /// <summary>Mise a jour monotone epoque+revision du repertoire chiffre.</summary>
        public static ResultatMail Actualiser(string baseUrl, byte[] ikm, long dernierE, long dernierRev,
            int delaiSecondes, bool permettreHttpLocal = false)
        {
            if (!FirefoxInstallation.AdresseAdmise(baseUrl, permettreHttpLocal))
                throw new ErreurMail("reseau", "adresse non https");
            // Depends on ikm alone, so both requests send the same X-Dir-Id.
            byte[] dirId = MailRepertoire.DirId(ikm);
            string dirIdHex = MailRepertoire.Hex(dirId);
            byte[] dirToken = null, kekRec = null, amk = null, dirKey = null, brut = null;
            try
            {
                // 1) epoque
                Dictionary<string, object> e = Lire(Requete(baseUrl + "dir/epoch", dirIdHex, null, MailRepertoire.MaxReponseEpoque, delaiSecondes));
                // The epoch response may hold only the epoch key; any other key is refused.
                long epoque = Entier(e, "epoch", new string[] { "epoch" });
                if (epoque < dernierE) throw new ErreurMail("retour-arriere", "epoque plus ancienne que la derniere vue");
                // Example: with dernierE 5, epoch 4 is a rollback, 1005 passes and 1006 is refused
                // as too far; with dernierE 0 there is no upper bound.
                if (dernierE > 0 && epoque > dernierE + 1000) throw new ErreurMail("epoque", "epoque trop eloignee de la derniere vue");
                // The bearer token is bound to this epoch, which is why the epoch is fetched
                // first.
                dirToken = MailRepertoire.DirTokenKey(ikm, epoque);
                // 2) repertoire
                Dictionary<string, object> d = Lire(Requete(baseUrl + "dir", dirIdHex,
                    MailRepertoire.Base64Url(dirToken), MailRepertoire.MaxReponseRepertoire, delaiSecondes));
                // Only these four keys are allowed in the directory response; Entier checks it
                // again on each call.
                string[] cles = { "rev", "epoch", "wrapRec", "blob" };
                long rev = Entier(d, "rev", cles);
                long epoque2 = Entier(d, "epoch", cles);
                // Refuses a directory served under another epoch than the one fetched just before.
                if (epoque2 != epoque) throw new ErreurMail("epoque", "l'epoque a change entre les deux requetes");
                // Same epoch with a lower revision is a rollback, while an equal one passes.
                // Example: last seen (7, 12): (7, 11) is refused, (7, 12) and (8, 1) pass.
                if (epoque < dernierE || (epoque == dernierE && rev < dernierRev))
                    throw new ErreurMail("retour-arriere", "repertoire plus ancien que le dernier vu");
                byte[] wrap, blob;
                try
                {
                    wrap = MailRepertoire.DepuisBase64Url(Texte(d, "wrapRec"));
                    blob = MailRepertoire.DepuisBase64Url(Texte(d, "blob"));
                }
                catch (FormatException) { throw new ErreurMail("reponse", "base64url invalide"); }
                // 3) dechiffrements
                try
                {
                    // Key chain: kekRec from ikm unwraps amk bound to dirId and epoch, amk and the
                    // epoch give dirKey, and dirKey opens the blob bound to dirId, rev and epoch.
                    kekRec = MailRepertoire.KekRec(ikm);
                    amk = MailRepertoire.OuvrirWrapRec(kekRec, wrap, dirIdHex, epoque);
                    dirKey = MailRepertoire.DirKey(amk, epoque);
                    brut = MailRepertoire.OuvrirRepertoire(dirKey, blob, dirIdHex, rev, epoque);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    throw new ErreurMail("dechiffrement", "repertoire illisible");
                }
                RepertoireLu rep;
                try { rep = LecteurRepertoire.Lire(brut); }
                catch (InvalidDataException ex) { throw new ErreurMail("reponse", "repertoire refuse : " + ex.Message); }
                // The epoch inside the decrypted plaintext must match the one served in clear.
                if (rep.E != epoque) throw new ErreurMail("epoque", "epoque du repertoire differente");
                return new ResultatMail { Epoque = epoque, Rev = rev, Comptes = rep.Comptes };
            }
            finally
            {
                // jetons, cles et texte clair nuls apres CHAQUE recuperation (succes, echec,
                // refus de forme, erreur reseau)
                byte[][] sac = { dirId, dirToken, kekRec, amk, dirKey, brut };
                // Arrays still null because an earlier step threw are skipped.
                foreach (byte[] s in sac) if (s != null) Array.Clear(s, 0, s.Length);
            }
        }

        /// <summary>
        /// One GET that returns the body, capped at max bytes; every failure becomes ErreurMail.
        /// </summary>
        private static byte[] Requete(string url, string dirIdHex, string bearer, int max, int delaiSecondes)
        {
            // Sets the process-wide setting on every call, allowing only TLS 1.2 or 1.3.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "GET";
            r.AllowAutoRedirect = false;      // jamais de suivi de redirection vers une autre origine
            r.Proxy = null;                   // pas de proxy systeme
            // delaiSecondes bounds both the wait for the response and each read, converted to
            // milliseconds.
            r.Timeout = delaiSecondes * 1000;
            r.ReadWriteTimeout = delaiSecondes * 1000;
            r.UserAgent = "TelmeNex";
            r.Accept = "application/json";
            r.Headers["X-Dir-Id"] = dirIdHex;
            if (bearer != null) r.Headers["Authorization"] = "Bearer " + bearer;
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)r.GetResponse();
            }
            catch (WebException ex)
            {
                // erreur HTTP du serveur ; sinon serveur injoignable
                HttpWebResponse httpErr = ex.Response as HttpWebResponse;
                if (httpErr != null)
                {
                    // 401, 403 and 404 get their own code because the server has no directory for
                    // this id or token; other statuses count as network errors.
                    int code = (int)httpErr.StatusCode;
                    // Closed here because nothing else disposes the error response.
                    httpErr.Close();
                    if (code == 401 || code == 403 || code == 404)
                        throw new ErreurMail("aucun-repertoire", "aucun compte mail pour cette cle (bad_auth)");
                    throw new ErreurMail("reseau", "reponse HTTP " + code);
                }
                throw new ErreurMail("reseau", "serveur Mail injoignable : " + ex.Status);
            }
            using (resp)
            {
                // Any status other than 200 that did not throw is refused here.
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new ErreurMail("reseau", "reponse HTTP " + (int)resp.StatusCode);
                // A declared length above max is refused before reading; an unknown length (-1)
                // passes, and the loop below enforces the cap.
                if (resp.ContentLength > max) throw new ErreurMail("reponse", "reponse trop grande");
                using (Stream flux = resp.GetResponseStream())
                using (MemoryStream m = new MemoryStream())
                {
                    byte[] buf = new byte[16384];
                    int n;
                    while ((n = flux.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Checked before each chunk is written, so the buffer never holds more
                        // than max bytes of body.
                        if (m.Length + n > max) throw new ErreurMail("reponse", "reponse trop grande");
                        m.Write(buf, 0, n);
                    }
                    return m.ToArray();
                }
            }
        }

        /// <summary>
        /// Strict UTF-8, then JavaScriptSerializer with a limit of 1048576 characters and nesting
        /// limit 4; only a JSON object is accepted.
        /// </summary>
        private static Dictionary<string, object> Lire(byte[] corps)
        {
            string t;
            try { t = new UTF8Encoding(false, true).GetString(corps); }
            catch (DecoderFallbackException) { throw new ErreurMail("reponse", "UTF-8 invalide"); }
            object o;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 4 };
                o = js.DeserializeObject(t);
            }
            catch (ArgumentException) { throw new ErreurMail("reponse", "JSON invalide"); }
            catch (InvalidOperationException) { throw new ErreurMail("reponse", "JSON invalide"); }
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) throw new ErreurMail("reponse", "objet attendu");
            return d;
        }

        /// <summary>
        /// Refuses the whole object if any key is outside permis, then requires cle to be an int or
        /// long within 1..10^12; a decimal such as 3.5 or a string is refused.
        /// </summary>
        private static long Entier(Dictionary<string, object> d, string cle, string[] permis)
        {
            foreach (string k in d.Keys)
                if (Array.IndexOf(permis, k) < 0) throw new ErreurMail("reponse", "champ inattendu : " + k);
            object v;
            if (!d.TryGetValue(cle, out v)) throw new ErreurMail("reponse", "champ absent : " + cle);
            long n;
            if (v is int) n = (int)v;
            else if (v is long) n = (long)v;
            else throw new ErreurMail("reponse", "entier attendu : " + cle);
            if (n < 1 || n > 1000000000000L) throw new ErreurMail("reponse", "valeur hors bornes : " + cle);
            return n;
        }

        /// <summary>
        /// Only a JSON string is accepted; a number or null makes the cast give null, and that
        /// throws.
        /// </summary>
        private static string Texte(Dictionary<string, object> d, string cle)
        {
            object v;
            if (!d.TryGetValue(cle, out v)) throw new ErreurMail("reponse", "champ absent : " + cle);
            string s = v as string;
            if (s == null) throw new ErreurMail("reponse", "texte attendu : " + cle);
            return s;
        }
    }
}
