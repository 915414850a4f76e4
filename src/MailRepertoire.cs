/*
 * Derives the mail directory's identifier and keys with HKDF, using the fixed salt SelStd and a
 * distinct ASCII info label for each use, and opens AES-GCM envelopes laid out as nonce,
 * ciphertext and tag. The key chain runs from ikm through KekRec into OuvrirWrapRec, which yields
 * the 32-byte AMK; DirKey(amk, e) then feeds OuvrirRepertoire. Each envelope's associated data
 * binds the hex directory id and the epoch, plus the revision for the directory blob, so a blob
 * opened under another epoch or revision fails authentication. Hex and base64url helpers convert
 * identifiers and blobs to and from text.
 */
using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;

namespace TelmeNex {

// Adressage du repertoire mail. dir_id = HKDF(ikm, sel,
// "talranor-mail-dir-id-v1", 16). Ce module n'a AUCUN acces reseau : il derive
// les cles et dechiffre les reponses.

public static class MailRepertoire {
    public static readonly byte[] SelStd = Encoding.ASCII.GetBytes("talranor-mail-v1");

    public const int MaxReponseRepertoire = 524288;
    public const int MaxReponseEpoque = 1024;

    private static byte[] Info(string s) { return Encoding.ASCII.GetBytes(s); }
    /// <summary>
    /// Formats the epoch for info and AAD labels. Epochs below 1 are rejected, and the invariant
    /// culture keeps the digits plain ASCII, so 7 gives "7".
    /// </summary>
    private static string E(long e) {
        if (e < 1) throw new System.ArgumentException("epoque");
        return e.ToString(CultureInfo.InvariantCulture);
    }

    public static byte[] DirId(byte[] ikm) {
        return Hkdf.DeriveKey(ikm, SelStd, Info("talranor-mail-dir-id-v1"), 16);
    }
    public static byte[] DirTokenKey(byte[] ikm, long e) {
        return Hkdf.DeriveKey(ikm, SelStd, Info("talranor-mail-dir-token-v1|" + E(e)), 32);
    }
    public static byte[] KekRec(byte[] ikm) {
        return Hkdf.DeriveKey(ikm, SelStd, Info("talranor-mail-rec-kek-v1"), 32);
    }
    /// <summary>
    /// Unlike the other derivations, this key comes from the AMK rather than ikm, so it can only be
    /// computed after OuvrirWrapRec succeeds.
    /// </summary>
    public static byte[] DirKey(byte[] amk, long e) {
        return Hkdf.DeriveKey(amk, SelStd, Info("talranor-mail-dir-key-v1|" + E(e)), 32);
    }

    // nonce (12) || ct || tag.
    private static byte[] OuvrirEnveloppe(byte[] cle, byte[] env, string aad) {
        // 28 bytes is the minimum: a 12-byte nonce plus a 16-byte tag with an empty ciphertext.
        // The tag stays at the end of ct.
        if (env == null || env.Length < 12 + 16)
            throw new CryptographicException("enveloppe trop courte");
        byte[] nonce = new byte[12], ct = new byte[env.Length - 12];
        System.Buffer.BlockCopy(env, 0, nonce, 0, nonce.Length);
        System.Buffer.BlockCopy(env, nonce.Length, ct, 0, ct.Length);
        return AesGcm.Dechiffrer(cle, nonce, ct, Encoding.ASCII.GetBytes(aad));
    }

    public static byte[] OuvrirWrapRec(byte[] kekRec, byte[] wrapRec, string dirIdHex, long e) {
        byte[] amk = OuvrirEnveloppe(kekRec, wrapRec,
            "talranor-mail-wrap-rec-v1|" + dirIdHex + "|" + E(e));
        // AMK mesure 32 octets. Une valeur mal formee est effacee et refusee.
        if (amk.Length != 32) {
            Array.Clear(amk, 0, amk.Length);
            throw new CryptographicException("AMK de taille inattendue");
        }
        return amk;
    }

    public static byte[] OuvrirRepertoire(byte[] dirKey, byte[] blob,
                                          string dirIdHex, long rev, long e) {
        // Revisions start at 1. The revision and the epoch both enter the AAD, so a blob must be
        // opened with exactly the pair it was sealed under.
        if (rev < 1) throw new System.ArgumentException("rev");
        return OuvrirEnveloppe(dirKey, blob, "talranor-mail-dir-v1|" + dirIdHex +
            "|" + rev.ToString(CultureInfo.InvariantCulture) + "|" + E(e));
    }

    public static string Hex(byte[] b) {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // base64url sans remplissage : A-Z a-z 0-9 - _.
    public static string Base64Url(byte[] b) {
        // Example: the bytes FB FF encode to "+/8=", which becomes "-_8" once the padding is
        // trimmed and the two symbols are swapped.
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // Validation stricte de l'alphabet et de la longueur.
    public static byte[] DepuisBase64Url(string s) {
        if (s == null || s.Length > 1048576) throw new System.FormatException("base64url");
        foreach (char c in s) {
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                  || c == '-' || c == '_'))
                throw new System.FormatException("base64url");
        }
        // A length of 1 mod 4 cannot come from any byte string. Lengths of 2 or 3 mod 4 are
        // re-padded, so "-_8" becomes "+/8=" and decodes back to FB FF. An empty string yields an
        // empty array.
        if (s.Length % 4 == 1) throw new System.FormatException("base64url");
        string t = s.Replace('-', '+').Replace('_', '/');
        switch (t.Length % 4) {
            case 2: t += "=="; break;
            case 3: t += "=";  break;
        }
        return Convert.FromBase64String(t);
    }
}
}
