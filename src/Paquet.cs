/*
 * Parses a release manifest into a version, a SHA-256 string and a 64-byte signature. Any other
 * shape is refused with RefusPaquet, and JSON parse errors are turned into RefusPaquet as well.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TelmeNex {

// Manifeste de publication (updates.json) : version, empreinte et signature
// r||s, rien d'autre.
public sealed class RefusPaquet : Exception {
    public RefusPaquet(string message) : base(message) { }
}

public sealed class ManifestePaquet {
    public string Version;
    public string Sha256;
    public byte[] Signature;
}

public static class Paquet {
    // {"version":"x.y.z","sha256":"<64 hex>","signature":"<base64 de 64 octets>"}
    public static ManifestePaquet LireManifeste(string json) {
        Dictionary<string, object> o;
        try {
            var js = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 2 };
            o = js.DeserializeObject(json ?? "") as Dictionary<string, object>;
        } catch (ArgumentException) { throw new RefusPaquet("JSON invalide"); }
        catch (InvalidOperationException) { throw new RefusPaquet("JSON invalide"); }
        // Exactly three keys are allowed: an extra key is refused, and a misspelled key reads as
        // null below and is refused there.
        if (o == null || o.Count != 3) throw new RefusPaquet("manifeste attendu");
        var m = new ManifestePaquet();
        object v;
        // A value that is not a string reads as null, as if the key were missing.
        m.Version = o.TryGetValue("version", out v) ? v as string : null;
        m.Sha256 = o.TryGetValue("sha256", out v) ? v as string : null;
        string sig = o.TryGetValue("signature", out v) ? v as string : null;
        // Même forme que le message signé.
        try { SignatureMaj.Message(m.Version, m.Sha256); }
        catch (ArgumentException e) { throw new RefusPaquet(e.Message); }
        // A missing signature decodes as empty and is then refused by the length check.
        try { m.Signature = Convert.FromBase64String(sig ?? ""); }
        catch (FormatException) { throw new RefusPaquet("signature illisible"); }
        // 64 bytes: r followed by s.
        if (m.Signature.Length != 64) throw new RefusPaquet("signature de 64 octets attendue");
        return m;
    }
}
}
