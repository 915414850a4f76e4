using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TelmeNex {

// Démarrage. Sans argument: réparation de l'installation puis fenêtre
// d'accueil. Lancé par Firefox (manifeste, id d'extension): relais natif.
public static class Lanceur {
    public const string IdExtension = "telmenex@talranor.top";
    // Attente de la fermeture du profil avant de le rouvrir (fenetre.relancer).
    public const int DelaiRelance = 60;

    /// <summary>
    /// Single-threaded apartment because the process shows Windows Forms windows: the message box
    /// and the key and secret prompts.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) {
        string racine = Path.GetDirectoryName(typeof(Lanceur).Assembly.Location);
        ConfigRelais cfg = Configuration(racine, ConfigurationManager.AppSettings);
        // Any argument means Firefox started the program as its native host, so stdin and stdout
        // carry the messages.
        if (args.Length > 0) {
            RoleRelais role;
            // Sans identité, aucun message n'est lu.
            try { role = Relais.Identifier(args, cfg, Process.GetCurrentProcess().Id); }
            catch (Exception) { role = null; }
            // Exit code 1 before reading anything when the caller is not identified, including
            // when identification throws.
            if (role == null) return 1;
            return Relais.Boucle(Console.OpenStandardInput(), Console.OpenStandardOutput(), cfg, role);
        }
        try {
            // Repair runs before the welcome window opens; a failure in either reaches the message
            // box and gives exit code 1.
            Installation.Reparer(racine, typeof(Lanceur).Assembly.Location, Path.Combine(racine, "paquet"), EmpreintesApp.Table,
                File.ReadAllText(Path.Combine(DossierModeles(), "policies.json")),
                Installation.CleNativeProduction, FirefoxInstallation.BinaireVerifie,
                () => Installation.InstallerFirefox(racine, SourceFirefox.Url, SourceFirefox.Taille, SourceFirefox.Sha256, 600, false));
            Ouverture.Ouvrir(cfg, "accueil", cfg.Modeles, Relais.LireReglages(cfg, "accueil"), false, 0);
            return 0;
        } catch (Exception e) {
            MessageBox.Show(e.Message, "TelmeNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // La configuration du relais pour une racine. Un paramètre absent garde la
    // valeur du code (UrlMail, UrlMaj: celles de production).
    public static ConfigRelais Configuration(string racine, NameValueCollection parametres) {
        // A parameter missing from the collection leaves UrlMail or UrlMaj null; HttpLocal is true
        // only for the text "true", in any case.
        var cfg = new ConfigRelais {
            Manifeste = Installation.Manifeste(racine),
            IdExtension = IdExtension,
            FirefoxExe = Installation.ExeFirefox(racine),
            Racine = racine,
            Version = typeof(Lanceur).Assembly.GetName().Version.ToString(3),
            EmpreintesApp = EmpreintesApp.Table,
            UrlMail = parametres["UrlMail"],
            UrlMaj = parametres["UrlMaj"],
            HttpLocal = string.Equals(parametres["HttpLocal"], "true", StringComparison.OrdinalIgnoreCase),
            DemanderCle = FenetreCle.Demander,
            DemanderSecret = FenetreSecret.Demander,
            Modeles = LireModeles()
        };
        // A PortChest value that is not an integer makes int.Parse throw, so no configuration is
        // returned.
        int port = parametres["PortChest"] == null ? ClientChest.PortDefaut : int.Parse(parametres["PortChest"]);
        // Each call builds a new client, always on the port read above.
        cfg.Chest = () => new ClientChest(Relais.FichierChest(cfg), port);
        // La réponse part tout de suite; le profil est rouvert une fois fermé,
        // même si la boucle de messages est finie (fil de premier plan).
        cfg.Relancer = id => new Thread(() => {
            // Errors are swallowed because an unhandled exception on this thread would end the
            // whole process.
            try { Ouverture.Ouvrir(cfg, id, cfg.Modeles, Relais.LireReglages(cfg, id), true, DelaiRelance); }
            catch (Exception) { }
        }).Start();
        // Checked once, when the configuration is built, not at each use.
        cfg.FirefoxVerifie = FirefoxInstallation.BinaireVerifie(cfg.FirefoxExe);
        return cfg;
    }

    private static string DossierModeles() {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modeles");
    }

    // Null si un modèle manque: compte.ouvrir répond alors "indisponible".
    private static UserJs.Modeles LireModeles() {
        string d = DossierModeles();
        string[] f = { Path.Combine(d, "base.js"), Path.Combine(d, "plus-sur.js"), Path.Combine(d, "le-plus-sur.js") };
        // All three templates or none: one missing file is enough to return null.
        foreach (string p in f) if (!File.Exists(p)) return null;
        return new UserJs.Modeles { Base = File.ReadAllText(f[0]), PlusSur = File.ReadAllText(f[1]), LePlusSur = File.ReadAllText(f[2]) };
    }
}
}
