/*
 * Carries JSON messages over length-prefixed streams and runs two Noise handshake patterns built
 * on P-256, AES-GCM and SHA-256. MessagerieNative frames each message with a little-endian 32-bit
 * length and strict UTF-8. PaireP256 wraps CNG ECDH keys as 65-byte uncompressed points,
 * MotifNoise lists each pattern's token sequence, and PoigneeNoise walks those tokens while
 * keeping the hash h, the chaining key ck and the current EtatChiffrement. Ecrire and Lire must
 * alternate in the pattern's turn order until Termine; Separer then yields one EtatChiffrement per
 * direction and wipes the handshake state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelmeNex {

// Framing Native Messaging : uint32 little-endian, borne 64 Kio en entree et
// 1 Mio en sortie, UTF-8 strict. Module pur : zero E/S hormis les streams fournis.
public static class MessagerieNative {
    public const int MaxEntree = 64 * 1024;
    public const int MaxSortie = 1024 * 1024;

    // Rejet net avant allocation (longueur > 64 Kio refusee, jamais allouee).
    public static string Lire(Stream entree) {
        byte[] tete = new byte[4];
        int l = LireExactement(entree, tete, 4);
        if (l == 0) return null;      // EOF propre a une frontiere
        if (l != 4) throw new InvalidDataException("en-tete tronque");
        // The length is little-endian: header bytes 10 00 00 00 give 16. A zero length is refused,
        // as is anything over 64 KiB, before the buffer is allocated.
        uint n = (uint)(tete[0] | (tete[1] << 8) | (tete[2] << 16) | (tete[3] << 24));
        if (n == 0 || n > MaxEntree) throw new InvalidDataException("longueur refusee : " + n);
        byte[] charge = new byte[n];
        if (LireExactement(entree, charge, (int)n) != n) throw new InvalidDataException("message tronque");
        try { return Utf8Strict.GetString(charge); }
        catch (DecoderFallbackException) { throw new InvalidDataException("UTF-8 invalide"); }
    }

    public static void Ecrire(Stream sortie, string json) {
        if (json == null) throw new ArgumentNullException("json");
        byte[] charge = Utf8Strict.GetBytes(json);
        // An empty string would make a zero-length frame, which this class's own Lire refuses, so
        // it is rejected here as well.
        if (charge.Length == 0 || charge.Length > MaxSortie)
            throw new InvalidDataException("message sortant trop grand");
        int n = charge.Length;
        // Uses the same little-endian order as Lire: a 300-byte payload gives the header 2C 01 00
        // 00.
        byte[] tete = new byte[] { (byte)(n), (byte)(n >> 8), (byte)(n >> 16), (byte)(n >> 24) };
        sortie.Write(tete, 0, 4);
        sortie.Write(charge, 0, n);
        sortie.Flush();
    }

    // Boucle unique LireExactement : un seul Read peut livrer moins que demande.
    private static int LireExactement(Stream s, byte[] tampon, int n) {
        int lu = 0;
        while (lu < n) {
            int k = s.Read(tampon, lu, n - lu);
            // A Read of zero means end of stream. The partial count is returned so that callers
            // can tell a clean EOF (0) from a truncation.
            if (k <= 0) break;
            lu += k;
        }
        return lu;
    }

    private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
}

// Noise_XXpsk3_P256_AESGCM_SHA256 et Noise_KK_P256_AESGCM_SHA256. Poignee de
// main authentifiee, puis transport AES-GCM avec une cle par direction.
public sealed class ErreurNoise : Exception {
    public ErreurNoise(string message) : base(message) { }
}

// Paire ECDH P-256 ephemere ou statique. Cle publique sous forme non
// compressee 04||X||Y (65 octets), import refuse tout point hors courbe.
public sealed class PaireP256 : IDisposable {
    private const int MagicPriv = 843793221;    // 'ECK2'
    private const int MagicPub = 827016005;     // 'ECK1'
    private readonly CngKey cle;
    public readonly byte[] Pub;

    // TRUNCATE rend le secret DH en ordre inverse ; DH() le retourne.
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptDeriveKey", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NCryptDeriveKey(
        Microsoft.Win32.SafeHandles.SafeNCryptSecretHandle secret, string kdf,
        IntPtr parametres, byte[] sortie, int taille, out int resultat, int drapeaux);

    private PaireP256(CngKey k) {
        cle = k;
        byte[] blob = k.Export(CngKeyBlobFormat.EccPublicBlob);
        // A P-256 public blob is an 8-byte header followed by a 32-byte X and a 32-byte Y, 72
        // bytes in all. Pub rebuilds the uncompressed point by prefixing 0x04 to X||Y.
        if (blob.Length != 72) throw new ErreurNoise("cle publique inattendue");
        Pub = new byte[65];
        Pub[0] = 0x04;
        Array.Copy(blob, 8, Pub, 1, 64);
    }

    public CngKey Cle { get { return cle; } }

    // Cle non exportable.
    public static PaireP256 Creer() {
        CngKeyCreationParameters p = new CngKeyCreationParameters();
        // The fresh key can only be used for key agreement and can never be exported, so it cannot
        // be saved. The handshake uses it for ephemeral keys.
        p.ExportPolicy = CngExportPolicies.None;
        p.KeyUsage = CngKeyUsages.KeyAgreement;
        return new PaireP256(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, p));
    }

    // Exportable en clair : le bloc prive peut etre sauvegarde via ExporterBloc.
    public static PaireP256 CreerExportable() {
        CngKeyCreationParameters p = new CngKeyCreationParameters();
        p.ExportPolicy = CngExportPolicies.AllowPlaintextExport;
        p.KeyUsage = CngKeyUsages.KeyAgreement;
        return new PaireP256(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, p));
    }

    public static PaireP256 DepuisScalaire(byte[] d, byte[] pub65) {
        if (d == null || d.Length != 32 || pub65 == null || pub65.Length != 65 || pub65[0] != 4)
            throw new ErreurNoise("cle fixe invalide");
        // Private blob layout, 104 bytes: a 4-byte magic, a 4-byte key length of 32, then X, Y and
        // the scalar d. The copy holding d is wiped in the finally block whether or not the import
        // succeeds.
        byte[] blob = new byte[104];
        BitConverter.GetBytes(MagicPriv).CopyTo(blob, 0);
        BitConverter.GetBytes(32).CopyTo(blob, 4);
        Array.Copy(pub65, 1, blob, 8, 64);
        Array.Copy(d, 0, blob, 72, 32);
        try { return new PaireP256(CngKey.Import(blob, CngKeyBlobFormat.EccPrivateBlob)); }
        finally { Array.Clear(blob, 0, blob.Length); }
    }

    public static PaireP256 DepuisBloc(byte[] bloc) {
        if (bloc == null || bloc.Length != 104) throw new ErreurNoise("bloc de cle invalide");
        return new PaireP256(CngKey.Import(bloc, CngKeyBlobFormat.EccPrivateBlob));
    }

    public byte[] ExporterBloc() { return cle.Export(CngKeyBlobFormat.EccPrivateBlob); }

    public void Dispose() { cle.Dispose(); }

    public static CngKey ImporterPublique(byte[] pub65) {
        if (pub65 == null || pub65.Length != 65 || pub65[0] != 4)
            throw new ErreurNoise("cle publique invalide");
        byte[] blob = new byte[72];
        BitConverter.GetBytes(MagicPub).CopyTo(blob, 0);
        BitConverter.GetBytes(32).CopyTo(blob, 4);
        Array.Copy(pub65, 1, blob, 8, 64);
        // Importing through CNG is what tests the point. Any import failure is reported as
        // ErreurNoise, and the handshake calls this purely to check the validity of received keys.
        try { return CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob); }
        catch (CryptographicException) { throw new ErreurNoise("point hors courbe"); }
    }

    // ECDH P-256 (moi, pubDistante), 32 octets via TRUNCATE. L'appelant
    // efface le retour apres usage.
    public byte[] DH(byte[] pubDistante65) {
        using (CngKey distante = ImporterPublique(pubDistante65))
        using (ECDiffieHellmanCng ecdh = new ECDiffieHellmanCng(cle))
        using (Microsoft.Win32.SafeHandles.SafeNCryptSecretHandle s = ecdh.DeriveSecretAgreementHandle(distante)) {
            byte[] brut = new byte[32];
            int resultat;
            int n = NCryptDeriveKey(s, "TRUNCATE", IntPtr.Zero, brut, brut.Length, out resultat, 0);
            // NCryptDeriveKey returns 0 on success. Any other result, or fewer than 32 bytes
            // written, aborts the exchange.
            if (n != 0 || resultat != brut.Length) throw new ErreurNoise("derivation DH impossible");
            Array.Reverse(brut);
            return brut;
        }
    }
}

// Motifs Noise, ordre des jetons fige.
public sealed class MotifNoise {
    public string Nom;
    /// <summary>
    /// Messages alternate sides: even indexes are written by the initiator and odd ones by the
    /// responder. Each inner array is the token order within one message.
    /// </summary>
    public string[][] Messages;
    public bool PskDansMotif;
    /// <summary>
    /// When either flag is set, the constructor requires the remote static key and mixes both
    /// static keys into h before any message, as KK needs.
    /// </summary>
    public bool InitiateurConnaitRepondeur;
    public bool RepondeurConnaitInitiateur;

    public static readonly MotifNoise XXpsk3 = new MotifNoise {
        Nom = "Noise_XXpsk3_P256_AESGCM_SHA256",
        Messages = new string[][] {
            new[] { "e" },
            new[] { "e", "ee", "s", "es" },
            new[] { "s", "se", "psk" } },
        PskDansMotif = true };

    public static readonly MotifNoise KK = new MotifNoise {
        Nom = "Noise_KK_P256_AESGCM_SHA256",
        Messages = new string[][] {
            new[] { "e", "es", "ss" },
            new[] { "e", "ee", "se" } },
        InitiateurConnaitRepondeur = true,
        RepondeurConnaitInitiateur = true,
    };
}

/// <summary>
/// Noise cipher state: a key and a 64-bit counter used as the nonce. With no key, Chiffrer and
/// Dechiffrer pass data through unchanged, which is how tokens travel in clear before the first
/// MixKey.
/// </summary>
public sealed class EtatChiffrement {
    private byte[] k;
    private ulong n;

    public EtatChiffrement(byte[] cle) { k = cle; }
    public bool ACle { get { return k != null; } }

    private static byte[] Nonce(ulong n) {
        byte[] nonce = new byte[12];
        // The counter fills the last 8 bytes big-endian after 4 zero bytes. n = 1 gives eleven
        // zero bytes then 01, and n = 258 ends in 01 02.
        for (int i = 0; i < 8; i++) nonce[11 - i] = (byte)(n >> (8 * i));
        return nonce;
    }

    public byte[] Chiffrer(byte[] ad, byte[] clair) {
        if (k == null) return clair;
        // The maximum counter value is never used as a nonce. Reaching it ends the state instead
        // of wrapping to 0 and repeating a nonce.
        if (n == ulong.MaxValue) throw new ErreurNoise("compteur epuise");
        byte[] b = AesGcm.Chiffrer(k, Nonce(n), clair, ad);
        n++;
        return b;
    }
    public byte[] Dechiffrer(byte[] ad, byte[] chiffre) {
        if (k == null) return chiffre;
        if (n == ulong.MaxValue) throw new ErreurNoise("compteur epuise");
        byte[] b;
        try { b = AesGcm.Dechiffrer(k, Nonce(n), chiffre, ad); }
        catch (CryptographicException) { throw new ErreurNoise("etiquette GCM invalide"); }
        // The counter advances only after a successful decryption, which keeps both sides'
        // counters aligned message for message.
        n++;
        return b;
    }
    /// <summary>
    /// Wipes the key in place, so every holder of the same array sees zeros. Afterwards ACle is
    /// false and the state passes data through.
    /// </summary>
    public void Effacer() { if (k != null) Array.Clear(k, 0, k.Length); k = null; }
}

/// <summary>
/// Runs one Noise handshake for one role, handling one message per Ecrire or Lire call. It owns the
/// ephemeral pair and the symmetric state; the static pair stays the caller's.
/// </summary>
public sealed class PoigneeNoise : IDisposable {
    private readonly MotifNoise motif;
    private readonly RoleNoise role;
    private byte[] h, ck;
    private readonly PaireP256 s;
    private PaireP256 e;
    private byte[] rs, re;
    private readonly byte[] psk;
    private readonly byte[] ephemereFixe;  // 97 octets : d (32) || pub (65)

    private int indexMessage;
    private bool morte;
    /// <summary>
    /// The state starts with no key, so tokens and payloads before the first MixKey are sent in
    /// clear but are still hashed into h.
    /// </summary>
    private EtatChiffrement chiffre = new EtatChiffrement(null);

    private static byte[] Sha256(params byte[][] parts) {
        using (SHA256 s = SHA256.Create()) {
            int n = 0;
            foreach (byte[] p in parts) n += p.Length;
            byte[] tout = new byte[n];
            int o = 0;
            foreach (byte[] p in parts) { Array.Copy(p, 0, tout, o, p.Length); o += p.Length; }
            return s.ComputeHash(tout);
        }
    }

    private static byte[] Hmac(byte[] cle, params byte[][] parts) {
        using (HMACSHA256 h = new HMACSHA256(cle)) {
            int n = 0;
            foreach (byte[] p in parts) n += p.Length;

            byte[] tout = new byte[n];
            try {
                int o = 0;
                foreach (byte[] p in parts) { Array.Copy(p, 0, tout, o, p.Length); o += p.Length; }
                return h.ComputeHash(tout);
            }
            finally {
                // Le tampon concatene est efface apres le calcul.
                Array.Clear(tout, 0, tout.Length);
            }
        }
    }

    // HKDF 2 sorties (MixKey) ou 3 sorties (MixKeyAndHash) :
    // temp=HMAC(ck, ikm), out1=HMAC(temp,0x01), out2=HMAC(temp, out1||0x02),
    // out3=HMAC(temp, out2||0x03). Le temporaire est efface apres derivation.
    private static byte[][] Hkdf2ou3(byte[] ck, byte[] ikm, int n) {
        byte[] temp = Hmac(ck, ikm);
        try {
            byte[] o1 = Hmac(temp, new byte[] { 0x01 });
            byte[] o2 = Hmac(temp, o1, new byte[] { 0x02 });
            if (n == 2) return new[] { o1, o2 };
            byte[] o3 = Hmac(temp, o2, new byte[] { 0x03 });
            return new[] { o1, o2, o3 };
        }
        finally {
            Array.Clear(temp, 0, temp.Length);
        }
    }

    public PoigneeNoise(MotifNoise motif, RoleNoise role, byte[] prologue,
                        PaireP256 statique, byte[] statiqueDistante, byte[] psk)
        : this(motif, role, prologue, statique, statiqueDistante, psk, null) { }

    internal PoigneeNoise(MotifNoise motif, RoleNoise role, byte[] prologue,
                          PaireP256 statique, byte[] statiqueDistante, byte[] psk,
                          byte[] ephemereFixe) {
        this.motif = motif;
        this.role = role;
        s = statique;
        this.psk = psk;
        this.ephemereFixe = ephemereFixe;

        // XXpsk3 needs a 32-byte psk. A pattern without a psk refuses one, so a supplied key
        // cannot be silently ignored.
        if (motif.PskDansMotif && (psk == null || psk.Length != 32))
            throw new ErreurNoise("psk de 32 octets exige");
        if (!motif.PskDansMotif && psk != null) throw new ErreurNoise("psk inattendu");

        byte[] nom = Encoding.ASCII.GetBytes(motif.Nom);
        // The protocol name initialises h. Both pattern names here are shorter than 32 bytes (31
        // and 27), so they are zero-padded rather than hashed.
        if (nom.Length <= 32) { h = new byte[32]; Array.Copy(nom, h, nom.Length); }
        else h = Sha256(nom);
        ck = (byte[])h.Clone();

        // The prologue is mixed in before any key, so both sides must supply identical prologue
        // bytes or the first encrypted payload fails to authenticate.
        MixHash(prologue);
        if (motif.RepondeurConnaitInitiateur || motif.InitiateurConnaitRepondeur) {
            if (statiqueDistante == null || statiqueDistante.Length != 65)
                throw new ErreurNoise("statique distante exigee");
            // The remote static key is imported only to reject an off-curve point. The CNG key is
            // then dropped and the raw 65 bytes are kept.
            PaireP256.ImporterPublique(statiqueDistante).Dispose();
            rs = statiqueDistante;
            // Both sides hash the initiator's static key first. The initiator therefore uses its
            // own key and then the remote one, and the responder the reverse.
            byte[] premiere = (role == RoleNoise.Initiateur) ? s.Pub : rs;
            byte[] seconde = (role == RoleNoise.Initiateur) ? rs : s.Pub;
            MixHash(premiere);
            MixHash(seconde);
        }
    }

    private void MixHash(byte[] d) { h = Sha256(h, d); }

    private void MixKey(byte[] ikm) {
        byte[][] o = Hkdf2ou3(ck, ikm, 2);
        Array.Clear(ck, 0, ck.Length);
        chiffre.Effacer();  // effacement de l'ancienne cle symetrique
        // The first output becomes the new chaining key and the second becomes the cipher key, so
        // every DH result changes both.
        ck = o[0];
        chiffre = new EtatChiffrement(o[1]);
    }

    private void MixKeyAndHash(byte[] ikm) {
        byte[][] o = Hkdf2ou3(ck, ikm, 3);
        Array.Clear(ck, 0, ck.Length);
        chiffre.Effacer();  // effacement de l'ancienne cle symetrique
        ck = o[0];
        // The second output only enters the transcript hash; the third output becomes the cipher
        // key.
        MixHash(o[1]);
            Array.Clear(o[1], 0, o[1].Length);    // destruction de out2
        chiffre = new EtatChiffrement(o[2]);
    }

    private byte[] EncryptAndHash(byte[] clair) {
        // The current h is the associated data, so a ciphertext authenticates only under the exact
        // transcript. The ciphertext, not the plaintext, is then hashed.
        byte[] c = chiffre.Chiffrer(h, clair);
        MixHash(c);
        return c;
    }

    private byte[] DecryptAndHash(byte[] ct) {
        byte[] c = chiffre.Dechiffrer(h, ct);
        // Hashing ct instead of the plaintext keeps h identical to the writer's, which hashed the
        // same ciphertext.
        MixHash(ct);
        return c;
    }

    /// <summary>
    /// Both properties return copies. After Separer, Dispose has zeroed h and ck, so they must be
    /// read before that call.
    /// </summary>
    public byte[] HashCourant { get { return (byte[])h.Clone(); } }
    public byte[] CleChaineCourante { get { return (byte[])ck.Clone(); } }

    public bool Termine { get { return indexMessage >= motif.Messages.Length; } }

    private bool JeParle {
        // Even indexes belong to the initiator: in XX the initiator writes messages 0 and 2 and
        // the responder writes message 1.
        get { return (indexMessage % 2 == 0) == (role == RoleNoise.Initiateur); }
    }

    private byte[] DHJetons(string jeton) {
        bool moiInit = (role == RoleNoise.Initiateur);
        // A token names the initiator's key first and the responder's second. For a responder,
        // "es" becomes its static key combined with the remote ephemeral re.
        char monBout = moiInit ? jeton[0] : jeton[1];
        char sonBout = moiInit ? jeton[1] : jeton[0];
        PaireP256 mien = (monBout == 'e') ? e : s;
        byte[] distant = (sonBout == 'e') ? re : rs;
        // A missing key, such as rs before the s token has been read, throws, and through Ecrire
        // or Lire this kills the handshake.
        if (mien == null || distant == null) throw new ErreurNoise("cle manquante pour " + jeton);
        return mien.DH(distant);
    }

    // Toute erreur (message tronque, etiquette GCM invalide) rend la poignee
    // invalide : elle ne peut plus etre reutilisee.
    public byte[] Ecrire(byte[] charge) {
        if (morte) throw new ErreurNoise("poignee invalide");
        try { return EcrireInterne(charge); }
        catch (ErreurNoise) { morte = true; throw; }
        catch (CryptographicException) { morte = true; throw; }
    }

    private byte[] EcrireInterne(byte[] charge) {
        if (Termine || !JeParle) throw new ErreurNoise("pas mon tour");
        System.Collections.Generic.List<byte> o = new System.Collections.Generic.List<byte>();
        foreach (string j in motif.Messages[indexMessage]) {
            switch (j) {
                case "e": {
                    // ephemereFixe replaces the fresh random pair with a given one, split into the
                    // 32-byte scalar and the 65-byte point.
                    e = (ephemereFixe != null)
                        ? PaireP256.DepuisScalaire(Slice(ephemereFixe, 0, 32), Slice(ephemereFixe, 32, 97))
                        : PaireP256.Creer();
                    o.AddRange(e.Pub); MixHash(e.Pub);
                    // In psk patterns the ephemeral key is also mixed into the chaining key, as
                    // Noise requires for psk handshakes.
                    if (motif.PskDansMotif) MixKey(e.Pub);
                    break;
                }
                // The static key is encrypted only once a cipher key exists. It then grows from 65
                // to 81 bytes with the tag; otherwise it is sent as 65 bytes in clear.
                case "s": o.AddRange(EncryptAndHash(s.Pub)); break;
                case "psk": MixKeyAndHash(psk); break;
                default: {
                    // The raw DH secret is wiped right after MixKey, even if mixing fails.
                    byte[] dhTemp = DHJetons(j);
                    try { MixKey(dhTemp); }
                    finally { Array.Clear(dhTemp, 0, dhTemp.Length); }
                    break;
                }
            }
        }
        // The payload is always encrypted and hashed, even when empty, so once a key exists the
        // message ends with at least a tag.
        o.AddRange(EncryptAndHash(charge));
        indexMessage++;
        return o.ToArray();
    }

    public byte[] Lire(byte[] message) {
        if (morte) throw new ErreurNoise("poignee invalide");
        try { return LireInterne(message); }
        catch (ErreurNoise) { morte = true; throw; }
        catch (CryptographicException) { morte = true; throw; }
    }

    private byte[] LireInterne(byte[] message) {
        if (Termine || JeParle) throw new ErreurNoise("pas mon tour");
        int i = 0;
        foreach (string j in motif.Messages[indexMessage]) {
            switch (j) {
                case "e": {
                    if (message.Length - i < 65) throw new ErreurNoise("message trop court");
                    re = Slice(message, i, i + 65); i += 65;
                    PaireP256.ImporterPublique(re).Dispose();
                    MixHash(re);
                    if (motif.PskDansMotif) MixKey(re);
                    break;
                }
                case "s": {
                    // The reader mirrors the writer's choice: it expects 81 bytes when its cipher
                    // state holds a key, and 65 otherwise.
                    int longueur = chiffre.ACle ? 65 + 16 : 65;
                    if (message.Length - i < longueur) throw new ErreurNoise("message trop court");
                    byte[] dist = DecryptAndHash(Slice(message, i, i + longueur));
                    i += longueur;
                    // The decrypted key is checked as a curve point before being stored as rs for
                    // later DH tokens.
                    PaireP256.ImporterPublique(dist).Dispose();
                    rs = dist;
                    break;
                }
                case "psk": MixKeyAndHash(psk); break;
                default: {
                    byte[] dhTemp = DHJetons(j);
                    try { MixKey(dhTemp); }
                    finally { Array.Clear(dhTemp, 0, dhTemp.Length); }
                    break;
                }
            }
        }
        // Every byte after the tokens is taken as the payload and decrypted, tag included, in one
        // call.
        byte[] charge = DecryptAndHash(Slice(message, i, message.Length));
        indexMessage++;
        return charge;
    }

    // Paire de chiffrement : les cles de transport viennent du
    // chaining key seul, sans hachage du transcript.
    public void Separer(out EtatChiffrement envoi, out EtatChiffrement reception) {
        if (!Termine) throw new ErreurNoise("poignee de main inachevee");
        // The initiator sends with the first output and receives with the second, and the
        // responder does the reverse, so each direction shares one key.
        byte[][] o = Hkdf2ou3(ck, new byte[0], 2);
        if (role == RoleNoise.Initiateur) { envoi = new EtatChiffrement(o[0]); reception = new EtatChiffrement(o[1]); }
        else { envoi = new EtatChiffrement(o[1]); reception = new EtatChiffrement(o[0]); }
        // Dispose frees the ephemeral pair and wipes h, ck and the handshake cipher key, so the
        // handshake cannot continue afterwards.
        Dispose();
    }

    /// <summary>
    /// For XX this is null until the peer's s token has been read; for KK it is the key given to
    /// the constructor.
    /// </summary>
    public byte[] StatiqueDistante { get { return rs; } }

    private static byte[] Slice(byte[] b, int de, int a) {
        byte[] r = new byte[a - de];
        Array.Copy(b, de, r, 0, r.Length);
        return r;
    }

    public void Dispose() {
        // The static pair s is not disposed here; its owner is responsible for disposing it.
        if (e != null) { e.Dispose(); e = null; }
        if (h != null) Array.Clear(h, 0, h.Length);
        if (ck != null) Array.Clear(ck, 0, ck.Length);
        chiffre.Effacer();
    }
}

}
