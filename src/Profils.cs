using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelmeNex {

// Un profil Firefox par compte, sous racine\profils\<id>. L'id d'un compte
// vient de son adresse et de KSearch: il ne révèle pas l'adresse.
public static class Profils {
    public const string Accueil = "accueil";
    private static readonly Regex ReId = new Regex(@"^[0-9a-f]{32}\z");

    public static string Id(byte[] kSearch, string adresse) {
        using (var h = new HMACSHA256(kSearch)) {
            byte[] m = h.ComputeHash(Encoding.UTF8.GetBytes(adresse));
            return MailRepertoire.Hex(m).Substring(0, 32);
        }
    }

    public static bool IdValide(string id) {
        return id == Accueil || (id != null && ReId.IsMatch(id));
    }

    public static string Dossier(string racine, string id) {
        if (!IdValide(id)) throw new ArgumentException("id");
        return Path.Combine(racine, "profils", id);
    }

    // Firefox garde parent.lock ouvert tant que le profil l'est.
    public static bool Ouvert(string racine, string id) {
        string verrou = Path.Combine(Dossier(racine, id), "parent.lock");
        if (!File.Exists(verrou)) return false;
        try { using (new FileStream(verrou, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
}
