/*
 * Test helpers. Racine makes a unique temporary root and the relay configuration
 * Lanceur.Configuration builds for it, replacing only the key and secret prompts. With mail, it
 * also runs ServeurMail on a free loopback port and points UrlMail at it. Statique serves fixed
 * bytes by path over HTTP. Aides frames native messages and picks ports, and Cles builds KZ1 key
 * strings with a correct or broken checksum.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TelmeNex.Stubs;

// Un test à la fois : Mono crée sa clé DPAPI au premier usage, et deux tests en
// parallèle en créeraient chacun une.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeNex.Tests {
    /// <summary>
    /// Une racine temporaire et la configuration que le démarrage en fait. Seules les
    /// fenêtres (clé, secret) sont remplacées ; avec mail, le remplaçant du serveur
    /// de répertoire tourne sur 127.0.0.1.
    /// </summary>
    sealed class Racine : IDisposable {
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "telmenex-" + Guid.NewGuid().ToString("N"));
        public readonly ConfigRelais Cfg;
        public string Cle;
        private readonly ServeurMail mail;
        private readonly string donnees;

        /// <summary>
        /// UrlMail and HttpLocal must be set before Lanceur.Configuration reads the parameters;
        /// ServeurMail reads donnees on each request, so Repertoire can be called afterwards.
        /// </summary>
        public Racine(NameValueCollection parametres = null, bool avecMail = false) {
            Directory.CreateDirectory(Dossier);
            parametres = parametres ?? new NameValueCollection();
            if (avecMail) {
                int port = Aides.PortLibre();
                donnees = Path.Combine(Dossier, "mail.json");
                mail = new ServeurMail(donnees, port);
                mail.Demarrer();
                parametres["UrlMail"] = "http://127.0.0.1:" + port + "/api/mail/v1/";
                parametres["HttpLocal"] = "true";
            }
            Cfg = Lanceur.Configuration(Dossier, parametres);
            // Cle is read only when the prompt is called, so a test can set it after construction.
            // The secret "AB2CD3EF4G" passes SecretNormalise.
            Cfg.DemanderCle = () => ClePrivee.Analyser(Cle, true);
            Cfg.DemanderSecret = () => "AB2CD3EF4G";
        }

        public string T(string json, string role = "accueil") {
            // Handles one relay message as if it came from the given profile, by default the
            // welcome profile.
            return Relais.Traiter(json, Cfg, new RoleRelais { IdProfil = role });
        }

        // Ce que l'application Talranor aurait déposé pour la clé.
        public void Repertoire(string cle, int epoque, int rev, string comptes) {
            // Built by concatenation: cle must not contain quotes, and comptes is inserted as raw
            // JSON text.
            File.WriteAllText(donnees, "{\"cle\":\"" + cle + "\",\"epoque\":" + epoque + ",\"rev\":" + rev + ",\"comptes\":" + comptes + "}");
        }

        // Un compte dans l'index, sans serveur.
        public string Compte(string adresse = "alice@talranor.top") {
            var idx = new IndexComptes { E = 1, Rev = 1 };
            idx.Comptes.Add(new EntreeIndex { Id = Profils.Id(new byte[32], adresse), Adresse = adresse, Libelle = "Alice" });
            // Writes a one-account index where the relay looks for it and returns that account's
            // profile id.
            idx.Ecrire(Relais.FichierIndex(Cfg));
            return idx.Comptes[0].Id;
        }

        public void PoserFirefox() {
            Directory.CreateDirectory(Installation.DossierFirefox(Dossier));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firefox.exe"), Cfg.FirefoxExe);
        }

        // Une ligne par lancement du remplaçant de Firefox.
        public string[] Lancements(int attendus = 0) {
            string log = Path.Combine(Installation.DossierFirefox(Dossier), "firefox-args.log");
            // Polls up to 100 times at 100 ms (about 10 s) until the log has at least attendus
            // lines; with attendus 0 it waits only for the file to exist, and it returns an empty
            // array if the file never appears.
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < attendus); i++) Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public void Dispose() {
            if (mail != null) mail.Arreter();
            // Only an IOException from the deletion is ignored.
            try { Directory.Delete(Dossier, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Serveur statique sur 127.0.0.1 : chemin -> octets, 404 sinon.
    /// </summary>
    sealed class Statique : IDisposable {
        /// <summary>
        /// The port is picked once, when the field is initialised, and reused as the listener
        /// prefix.
        /// </summary>
        public readonly string Base = "http://127.0.0.1:" + Aides.PortLibre() + "/";
        public readonly Dictionary<string, byte[]> Fichiers = new Dictionary<string, byte[]>();
        private readonly HttpListener ecoute = new HttpListener();

        public Statique() {
            ecoute.Prefixes.Add(Base);
            ecoute.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext c;
                    // Closing the listener in Dispose makes GetContext throw, which ends this
                    // thread.
                    try { c = ecoute.GetContext(); } catch (Exception) { return; }
                    byte[] b;
                    // Lookup uses only the URL path, so a query string is ignored: "/u.json?x=1"
                    // serves Fichiers["/u.json"].
                    if (Fichiers.TryGetValue(c.Request.Url.AbsolutePath, out b)) {
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { ecoute.Close(); }
    }

    static class Aides {
        public static int PortLibre() {
            // Port 0 asks the system for a free loopback port, which is released at once for the
            // caller to reuse.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static byte[] Trames(params string[] messages) {
            var m = new MemoryStream();
            // Each message is framed by MessagerieNative.Ecrire and appended, giving the byte
            // stream the relay reads on its input.
            foreach (string s in messages) MessagerieNative.Ecrire(m, s);
            return m.ToArray();
        }

        /// <summary>
        /// 32 lowercase hex digits, zero-padded: Mbx(255) gives 30 zeros followed by "ff".
        /// </summary>
        public static string Mbx(int i) { return i.ToString("x32"); }

        public static byte[] Hex(string h) {
            // Two hex digits per byte; an odd final digit is ignored.
            byte[] o = new byte[h.Length / 2];
            for (int i = 0; i < o.Length; i++) o[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
            return o;
        }
    }

    /// <summary>
    /// Clés KZ1 faites par les tests : [version][identité 32][dh 32][userId 16], somme, base32.
    /// </summary>
    static class Cles {
        /// <summary>
        /// The 32 signs leave out I, L, O and U.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public static byte[] Corps(byte graine) {
            // 81 bytes: version 1 at 0, identity at 1–32, dh at 33–64, userId at 65–80. The other
            // bytes are graine + i, wrapping past 255, and the first byte of each scalar is set to
            // 0x11 and 0x22.
            var c = new byte[81];
            for (int i = 0; i < 81; i++) c[i] = (byte)(graine + i);
            c[0] = 1; c[1] = 0x11; c[33] = 0x22;
            return c;
        }

        public static string Texte(byte[] c81, bool sommeFausse = false) {
            byte[] somme;
            using (var sha = SHA256.Create()) {
                // The checksum is the first 4 bytes of SHA-256 over this ASCII label followed by
                // the 81 bytes; with it the key grows to 85 bytes.
                byte[] e = Encoding.ASCII.GetBytes("talranor-privkey-v1|");
                byte[] tout = new byte[e.Length + 81];
                Array.Copy(e, tout, e.Length);
                Array.Copy(c81, 0, tout, e.Length, 81);
                somme = sha.ComputeHash(tout);
            }
            var c = new byte[85];
            Array.Copy(c81, c, 81);
            Array.Copy(somme, 0, c, 81, 4);
            // Flipping the lowest bit of the last checksum byte gives a key that differs only by a
            // wrong checksum.
            if (sommeFausse) c[84] ^= 1;
            var sb = new StringBuilder("KZ1");
            int bits = 0, val = 0;
            // Big-endian base32, five bits at a time: 85 bytes = 680 bits = exactly 136 signs, so
            // no padding is needed.
            foreach (byte b in c) {
                val = (val << 8) | b;
                bits += 8;
                while (bits >= 5) {
                    // With "KZ1" already 3 characters long, a hyphen goes in at lengths 3, 8, 13
                    // and so on, giving "KZ1-" followed by groups of four signs: 34 groups in all.
                    if (sb.Length % 5 == 3) sb.Append('-');
                    bits -= 5;
                    sb.Append(Alphabet[(val >> bits) & 31]);
                }
                // Only the bits not yet written are kept, so val never holds more than 12 bits.
                val &= (1 << bits) - 1;
            }
            return sb.ToString();
        }

        public static string Texte(byte graine) { return Texte(Corps(graine)); }
    }
}
