/*
 * Checks for an update by fetching only the JSON manifest under a base URL, parsing it, and
 * verifying its signature over the version and artefact hash with the key given as cleX and cleY.
 * The signed version is then compared with the running one. Every failure surfaces as ErreurMaj
 * with a short code: reseau, indisponible, reponse or signature. Verifier relies on Lire for a
 * bounded download, and only a manifest whose signature checks can yield "disponible" or "a-jour".
 */
using System;
using System.Net;
using System.Security;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;

namespace TelmeNex {
// Verification seule : seul le manifeste est lu, jamais le paquet.
public sealed class ErreurMaj : Exception {
    public readonly string Code;
    public ErreurMaj(string code, string message) : base(message) { Code = code; }
}

public sealed class ResultatMaj {
    public string Etat;
    public string Version;
}

public static class MajClient {
    public const string BaseProduction = "https://talranor.net/download/search/";
    public const string NomManifeste = "updates.json";

    public static ResultatMaj Verifier(string baseUrl, string versionActuelle,
                                       byte[] cleX, byte[] cleY,
                                       int delaiSecondes, bool permettreHttpLocal) {
        // The base must end with a slash so that appending the manifest name forms a path under
        // it.
        if (baseUrl == null || !baseUrl.EndsWith("/", StringComparison.Ordinal))
            throw new ErreurMaj("reseau", "adresse");
        string url = baseUrl + NomManifeste;
        // La verification est https, sauf http local si permis.
        if (!FirefoxInstallation.AdresseAdmise(url, permettreHttpLocal))
            throw new ErreurMaj("reseau", "adresse non https");

        string brut = Lire(url, delaiSecondes);

        ManifestePaquet m;
        try { m = Paquet.LireManifeste(brut); }
        catch (RefusPaquet ex) { throw new ErreurMaj("reponse", ex.Message); }

        // Signature sur la version et l'empreinte de l'artefact publie.
        if (!SignatureMaj.Verifier(cleX, cleY, m.Version, m.Sha256, m.Signature))
            throw new ErreurMaj("signature", "signature invalide");

        // The version compared is m.Version, the same value the signature check covered.
        string etat = SignatureMaj.PlusRecente(m.Version, versionActuelle) ? "disponible" : "a-jour";
        return new ResultatMaj { Etat = etat, Version = m.Version };
    }

    private static string Lire(string url, int delaiSecondes) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        // Redirects are not followed, so a redirect never leads to another location; it ends as a
        // reseau error.
        req.AllowAutoRedirect = false;
        req.Proxy = null;
        req.Timeout = delaiSecondes * 1000;
        req.ReadWriteTimeout = delaiSecondes * 1000;
        req.UserAgent = "TelmeNex";
        req.Accept = "application/json";
        HttpWebResponse rep;
        try {
            rep = (HttpWebResponse)req.GetResponse();
        } catch (WebException ex) {
            // A 404 means no manifest is published and maps to indisponible. Any other status
            // becomes a reseau error, and the error response is closed before the throw.
            HttpWebResponse r = ex.Response as HttpWebResponse;
            if (r != null) {
                int code = (int)r.StatusCode;
                r.Close();
                if (code == 404) throw new ErreurMaj("indisponible", "aucune mise a jour publiee");
                throw new ErreurMaj("reseau", "reponse HTTP " + code);
            }
            throw new ErreurMaj("reseau", "serveur injoignable : " + ex.Status);
        }
        using (HttpWebResponse r = rep) {
            if (rep.StatusCode != HttpStatusCode.OK) throw new ErreurMaj("reseau", "reponse HTTP " + (int)rep.StatusCode);
            // ContentLength is -1 when the server sends none, so this early check is only a
            // shortcut. The loop below enforces the 4096-byte limit on the bytes actually read.
            if (rep.ContentLength > 4096) throw new ErreurMaj("reponse", "manifeste trop grand");
            using (Stream st = rep.GetResponseStream())
            using (MemoryStream ms = new MemoryStream()) {
                byte[] buf = new byte[1024];
                int n;
                while ((n = st.Read(buf, 0, buf.Length)) > 0) {
                    if (ms.Length + n > 4096) throw new ErreurMaj("reponse", "manifeste trop grand");
                    ms.Write(buf, 0, n);
                }
                try {
                    // The strict decoder throws on malformed UTF-8 instead of substituting
                    // characters, which turns bad bytes into a reponse error.
                    return new UTF8Encoding(false, true).GetString(ms.ToArray());
                }
                catch (DecoderFallbackException) { throw new ErreurMaj("reponse", "UTF-8 invalide"); }
            }
        }
    }
}
}
