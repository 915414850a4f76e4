/*
 * Opens the Firefox profile of one id. It can first wait for a running copy of that profile to
 * close, then rewrites the profile's user.js from the templates and the account settings, starts
 * firefox.exe on that profile folder and returns the process id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TelmeNex {

// Ouverture d'un profil: user.js réécrit depuis les réglages du compte, puis
// firefox.exe avec un seul -profile (Relais.Identifier le relit).
public static class Ouverture {
    public static ResultatOuverture Ouvrir(ConfigRelais cfg, string id, UserJs.Modeles modeles,
                                           ReglagesCompte reglages, bool attendreFermeture, int delaiSecondes) {
        if (!File.Exists(cfg.FirefoxExe)) throw new RefusInstallation("Firefox n'est pas installe");
        // Polls every 250 ms until the profile lock is released or delaiSecondes have passed; if
        // the profile is still open, it returns occupe without writing or launching anything.
        if (attendreFermeture) {
            DateTime fin = DateTime.UtcNow.AddSeconds(delaiSecondes);
            while (Profils.Ouvert(cfg.Racine, id) && DateTime.UtcNow < fin) Thread.Sleep(250);
            if (Profils.Ouvert(cfg.Racine, id)) return new ResultatOuverture { Etat = "occupe" };
        }
        string dossier = Profils.Dossier(cfg.Racine, id);
        // user.js is replaced before launch, in UTF-8 without a byte order mark.
        Coffre.EcrireAtomique(Path.Combine(dossier, "user.js"),
            new UTF8Encoding(false).GetBytes(UserJs.Assembler(modeles, reglages)));
        var demarrage = new ProcessStartInfo(cfg.FirefoxExe, "-profile \"" + dossier + "\"") { UseShellExecute = false };
        using (var p = Process.Start(demarrage))
            return new ResultatOuverture { Etat = "ouvert", Pid = p.Id };
    }
}
}
