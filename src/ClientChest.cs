/*
 * Talks to the Talranor application's Chest over TCP on the loopback address, with every message
 * framed by a two-byte big-endian length. Pairing runs a Noise XXpsk3 handshake with a fresh
 * static key pair and a PSK that Hkdf.DeriveKey derives from the displayed secret. On an ok reply,
 * it stores our exported private block and the application's static in a Coffre file. Every later
 * request reads that file, runs KK with both statics, sends one JSON object and reads one JSON
 * reply. Echanger owns each connection and maps network and Noise failures to result codes.
 * OrigineChest reduces an http or https address to its origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelmeNex {
    /// <summary>
    /// Réponse de l'application Talranor : un code, et pour un login ses champs.
    /// </summary>
    public sealed class ResultatChest {
        /// <summary>
        /// Either a code from the application (checked against ReCode) or one of the local codes
        /// non-relie, absent and refuse; the other fields are null when the reply lacks them or
        /// gives a non-string.
        /// </summary>
        public string Code;
        public string Origine;
        public string Username;
        public string Password;
    }

    /// <summary>
    /// Client du Chest de l'application Talranor, sur la boucle locale. L'appairage
    /// (Noise XXpsk3, psk tiré du secret affiché par l'application) enregistre le lien ;
    /// chaque requête ouvre ensuite une session Noise KK avec la statique de l'application.
    /// Chaque message de la poignée ou du transport est précédé de sa longueur (2 octets).
    /// </summary>
    public sealed class ClientChest {
        /// <summary>
        /// Lanceur.Configuration uses this port when the PortChest setting is absent.
        /// </summary>
        public const int PortDefaut = 47311;
        public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        /// <summary>
        /// The stored link is our private block followed by the application's static: 104 + 65 =
        /// 169 bytes, and Requete refuses any other length.
        /// </summary>
        private const int TailleBloc = 104, TailleStatique = 65;
        /// <summary>
        /// Receive and send timeouts of two minutes, set once connected; a read that waits longer
        /// fails as an IOException and gives absent.
        /// </summary>
        private const int DelaiMs = 120000;
        /// <summary>
        /// The prologue is fed to both handshakes; SelPsk and InfoPsk go with the secret to
        /// Hkdf.DeriveKey to make the 32-byte PSK.
        /// </summary>
        private static readonly byte[] Prologue = Encoding.ASCII.GetBytes("talranor-chest-telmenex-v1");
        private static readonly byte[] SelPsk = Encoding.ASCII.GetBytes("talranor-chest-v1");
        private static readonly byte[] InfoPsk = Encoding.ASCII.GetBytes("talranor-chest-psk-v1");
        /// <summary>
        /// 1 to 32 lowercase ASCII letters or hyphens; \z, unlike $, also rejects a trailing
        /// newline.
        /// </summary>
        private static readonly Regex ReCode = new Regex(@"^[a-z-]{1,32}\z");

        private readonly string fichierLien;
        private readonly int port;

        public ClientChest(string fichierLien, int port) {
            this.fichierLien = fichierLien;
            this.port = port;
        }

        /// <summary>
        /// Le secret affiché par l'application : majuscules, espaces et tirets retirés,
        /// 10 signes de l'alphabet. Null sinon.
        /// </summary>
        public static string SecretNormalise(string texte) {
            if (texte == null) return null;
            var sb = new StringBuilder();
            // Upper-casing comes before the check, so "ab2c-d3ef 4g" becomes "AB2CD3EF4G": 10
            // signs, all in the alphabet, so it is kept. A '0' or 'I' anywhere gives null at once.
            foreach (char c in texte.ToUpperInvariant()) {
                if (c == ' ' || c == '-') continue;
                if (Alphabet.IndexOf(c) < 0) return null;
                sb.Append(c);
            }
            // Separators are not counted: "AB2CD-3EF4" has only 9 signs and gives null.
            return sb.Length == 10 ? sb.ToString() : null;
        }

        /// <summary>
        /// Each request is a JSON object whose t field names the operation; etat sends nothing
        /// else.
        /// </summary>
        public ResultatChest Etat() {
            return Requete(new Dictionary<string, object> { { "t", "etat" } });
        }

        public ResultatChest Demander(string origine, string contexte) {
            return Requete(new Dictionary<string, object> { { "t", "demander" }, { "origine", origine }, { "contexte", contexte } });
        }

        public ResultatChest Enregistrer(string origine, string contexte, string username, string password) {
            return Requete(new Dictionary<string, object> {
                { "t", "enregistrer" }, { "origine", origine }, { "contexte", contexte },
                { "username", username }, { "password", password } });
        }

        /// <summary>
        /// XXpsk3 avec une statique neuve ; le lien (notre bloc privé, la statique de
        /// l'application) n'est écrit qu'après la confirmation de l'application.
        /// </summary>
        public ResultatChest Appairer(string secret) {
            // Order of messages: our first handshake message, the application's reply, our third
            // message, then one transport message from the application carrying its verdict.
            return Echanger(flux => {
                byte[] psk = null, bloc = null, lien = null;
                EtatChiffrement envoi = null, reception = null;
                try {
                    using (var statique = PaireP256.CreerExportable()) {
                        // The secret is used as given, so callers are expected to pass it through
                        // SecretNormalise first.
                        psk = Hkdf.DeriveKey(Encoding.ASCII.GetBytes(secret), SelPsk, InfoPsk, 32);
                        byte[] distante;
                        using (var p = new PoigneeNoise(MotifNoise.XXpsk3, RoleNoise.Initiateur, Prologue, statique, null, psk)) {
                            Envoyer(flux, p.Ecrire(new byte[0]));
                            p.Lire(Recevoir(flux));
                            Envoyer(flux, p.Ecrire(new byte[0]));
                            // The application's static is only known once the handshake has run,
                            // so it is taken here before the handshake object is disposed.
                            distante = p.StatiqueDistante;
                            p.Separer(out envoi, out reception);
                        }
                        // Any verdict other than ok is returned without anything being written, so
                        // a refused pairing leaves the previous link file untouched.
                        var r = Reponse(reception.Dechiffrer(new byte[0], Recevoir(flux)));
                        if (r.Code != "ok") return r;
                        bloc = statique.ExporterBloc();
                        // An ErreurNoise here reaches Echanger and is reported as refuse, like a
                        // failed handshake.
                        if (bloc.Length != TailleBloc) throw new ErreurNoise("bloc de cle invalide");
                        lien = new byte[TailleBloc + TailleStatique];
                        Array.Copy(bloc, lien, TailleBloc);
                        Array.Copy(distante, 0, lien, TailleBloc, TailleStatique);
                        Coffre.Ecrire(fichierLien, lien, TypeCoffre.Chest);
                        return r;
                    }
                } finally {
                    // Runs on success, on a non-ok code and on an exception: it wipes the PSK, the
                    // exported block and the assembled link, and clears both cipher states.
                    foreach (byte[] b in new[] { psk, bloc, lien }) if (b != null) Array.Clear(b, 0, b.Length);
                    if (envoi != null) envoi.Effacer();
                    if (reception != null) reception.Effacer();
                }
            });
        }

        // KK avec le lien enregistré, puis une requête et sa réponse.
        private ResultatChest Requete(Dictionary<string, object> requete) {
            // With no link file, no connection is attempted.
            if (!File.Exists(fichierLien)) return Code("non-relie");
            byte[] lien = Coffre.Lire(fichierLien, TypeCoffre.Chest);
            byte[] bloc = new byte[TailleBloc], distante = new byte[TailleStatique];
            try {
                // This check is inside the try, so a refused link is still wiped by the outer
                // finally; the InvalidDataException reaches the caller instead of becoming a code.
                if (lien.Length != TailleBloc + TailleStatique) throw new InvalidDataException("lien chest illisible");
                Array.Copy(lien, bloc, TailleBloc);
                Array.Copy(lien, TailleBloc, distante, 0, TailleStatique);
                // The block and the application's static are copied out of the link, so the link
                // buffer can be cleared as soon as the exchange ends.
                return Echanger(flux => {
                    byte[] clair = null, rep = null;
                    EtatChiffrement envoi = null, reception = null;
                    try {
                        using (var statique = PaireP256.DepuisBloc(bloc)) {
                            // KK needs both statics in advance (ours from the stored block, the
                            // application's from the link), so no PSK is used and one message each
                            // way completes it.
                            using (var p = new PoigneeNoise(MotifNoise.KK, RoleNoise.Initiateur, Prologue, statique, distante, null)) {
                                Envoyer(flux, p.Ecrire(new byte[0]));
                                p.Lire(Recevoir(flux));
                                p.Separer(out envoi, out reception);
                            }
                        }
                        clair = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(requete));
                        // One request and one reply per connection, both with empty associated
                        // data; a reply that fails to decrypt or parse ends the exchange.
                        Envoyer(flux, envoi.Chiffrer(new byte[0], clair));
                        rep = reception.Dechiffrer(new byte[0], Recevoir(flux));
                        return Reponse(rep);
                    } finally {
                        foreach (byte[] b in new[] { clair, rep }) if (b != null) Array.Clear(b, 0, b.Length);
                        if (envoi != null) envoi.Effacer();
                        if (reception != null) reception.Effacer();
                    }
                });
            } finally {
                foreach (byte[] b in new[] { lien, bloc }) Array.Clear(b, 0, b.Length);
            }
        }

        // Personne sur le port : "absent" ; poignée ou réponse refusée, connexion
        // fermée par l'application : "refuse".
        private ResultatChest Echanger(Func<Stream, ResultatChest> echange) {
            var tcp = new TcpClient();
            // The inner catch covers only Connect: nobody listening on the port gives absent
            // before any message is sent.
            try {
                try { tcp.Connect(IPAddress.Loopback, port); }
                catch (SocketException) { return Code("absent"); }
                tcp.ReceiveTimeout = DelaiMs;
                tcp.SendTimeout = DelaiMs;
                return echange(tcp.GetStream());
            }
            catch (ErreurNoise) { return Code("refuse"); }
            catch (EndOfStreamException) { return Code("refuse"); }
            catch (IOException) { return Code("absent"); }
            catch (SocketException) { return Code("absent"); }
            finally { tcp.Close(); }
        }

        private static ResultatChest Code(string code) { return new ResultatChest { Code = code }; }

        private static ResultatChest Reponse(byte[] octets) {
            // A decoder set to throw rejects invalid UTF-8 instead of substituting characters;
            // RecursionLimit caps nesting, and MaxJsonLength caps the text at 65536 characters.
            var js = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 2 };
            var o = js.DeserializeObject(new UTF8Encoding(false, true).GetString(octets)) as Dictionary<string, object>;
            // A JSON array or scalar is not a dictionary, so the as-cast gives null and the reply
            // counts as unreadable.
            if (o == null) throw new ErreurNoise("reponse illisible");
            var r = new ResultatChest { Code = Texte(o, "code"), Origine = Texte(o, "origine"),
                Username = Texte(o, "username"), Password = Texte(o, "password") };
            // A missing or malformed code turns the whole reply into ErreurNoise, which Echanger
            // reports as refuse.
            if (r.Code == null || !ReCode.IsMatch(r.Code)) throw new ErreurNoise("code illisible");
            return r;
        }

        private static string Texte(Dictionary<string, object> o, string cle) {
            object v;
            // A missing key gives null, and so does a non-string value such as a number or true.
            return o.TryGetValue(cle, out v) ? v as string : null;
        }

        private static void Envoyer(Stream flux, byte[] message) {
            // The length prefix holds at most 65535. Example: a 300-byte message is preceded by
            // 0x01 0x2C.
            if (message.Length > 65535) throw new ErreurNoise("message trop long");
            flux.Write(new byte[] { (byte)(message.Length >> 8), (byte)message.Length }, 0, 2);
            flux.Write(message, 0, message.Length);
            flux.Flush();
        }

        private static byte[] Recevoir(Stream flux) {
            byte[] tete = LireExactement(flux, 2);
            // Reverses Envoyer: bytes 0x01 0x2C announce 300 bytes. A length of 0 gives an empty
            // array without reading.
            return LireExactement(flux, (tete[0] << 8) | tete[1]);
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops until n bytes have arrived; a return
        /// of 0 means the peer closed the connection.
        /// </summary>
        private static byte[] LireExactement(Stream flux, int n) {
            byte[] b = new byte[n];
            int lu = 0;
            while (lu < n) {
                int k = flux.Read(b, lu, n - lu);
                if (k <= 0) throw new EndOfStreamException("connexion fermee");
                lu += k;
            }
            return b;
        }
    }

    /// <summary>
    /// Origine "schéma://hôte[:port]" d'une adresse http ou https, sinon null.
    /// </summary>
    public static class OrigineChest {
        public static string Depuis(string url) {
            Uri u;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
            if ((u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) || u.Host.Length == 0) return null;
            return u.Scheme + "://" + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port);
        }
    }
}
