/*
 * Encrypts and decrypts with AES in GCM mode through BouncyCastle, with the 16-byte tag appended
 * to the ciphertext. Both public methods go through one private routine that differs only by
 * direction. Decryption first checks the minimum length, then turns a tag mismatch into
 * CryptographicException.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace TelmeNex {

// AES-GCM, etiquette de 16 octets a la suite du chiffre. .NET Framework n'a
// pas de GCM : BouncyCastle fait le calcul.
public static class AesGcm {
    public const int TailleEtiquette = 16;

    public static byte[] Chiffrer(byte[] cle, byte[] nonce, byte[] clair, byte[] ad) {
        return Calculer(true, cle, nonce, clair, ad);
    }

    // Etiquette fausse : CryptographicException, rien n'est rendu.
    public static byte[] Dechiffrer(byte[] cle, byte[] nonce, byte[] chiffre, byte[] ad) {
        if (chiffre == null || chiffre.Length < TailleEtiquette) throw new CryptographicException("chiffre trop court");
        try { return Calculer(false, cle, nonce, chiffre, ad); }
        catch (InvalidCipherTextException) { throw new CryptographicException("etiquette GCM invalide"); }
    }

    private static byte[] Calculer(bool chiffrer, byte[] cle, byte[] nonce, byte[] entree, byte[] ad) {
        var gcm = new GcmBlockCipher(new AesEngine());
        // AeadParameters takes the tag size in bits (16 × 8 = 128); ad is authenticated but not
        // encrypted, and the same ad must be given to decrypt.
        gcm.Init(chiffrer, new AeadParameters(new KeyParameter(cle), TailleEtiquette * 8, nonce, ad));
        // GetOutputSize gives the input length plus the tag when encrypting, minus it when
        // decrypting: 20 plaintext bytes reserve 36, and 36 ciphertext bytes reserve 20.
        byte[] sortie = new byte[gcm.GetOutputSize(entree.Length)];
        int n = gcm.ProcessBytes(entree, 0, entree.Length, sortie, 0);
        n += gcm.DoFinal(sortie, n);
        // If fewer bytes came out than were reserved, the result is copied to an array of exact
        // size and the larger buffer is wiped.
        if (n == sortie.Length) return sortie;
        byte[] r = new byte[n];
        Array.Copy(sortie, r, n);
        Array.Clear(sortie, 0, sortie.Length);
        return r;
    }
}
}
