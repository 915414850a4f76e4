/* Remplaçant du serveur de répertoire mail, qu'on ne peut pas avoir ici : il
 * sert, sur 127.0.0.1 seulement, le répertoire chiffré d'un compte, scellé
 * exactement comme MailClient et MailRepertoire l'ouvrent.
 *
 *   mono ServeurMail.exe PORT donnees.json
 *
 * donnees.json contient ce que l'appli Talranor aurait envoyé :
 *   {"cle":"KZ1-...","epoque":1,"rev":1,
 *    "comptes":{"<mbxId, 32 hex>":{"addr":"...","label":"...","del":false}}}
 * Il est relu à chaque requête.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelmeNex.Stubs
{
    public sealed class ServeurMail
    {
        private readonly string donnees;
        private readonly HttpListener ecoute = new HttpListener();
        // Cle maitresse du compte, gardee tant que le serveur tourne.
        private readonly byte[] amk = Aleatoire(32);

        public ServeurMail(string donnees, int port)
        {
            this.donnees = donnees;
            ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/api/mail/v1/");
        }

        public static int Main(string[] args)
        {
            var s = new ServeurMail(args[1], int.Parse(args[0]));
            s.Demarrer();
            Console.WriteLine("ServeurMail : http://127.0.0.1:" + args[0] + "/api/mail/v1/ (Entree pour arreter)");
            Console.ReadLine();
            s.Arreter();
            return 0;
        }

        public void Demarrer()
        {
            ecoute.Start();
            new Thread(() =>
            {
                while (ecoute.IsListening)
                {
                    HttpListenerContext c;
                    try { c = ecoute.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    try { Repondre(c); }
                    finally { c.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Arreter() { ecoute.Close(); }

        private void Repondre(HttpListenerContext c)
        {
            var js = new JavaScriptSerializer();
            var d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(donnees));
            CleAnalysee cle = ClePrivee.Analyser((string)d["cle"], false);
            byte[] ikm = AccountSecret.Deriver(cle.Dh, AccountSecret.LabelMail);
            cle.Effacer();
            long e = Convert.ToInt64(d["epoque"]), rev = Convert.ToInt64(d["rev"]);
            string dirId = MailRepertoire.Hex(MailRepertoire.DirId(ikm));
            string chemin = c.Request.Url.AbsolutePath;
            if (c.Request.HttpMethod != "GET" || c.Request.Headers["X-Dir-Id"] != dirId) { c.Response.StatusCode = 404; return; }
            var o = new Dictionary<string, object>();
            if (chemin.EndsWith("/dir/epoch", StringComparison.Ordinal)) o["epoch"] = e;
            else if (chemin.EndsWith("/dir", StringComparison.Ordinal))
            {
                if (c.Request.Headers["Authorization"] != "Bearer " + MailRepertoire.Base64Url(MailRepertoire.DirTokenKey(ikm, e)))
                {
                    c.Response.StatusCode = 401;
                    return;
                }
                var rep = new Dictionary<string, object> { { "v", 1 }, { "e", e }, { "accounts", d["comptes"] } };
                o["rev"] = rev;
                o["epoch"] = e;
                o["wrapRec"] = Sceller(MailRepertoire.KekRec(ikm), amk, "talranor-mail-wrap-rec-v1|" + dirId + "|" + e);
                o["blob"] = Sceller(MailRepertoire.DirKey(amk, e), Encoding.UTF8.GetBytes(js.Serialize(rep)),
                    "talranor-mail-dir-v1|" + dirId + "|" + rev + "|" + e);
            }
            else { c.Response.StatusCode = 404; return; }
            byte[] corps = Encoding.UTF8.GetBytes(js.Serialize(o));
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(corps, 0, corps.Length);
        }

        // nonce (12) || chiffre || etiquette, en base64url.
        private static string Sceller(byte[] cle, byte[] clair, string aad)
        {
            byte[] nonce = Aleatoire(12);
            byte[] ct = AesGcm.Chiffrer(cle, nonce, clair, Encoding.ASCII.GetBytes(aad));
            byte[] env = new byte[12 + ct.Length];
            Buffer.BlockCopy(nonce, 0, env, 0, 12);
            Buffer.BlockCopy(ct, 0, env, 12, ct.Length);
            return MailRepertoire.Base64Url(env);
        }

        private static byte[] Aleatoire(int n)
        {
            byte[] b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
    }
}
