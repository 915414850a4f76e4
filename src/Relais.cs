/*
 * Runs a native messaging relay for a browser extension. Boucle reads framed messages from a
 * stream and passes each one to Traiter, which parses the JSON, checks the type, fields and role,
 * then hands it to Executer and writes back a {"n":…,"ok":…} or {"n":…,"err":…} reply. Executer
 * reads and writes encrypted settings, info and index files under cfg.Racine, and calls the chest,
 * key, mail and update services supplied through ConfigRelais. Identifier must run first to build
 * the RoleRelais that every message is checked against. It does this by walking from this process
 * to its parent Firefox process and the -profile folder that process opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelmeNex {

// Relais natif de l'extension: chaque message est lu, son type et ses champs
// sont vérifiés, puis il est exécuté et la réponse est renvoyée. L'identité du
// port vient du processus parent (Firefox) et du profil qu'il a ouvert.
public static class Relais {
    /// <summary>
    /// Number of consecutive "requete" errors after which Boucle stops and returns 3.
    /// </summary>
    public const int ErreursMax = 3;

    /// <summary>
    /// Returns 0 when the input stream ends, 2 when a frame cannot be read, and 3 after ErreursMax
    /// malformed requests in a row. Every message that is read gets exactly one reply before the
    /// next read.
    /// </summary>
    public static int Boucle(Stream entree, Stream sortie, ConfigRelais cfg, RoleRelais role) {
        int errs = 0;
        while (true) {
            string msg;
            try { msg = MessagerieNative.Lire(entree); }
            // Corps hors borne: flux désynchronisé, on ne peut plus répondre.
            catch (InvalidDataException) { return 2; }
            // A null message means the input ended cleanly, so the loop exits with 0.
            if (msg == null) return 0;
            string rep = Traiter(msg, cfg, role);
            // Only replies that carry the "requete" code count as failures; role, value or data
            // errors do not add to the counter.
            bool echec = rep.IndexOf("\"err\":", StringComparison.Ordinal) >= 0
                         && rep.IndexOf("\"err\":\"requete\"", StringComparison.Ordinal) >= 0;
            // The reply is written before the counter is checked, so the third malformed request
            // still gets its answer before the loop exits.
            MessagerieNative.Ecrire(sortie, rep);
            // The counter resets on any other reply. For example, requete, requete, ok leaves it
            // at 0, while three requete replies in a row bring it to 3 and stop the loop.
            errs = echec ? errs + 1 : 0;
            if (errs >= ErreursMax) return 3;
        }
    }

    // Type de chaque message, avec ses champs obligatoires et facultatifs. Un
    // message dont un champ ne cadre pas n'est pas exécuté: pas de défaut silencieux.
    private static readonly Dictionary<string, TypeMsg> Types = new Dictionary<string, TypeMsg>() {
        { "etat",               new TypeMsg() { Champs = new string[0] } },
        { "cle.importer",       new TypeMsg() { Champs = new string[0], AccueilSeulement = true } },
        { "cle.oublier",        new TypeMsg() { Champs = new string[0], AccueilSeulement = true } },
        { "comptes.lister",     new TypeMsg() { Champs = new string[0] } },
        { "comptes.actualiser", new TypeMsg() { Champs = new string[0], AccueilSeulement = true } },
        { "compte.ouvrir",      new TypeMsg() { Champs = new string[] { "id" } } },
        { "compte.supprimerDonnees", new TypeMsg() { Champs = new string[] { "id" }, AccueilSeulement = true } },
        { "reglages.lire",      new TypeMsg() { Champs = new string[] { "id" } } },
        { "reglages.ecrire",    new TypeMsg() { Champs = new string[] { "id", "niveau", "effacerFermeture", "proxy" } } },
        { "proxy.identifiants", new TypeMsg() { Champs = new string[0], CompteSeulement = true } },
        { "infos.lire",         new TypeMsg() { Champs = new string[] { "id" } } },
        { "infos.ecrire",       new TypeMsg() { Champs = new string[] { "infos", "id" } } },
        { "fenetre.relancer",   new TypeMsg() { Champs = new string[0] } },
        { "chest.etat",         new TypeMsg() { Champs = new string[0] } },
        { "chest.relier",       new TypeMsg() { Champs = new string[0], AccueilSeulement = true } },
        { "chest.delier",       new TypeMsg() { Champs = new string[0], AccueilSeulement = true } },
        { "chest.demander",     new TypeMsg() { Champs = new string[] { "url" }, CompteSeulement = true } },
        { "chest.enregistrer",  new TypeMsg() { Champs = new string[] { "url", "username", "password" }, CompteSeulement = true } },
        { "maj.verifier",       new TypeMsg() { Champs = new string[0], AccueilSeulement = true } }
    };

    /// <summary>
    /// Describes one message type: Champs lists the keys a message may carry besides "t" and "n".
    /// AccueilSeulement limits the type to the home role, and CompteSeulement limits it to an
    /// account role.
    /// </summary>
    private sealed class TypeMsg {
        public string[] Champs;
        public bool AccueilSeulement, CompteSeulement;
    }

    /// <summary>
    /// Validates one raw message and returns the JSON reply string. A reply that has no usable "n"
    /// is tagged -1. Past the checks, every exception thrown by Executer is reported as "donnees",
    /// so one bad request never ends the loop by itself.
    /// </summary>
    public static string Traiter(string brut, ConfigRelais cfg, RoleRelais role) {
        Dictionary<string, object> o;
        long n = -1;
        try {
            var js = new JavaScriptSerializer();
            // The serializer's length cap is tied to MessagerieNative.MaxEntree, which keeps the
            // input limit and the parse limit the same.
            js.MaxJsonLength = MessagerieNative.MaxEntree;
            // Caps nesting depth so that a deeply nested payload is refused at parse time. The
            // deepest legitimate value, the proxy object inside reglages.ecrire, stays well within
            // this limit.
            js.RecursionLimit = 4;
            o = js.DeserializeObject(brut) as Dictionary<string, object>;
        } catch (ArgumentException) { return Erreur(-1, "requete"); }
        catch (InvalidOperationException) { return Erreur(-1, "requete"); }
        // A valid JSON value that is not an object, such as an array or a number, is also rejected
        // here.
        if (o == null) return Erreur(-1, "requete");
        object nraw; object traw;
        // JavaScriptSerializer yields int only for whole numbers in int range, so a fractional,
        // negative or oversized "n" is refused with n = -1.
        if (!o.TryGetValue("n", out nraw) || !(nraw is int) || (int)nraw < 0) return Erreur(-1, "requete");
        n = (int)nraw;
        if (!o.TryGetValue("t", out traw) || !(traw is string)) return Erreur(n, "requete");
        string t = (string)traw;
        TypeMsg mt;
        // Unknown types are refused before any field or role is looked at.
        if (!Types.TryGetValue(t, out mt)) return Erreur(n, "requete");
        // Each extra key must appear in the type's Champs. For example,
        // {"t":"etat","n":1,"id":"x"} is refused, because etat allows no fields. Whether a listed
        // field is actually present is checked later, by each case in Executer.
        foreach (var ch in o.Keys) {
            if (ch == "t" || ch == "n") continue;
            if (Array.IndexOf<string>(mt.Champs, ch) < 0) return Erreur(n, "requete");
        }
        // The role check runs after the shape check, so a malformed message reports "requete"
        // rather than "role".
        if (mt.AccueilSeulement && !role.Accueil) return Erreur(n, "role");
        if (mt.CompteSeulement && role.Accueil) return Erreur(n, "role");
        try { return Executer(t, o, n, cfg, role); }
        catch (System.Security.Cryptography.CryptographicException) { return Erreur(n, "donnees"); }
        catch (InvalidDataException) { return Erreur(n, "donnees"); }
        catch (IOException) { return Erreur(n, "donnees"); }
        catch (UnauthorizedAccessException) { return Erreur(n, "donnees"); }
        catch (Exception) { return Erreur(n, "donnees"); }
    }

    /// <summary>
    /// The three fixed data files share the folder donnees under cfg.Racine. FichierCompte only has
    /// to exist for etat to report connecte.
    /// </summary>
    public static string FichierIndex(ConfigRelais cfg) { return Path.Combine(cfg.Racine, "donnees", "comptes.dpapi"); }
    public static string FichierChest(ConfigRelais cfg) { return Path.Combine(cfg.Racine, "donnees", "chest-lien.dpapi"); }
    public static string FichierCompte(ConfigRelais cfg) { return Path.Combine(cfg.Racine, "donnees", "compte.dpapi"); }

    // Une seule définition du format des fichiers.
    public static string FichierReglages(ConfigRelais cfg, string id) {
        // Refuses an id that fails Profils.IdValide before it is combined into a path. Inside
        // Executer, this ArgumentException is turned into "donnees" by Traiter.
        if (!Profils.IdValide(id)) throw new ArgumentException("id");
        return Path.Combine(cfg.Racine, "donnees", "comptes", id + ".dpapi");
    }
    public static string FichierInfos(ConfigRelais cfg, string id) {
        if (!Profils.IdValide(id)) throw new ArgumentException("id");
        return Path.Combine(cfg.Racine, "donnees", "comptes", id + ".infos.dpapi");
    }

    // Sans fichier, les réglages par défaut.
    public static ReglagesCompte LireReglages(ConfigRelais cfg, string id) {
        string fich = FichierReglages(cfg, id);
        // When no file exists, the defaults depend on whether the id is the home id "accueil".
        if (!File.Exists(fich)) return ReglagesCompte.ParDefaut(id == "accueil");
        return ReglagesCompte.DepuisJson(Encoding.UTF8.GetString(Coffre.Lire(fich, TypeCoffre.Reglages)));
    }

    // Le libellé du compte donné au chest, tronqué: le compte est celui du rôle,
    // pas un champ de la requête.
    private static string ContexteCompte(ConfigRelais cfg, string id) {
        // The label sent to the chest comes from the index entry. The label is used first, then
        // the address, and "Compte" when no entry is found.
        var idx = IndexComptes.Lire(FichierIndex(cfg));
        var e = idx == null ? null : idx.Trouver(id);
        string ctx = e == null ? "Compte" : (!string.IsNullOrEmpty(e.Libelle) ? e.Libelle : e.Adresse);
        // Truncates to 64 characters. For example, a 70-character label is sent as its first 64
        // characters.
        return ctx.Length <= 64 ? ctx : ctx.Substring(0, 64);
    }

    /// <summary>
    /// Runs one message that Traiter has already checked and returns its reply. Each case reads its
    /// own fields from d, because Traiter only checked which keys were allowed, not which were
    /// present.
    /// </summary>
    private static string Executer(string t, Dictionary<string, object> d, long n, ConfigRelais cfg, RoleRelais role) {
        var js = new JavaScriptSerializer();
        switch (t) {
            case "etat": {
                var o = new Dictionary<string, object>();
                o["role"] = role.Accueil ? "accueil" : "compte";
                // The home role has no account, so compte is sent as null and the index is not
                // read.
                if (role.Accueil) o["compte"] = null;
                else {
                    var cj = new Dictionary<string, object>();
                    cj["id"] = role.IdProfil;
                    var idx = IndexComptes.Lire(FichierIndex(cfg));
                    EntreeIndex ei = idx == null ? null : idx.Trouver(role.IdProfil);
                    cj["addr"] = ei == null ? null : ei.Adresse;
                    cj["label"] = ei == null ? null : ei.Libelle;
                    o["compte"] = cj;
                }
                // connecte only reflects whether the account file exists; its contents are not
                // read.
                o["connecte"] = File.Exists(FichierCompte(cfg));
                o["version"] = cfg.Version;
                o["firefoxVerifie"] = cfg.FirefoxVerifie;
                return Ok(n, js.Serialize(o));
            }
            case "comptes.lister": {
                return Ok(n, ListeComptes(cfg, js));
            }
            case "cle.oublier":
                // Delegates to Connexion.Oublier and always replies with an empty object; nothing
                // is returned from that call.
                Connexion.Oublier(cfg);
                return Ok(n, "{}");
            case "comptes.actualiser":
                return Actualiser(n, cfg, js);
            case "cle.importer": {
                // DemanderCle is an optional callback: without it the relay answers
                // "indisponible". A null result from it means the user cancelled.
                if (cfg.DemanderCle == null) return Erreur(n, "indisponible");
                CleAnalysee cle;
                try { cle = cfg.DemanderCle(); }
                catch (ErreurCle) { return Erreur(n, "format"); }
                if (cle == null) return Erreur(n, "annule");
                try { Connexion.Importer(cfg, cle); }
                catch (InvalidDataException) { return Erreur(n, "donnees"); }
                // Actualisation complète, pas un simple listage.
                return Actualiser(n, cfg, js);
            }
            case "reglages.lire":
            case "reglages.ecrire": {
                bool ecrire = t == "reglages.ecrire";
                // With exigeIndex true, the home role may name "accueil" or any indexed account,
                // while an account role may only name itself.
                string id = IdDemande(d, cfg, role, true);
                // IdErreur picks the code again from the same inputs, so the reply says why
                // IdDemande returned null.
                if (id == null) return Erreur(n, IdErreur(d, role));
                // Writing starts from the stored or default settings, so any field left out of the
                // request keeps its current value.
                var rg = LireReglages(cfg, id);
                if (ecrire) {
                    object v;
                    if (d.TryGetValue("niveau", out v)) {
                        string niv = v as string;
                        // NiveauValide also handles a non-string niveau, which arrives here as
                        // null after the as-cast.
                        if (!ReglagesCompte.NiveauValide(niv)) return Erreur(n, "valeur");
                        rg.Niveau = niv;
                    }
                    if (d.TryGetValue("effacerFermeture", out v)) {
                        if (!(v is bool)) return Erreur(n, "valeur");
                        rg.EffacerFermeture = (bool)v;
                    }
                    if (d.TryGetValue("proxy", out v)) {
                        if (v == null) rg.Proxy = null;
                        else {
                            var mp = v as Dictionary<string, object>;
                            if (mp == null) return Erreur(n, "valeur");
                            // Any key in the proxy object outside the five known names makes the
                            // whole write fail with "valeur".
                            foreach (var k in mp.Keys) if (k != "type" && k != "hote" && k != "port" && k != "utilisateur" && k != "motDePasse") return Erreur(n, "valeur");
                            object pv;
                            // port is required and must be a whole number in int range, while the
                            // other proxy fields are optional.
                            if (!mp.TryGetValue("port", out pv) || !(pv is int)) return Erreur(n, "valeur");
                            string ancienMotDePasse = (rg.Proxy == null ? null : rg.Proxy.MotDePasse);
                            // motDePasse absent = on garde celui d'avant tant
                            // qu'un identifiant reste. Sans identifiant, il
                            // est effacé.
                            var p = new ProxyCompte {
                                Type = mp.ContainsKey("type") ? mp["type"] as string : null,
                                Hote = mp.ContainsKey("hote") ? mp["hote"] as string : null,
                                Port = (int)pv,
                                Utilisateur = mp.ContainsKey("utilisateur") ? mp["utilisateur"] as string : null
                            };
                            // A motDePasse given explicitly, even null, replaces the old one. For
                            // example, with a stored proxy of user "a" and password "x", sending
                            // {port:8080,utilisateur:"a"} keeps "x", while sending {port:8080}
                            // clears it.
                            if (mp.ContainsKey("motDePasse")) p.MotDePasse = mp["motDePasse"] as string;
                            else p.MotDePasse = p.Utilisateur == null ? null : ancienMotDePasse;
                            rg.Proxy = p;
                        }
                    }
                    // Valider checks the settings as a whole. A failure there is reported as
                    // "valeur" and nothing is written to disk.
                    try { rg.Valider(); }
                    catch (ArgumentException) { return Erreur(n, "valeur"); }
                    Coffre.Ecrire(FichierReglages(cfg, id), Encoding.UTF8.GetBytes(rg.VersJson()), TypeCoffre.Reglages);
                    var o2 = new Dictionary<string, object>();
                    // The reply only tells the caller whether the profile is open now, so the
                    // extension can offer a restart; the relay restarts nothing here.
                    o2["relancerNecessaire"] = Profils.Ouvert(cfg.Racine, id);
                    return Ok(n, js.Serialize(o2));
                }
                var o = new Dictionary<string, object>();
                o["niveau"] = rg.Niveau;
                o["effacerFermeture"] = rg.EffacerFermeture;
                if (rg.Proxy == null) o["proxy"] = null;
                else {
                    var p = new Dictionary<string, object>();
                    p["type"] = rg.Proxy.Type;
                    p["hote"] = rg.Proxy.Hote;
                    p["port"] = rg.Proxy.Port;
                    p["utilisateur"] = rg.Proxy.Utilisateur;
                    // The read reply exposes only whether a proxy password is set, never the
                    // password itself. proxy.identifiants is the only way to get it back.
                    p["motDePasseDefini"] = rg.Proxy.MotDePasse != null;
                    o["proxy"] = p;
                }
                return Ok(n, js.Serialize(o));
            }
            case "proxy.identifiants": {
                // Pour le compte seul: l'identifiant et le mot de passe de son proxy.
                var rg = LireReglages(cfg, role.IdProfil);
                // With no proxy or no proxy user, the ok payload is the JSON literal null rather
                // than an object.
                if (rg.Proxy == null || rg.Proxy.Utilisateur == null) return Ok(n, "null");
                var o = new Dictionary<string, object>();
                o["utilisateur"] = rg.Proxy.Utilisateur;
                o["motDePasse"] = rg.Proxy.MotDePasse;
                return Ok(n, js.Serialize(o));
            }
            case "infos.lire": {
                string erreur;
                // IdInfos resolves which account's infos are meant and gives the error code when
                // none applies.
                string id = IdInfos(d, cfg, role, out erreur);
                if (id == null) return Erreur(n, erreur);
                string fich = FichierInfos(cfg, id);
                // The decrypted file is inserted as-is into the reply. This relies on infos.ecrire
                // storing only JSON that InfosCompte.Valider returned.
                string infos = File.Exists(fich) ? Encoding.UTF8.GetString(Coffre.Lire(fich, TypeCoffre.Infos)) : "null";
                return Ok(n, "{\"infos\":" + infos + "}");
            }
            case "infos.ecrire": {
                object v;
                // infos must be present, but it may be null.
                if (!d.TryGetValue("infos", out v)) return Erreur(n, "requete");
                string erreur;
                string id = IdInfos(d, cfg, role, out erreur);
                if (id == null) return Erreur(n, erreur);
                string fich = FichierInfos(cfg, id);
                if (v == null) {
                    // null retire les infos.
                    if (File.Exists(fich)) File.Delete(fich);
                    return Ok(n, "{\"infos\":null}");
                }
                var mp = v as Dictionary<string, object>;
                // A non-object value becomes null after the cast, and Valider returns null for
                // anything it refuses, which leads to "valeur".
                string json = InfosCompte.Valider(mp);
                if (json == null) return Erreur(n, "valeur");
                Coffre.Ecrire(fich, Encoding.UTF8.GetBytes(json), TypeCoffre.Infos);
                return Ok(n, "{\"infos\":" + json + "}");
            }
            case "fenetre.relancer":
                if (cfg.Relancer == null) return Erreur(n, "indisponible");
                // The restart request always targets the caller's own profile id, not an id from
                // the message.
                cfg.Relancer(role.IdProfil);
                return Ok(n, "{}");
            case "chest.etat": {
                if (cfg.Chest == null) return Erreur(n, "indisponible");
                var o = new Dictionary<string, object>();
                // Translates the chest's status code for the extension. Both "ok" and "rate" map
                // to "ouvert", and any code not listed here maps to "occupe".
                switch (cfg.Chest().Etat().Code) {
                    case "ok": case "rate": o["etat"] = "ouvert"; break;
                    case "locked": o["etat"] = "locked"; break;
                    case "absent": o["etat"] = "absent"; break;
                    case "non-relie": o["etat"] = "non-relie"; break;
                    default: o["etat"] = "occupe"; break;
                }
                return Ok(n, js.Serialize(o));
            }
            case "chest.delier": {
                // Lien seulement, jamais le secret.
                if (File.Exists(FichierChest(cfg))) File.Delete(FichierChest(cfg));
                return Ok(n, "{}");
            }
            case "chest.relier": {
                // Both the chest factory and the secret prompt must be configured. A null secret
                // means the user cancelled.
                if (cfg.Chest == null || cfg.DemanderSecret == null) return Erreur(n, "indisponible");
                string sec = cfg.DemanderSecret();
                if (sec == null) return Erreur(n, "annule");
                var r = cfg.Chest().Appairer(sec);
                // Any pairing code other than "ok" is passed through unchanged as the error code.
                if (r.Code != "ok") return Erreur(n, r.Code);
                return Ok(n, "{}");
            }
            case "chest.demander": {
                if (cfg.Chest == null) return Erreur(n, "indisponible");
                // The url field is reduced to an origin by OrigineChest.Depuis, and a null origin
                // is refused before the chest is called.
                string org = OrigineChest.Depuis(d.ContainsKey("url") ? d["url"] as string : null);
                if (org == null) return Erreur(n, "origine");
                var r = cfg.Chest().Demander(org, ContexteCompte(cfg, role.IdProfil));
                // Only the "login" code carries credentials; every other code is passed through as
                // the error.
                if (r.Code != "login") return Erreur(n, r.Code);
                var o = new Dictionary<string, object>();
                o["origine"] = r.Origine;
                o["username"] = r.Username;
                o["password"] = r.Password;
                // The reply string is built first, and then the password reference on the result
                // is cleared.
                string resultat = Ok(n, js.Serialize(o));
                // Le mot de passe n'est plus gardé une fois la réponse formée.
                r.Password = null;
                return resultat;
            }
            case "chest.enregistrer": {
                if (cfg.Chest == null) return Erreur(n, "indisponible");
                string org = OrigineChest.Depuis(d.ContainsKey("url") ? d["url"] as string : null);
                if (org == null) return Erreur(n, "origine");
                var r = cfg.Chest().Enregistrer(
                    org,
                    ContexteCompte(cfg, role.IdProfil),
                    d.ContainsKey("username") ? d["username"] as string : null,
                    d.ContainsKey("password") ? d["password"] as string : null);
                // Only "saved" counts as success; every other code from the chest becomes the
                // error.
                if (r.Code != "saved") return Erreur(n, r.Code);
                return Ok(n, "{}");
            }
            case "maj.verifier": {
                // L'URL de la configuration, sinon celle par défaut.
                try {
                    // The update check uses a 15-second value, the embedded public key
                    // coordinates, and cfg.HttpLocal.
                    var r = MajClient.Verifier(cfg.UrlMaj ?? "https://talranor.example/download/search/",
                        cfg.Version, ClePubliqueMaj.X, ClePubliqueMaj.Y, 15, cfg.HttpLocal);
                    // The state and version are placed into the JSON text without escaping.
                    return Ok(n, "{\"etat\":\"" + r.Etat + "\",\"version\":\"" + r.Version + "\"}");
                } catch (ErreurMaj e) { return Erreur(n, e.Code); }
            }
            case "compte.ouvrir": {
                object v;
                // The home id "accueil" can never be opened this way; the id must name a real
                // account.
                if (!d.TryGetValue("id", out v) || !(v is string) || !Profils.IdValide((string)v) || (string)v == "accueil") return Erreur(n, "requete");
                string id = (string)v;
                var idx = IndexComptes.Lire(FichierIndex(cfg));
                // The index is read again here, so an account that has been removed since the last
                // listing gets "inconnu".
                if (idx == null || idx.Trouver(id) == null) return Erreur(n, "inconnu");
                if (cfg.Modeles == null) return Erreur(n, "indisponible");
                try {
                    // The account is opened with its current settings, falling back to the
                    // defaults if it has none.
                    Ouverture.Ouvrir(cfg, id, cfg.Modeles, LireReglages(cfg, id), false, 0);
                } catch (RefusInstallation) { return Erreur(n, "indisponible"); }
                return Ok(n, "{}");
            }
            case "compte.supprimerDonnees": {
                // Le profil doit être fermé; seules les données de ce compte
                // (profil, réglages, infos) sont supprimées.
                object v;
                if (!d.TryGetValue("id", out v) || !(v is string) || !Profils.IdValide((string)v) || (string)v == "accueil") return Erreur(n, "requete");
                string id = (string)v;
                var idx = IndexComptes.Lire(FichierIndex(cfg));
                if (idx == null || idx.Trouver(id) == null) return Erreur(n, "inconnu");
                // An open profile is refused before anything is deleted, so files in use are never
                // removed.
                if (Profils.Ouvert(cfg.Racine, id)) return Erreur(n, "indisponible");
                try {
                    string dos = Profils.Dossier(cfg.Racine, id);
                    if (Directory.Exists(dos)) Directory.Delete(dos, true);
                    // After the profile folder, the settings file and the infos file are removed
                    // too. Missing files are skipped, so running the request twice still succeeds.
                    foreach (string p in new[] { FichierReglages(cfg, id), FichierInfos(cfg, id) })
                        if (File.Exists(p)) File.Delete(p);
                }
                catch (IOException) { return Erreur(n, "donnees"); }
                catch (UnauthorizedAccessException) { return Erreur(n, "donnees"); }
                return Ok(n, "{}");
            }
            default:
                return Erreur(n, "indisponible");
        }
    }

    /// <summary>
    /// Builds the account list from the index and adds whether each profile is open right now. If
    /// there is no index, the list is empty rather than an error.
    /// </summary>
    private static string ListeComptes(ConfigRelais cfg, JavaScriptSerializer js) {
        var comptes = new List<object>();
        var idx = IndexComptes.Lire(FichierIndex(cfg));
        if (idx != null) foreach (var e in idx.Comptes) {
            var c = new Dictionary<string, object>();
            c["id"] = e.Id; c["addr"] = e.Adresse; c["label"] = e.Libelle;
            c["ouvert"] = Profils.Ouvert(cfg.Racine, e.Id);
            c["absent"] = e.Absent;
            comptes.Add(c);
        }
        var o = new Dictionary<string, object>();
        o["comptes"] = comptes;
        return js.Serialize(o);
    }

    /// <summary>
    /// Refreshes accounts from the mail service, then lists them. cfg.UrlMail replaces the default
    /// endpoint when it is set.
    /// </summary>
    private static string Actualiser(long n, ConfigRelais cfg, JavaScriptSerializer js) {
        try { Connexion.Actualiser(cfg, cfg.UrlMail ?? "https://mx.talranor.example/api/mail/v1/", cfg.HttpLocal); }
        catch (ErreurMail e) {
            switch (e.Code) {
                // This code is not treated as a failure; the accounts already in the index are
                // still listed.
                case "aucun-repertoire": break;                 // on liste ce qui existe
                case "reseau": return Erreur(n, "reseau");
                // When the service reports that the user is not connected, the reply code is
                // "inconnu".
                case "pas-connecte": return Erreur(n, "inconnu");
                default: return Erreur(n, "donnees");
            }
        }
        return Ok(n, ListeComptes(cfg, js));
    }

    // Le compte demandé: un profil de compte ne désigne que le sien; l'accueil
    // désigne "accueil" ou un compte de l'index.
    private static string IdDemande(Dictionary<string, object> d, ConfigRelais cfg, RoleRelais role, bool exigeIndex) {
        object v;
        // A missing id, an id that is not a string, and an invalid id all return null, and
        // IdErreur then reports "requete".
        if (!d.TryGetValue("id", out v)) return null;
        string id = v as string;
        if (id == null || !Profils.IdValide(id)) return null;
        if (!role.Accueil) return id == role.IdProfil ? id : null;
        // With exigeIndex false, the home role may name any valid id without checking the index.
        if (id == "accueil" || !exigeIndex) return id;
        var idx = IndexComptes.Lire(FichierIndex(cfg));
        if (idx == null || idx.Trouver(id) == null) return null;
        return id;
    }
    /// <summary>
    /// Unlike IdDemande, an account role may leave out id and then gets its own profile. The home
    /// role must give an id that is in the index. The id "accueil" skips the index read, so the
    /// home role gets "inconnu" for it.
    /// </summary>
    private static string IdInfos(Dictionary<string, object> d, ConfigRelais cfg, RoleRelais role, out string erreur) {
        erreur = null;
        object v;
        bool donne = d.TryGetValue("id", out v);
        // A given id that is not a string or fails IdValide is refused before any role logic runs.
        if (donne && !(v is string && Profils.IdValide((string)v))) { erreur = "requete"; return null; }
        if (!role.Accueil) {
            if (donne && (string)v != role.IdProfil) { erreur = "role"; return null; }
            return role.IdProfil;
        }
        if (!donne) { erreur = "requete"; return null; }
        string id = (string)v;
        var idx = id == "accueil" ? null : IndexComptes.Lire(FichierIndex(cfg));
        if (idx == null || idx.Trouver(id) == null) { erreur = "inconnu"; return null; }
        return id;
    }
    /// <summary>
    /// Follows the same order of checks as IdDemande. For example, an account role that sends
    /// another valid id gets "role", while the home role sending an id missing from the index gets
    /// "inconnu".
    /// </summary>
    private static string IdErreur(Dictionary<string, object> d, RoleRelais role) {
        object v;
        return !d.TryGetValue("id", out v) || !(v is string && Profils.IdValide((string)v)) ? "requete"
            : !role.Accueil ? "role" : "inconnu";
    }

    /// <summary>
    /// objet must already be serialized JSON; it is placed after "ok": with no quoting.
    /// </summary>
    private static string Ok(long n, string objet) { return "{\"n\":" + n + ",\"ok\":" + objet + "}"; }
    /// <summary>
    /// Error codes are always short fixed words or codes from services, and they are placed between
    /// quotes.
    /// </summary>
    private static string Erreur(long n, string code) { return "{\"n\":" + n + ",\"err\":\"" + code + "\"}"; }

    // --- Identité du port --------------------------------------------------
    // Le processus parent est celui qui a lancé ce module: Firefox. Tout échec
    // d'identité donne null.

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    /// <summary>
    /// Process32FirstW and Process32NextW walk the snapshot, and dwSize must be set before the
    /// first call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snap, ref ProcessEntry32 pe);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snap, ref ProcessEntry32 pe);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder name, ref int size);

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout. szExeFile is a fixed buffer of 260 UTF-16
    /// characters, so the struct size matches what the API expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32 {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    /// <summary>
    /// Finds the parent process id by scanning a snapshot of all processes. Returns -1 when the
    /// snapshot cannot be taken or the pid is not found, and closes the snapshot handle on every
    /// path.
    /// </summary>
    public static int PidParent(int pid) {
        IntPtr snap = CreateToolhelp32Snapshot(2, 0);
        // CreateToolhelp32Snapshot signals failure with the invalid handle value -1, not zero.
        if (snap == new IntPtr(-1)) return -1;
        try {
            var pe = new ProcessEntry32();
            pe.dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
            if (!Process32FirstW(snap, ref pe)) return -1;
            do { if ((int)pe.th32ProcessID == pid) return (int)pe.th32ParentProcessID; } while (Process32NextW(snap, ref pe));
            return -1;
        } finally { CloseHandle(snap); }
    }

    /// <summary>
    /// Opens the process with only the limited query right and returns its full image path. Returns
    /// null if the process cannot be opened or the query fails.
    /// </summary>
    public static string ImageProcessus(int pid) {
        const uint LIMITED = 0x1000;
        IntPtr h = OpenProcess(LIMITED, false, (uint)pid);
        if (h == IntPtr.Zero) return null;
        try {
            var sb = new StringBuilder(1024);
            // taille is passed as the buffer capacity in characters; the API writes back the
            // actual length.
            int taille = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref taille) ? sb.ToString() : null;
        } finally { CloseHandle(h); }
    }

    /// <summary>
    /// Reads the command line through WMI and returns the first matching process's value. Returns
    /// null when no process has that id.
    /// </summary>
    public static string LigneDeCommande(int pid) {
        using (var ms = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid)) {
            foreach (ManagementObject mo in ms.Get()) return mo["CommandLine"] as string;
        }
        return null;
    }

    // Le paramètre -profile de la ligne de commande. Un seul: ambigu sinon.
    // Le chemin peut être entre guillemets ou non.
    public static string ArgumentProfil(string ligne) {
        if (ligne == null) return null;
        // Matches -profile or --profile at the start or after whitespace, followed by a quoted
        // path or a token with no spaces. For example, firefox.exe --Profile "C:\R\profils\abc"
        // yields C:\R\profils\abc.
        var m = Regex.Matches(ligne, @"(?:^|\s)-{1,2}profile\s+(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);
        // Zero matches, or two or more, give null, so a command line with a repeated -profile is
        // refused.
        if (m.Count != 1) return null;
        return m[0].Groups[1].Success ? m[0].Groups[1].Value : m[0].Groups[2].Value;
    }

    // Comparaison de chemins NORMALISÉS: '/' et '\' sont la même séparatrice,
    // une mise en forme du lanceur n'est pas une divergence d'installation.
    private static bool MemeChemin(string a, string b) {
        if (a == null || b == null) return false;
        // GetFullPath turns '/' into '\' and resolves relative parts, and the trailing backslash
        // is removed. This makes C:/R/x/ and c:\r\x count as the same path.
        return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    // Rôle du processus, ou null si une pièce d'identité manque.
    public static RoleRelais Identifier(string[] args, ConfigRelais cfg, int pidMoi) {
        // Returns a role only when every check below passes, and returns null at the first one
        // that fails. args[0] must be this install's manifest path.
        if (args == null || args.Length < 1 || !MemeChemin(args[0], cfg.Manifeste)) return null;
        // L'identifiant d'extension donné par le navigateur doit être le nôtre.
        if (args.Length >= 2 && args[1] != cfg.IdExtension) return null;
        // Le parent direct doit être notre firefox.exe.
        int pidParent = PidParent(pidMoi);
        // A pid of zero or less, including the -1 from PidParent on failure, ends the
        // identification.
        if (pidParent <= 0) return null;
        if (!MemeChemin(ImageProcessus(pidParent), cfg.FirefoxExe)) return null;
        // -profile, sans la casse.
        string p = ArgumentProfil(LigneDeCommande(pidParent));
        if (p == null) return null;
        // Le profil doit être le NÔTRE: notre dossier, un dossier de profil valide.
        string dprofils = Path.Combine(cfg.Racine, "profils");
        // The profile's parent folder must be Racine\profils. For example, C:\R\profils\abc\ gives
        // C:\R\profils as the parent and abc as the id.
        string attendu = Path.GetDirectoryName(Path.GetFullPath(p).TrimEnd('\\'));
        if (!MemeChemin(attendu, dprofils)) return null;
        string id = Path.GetFileName(Path.GetFullPath(p).TrimEnd('\\'));
        if (!Profils.IdValide(id)) return null;
        // Le profil doit être ouvert.
        if (!Profils.Ouvert(cfg.Racine, id)) return null;
        return new RoleRelais { IdProfil = id };
    }

}
}
