/*
 * Sets up a portable Firefox under a root folder. The installer is downloaded and extracted into
 * firefox\core, and private_browsing.exe is removed. Policy rules are written, extension XPIs are
 * copied into app after hash and signature checks, and a native messaging manifest is registered
 * under HKCU. The path helpers fix the layout that every other step uses. Reparer runs the steps
 * in a required order: Firefox must exist before PoserRegles, which throws otherwise, and then
 * extensions and the native host follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace TelmeNex
{
    /// <summary>
    /// Installation du navigateur portable : Firefox dans firefox\core, extensions verifiees
    /// (empreinte sha256 + signature Mozilla) dans app, regles posees, messagerie native
    /// enregistree sous HKCU.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// Default HKCU subkey for PoserNatif, LireNatif and RetirerNatif, placed under Mozilla's
        /// NativeMessagingHosts key.
        /// </summary>
        public const string CleNativeProduction = "Software\\Mozilla\\NativeMessagingHosts\\telmenex";

        /// <summary>
        /// SignatureMozillaPresente returns true only when every one of these entries is in the
        /// archive; names are matched ignoring case.
        /// </summary>
        private static readonly string[] EntreesSignatureMozilla =
        {
            "META-INF/mozilla.rsa", "META-INF/mozilla.sf", "META-INF/manifest.mf",
            "META-INF/cose.sig", "META-INF/cose.manifest"
        };

        public static string DossierFirefox(string racine) { return Path.Combine(racine, "firefox", "core"); }

        public static string ExeFirefox(string racine) { return Path.Combine(DossierFirefox(racine), "firefox.exe"); }

        public static string DossierApp(string racine) { return Path.Combine(racine, "app"); }

        public static string Manifeste(string racine) { return Path.Combine(racine, "telmenex.json"); }

        /// <summary>Vrai si l'archive XPI porte toutes les entrees de signature Mozilla.</summary>
        public static bool SignatureMozillaPresente(string cheminXpi)
        {
            // A missing, locked or corrupt archive gives false instead of an exception, so
            // PoserApp reports it as an unsigned extension.
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(cheminXpi))
                {
                    // FullName keeps the folder prefix, which is why the required names include
                    // META-INF/; the set turns each required name into one lookup.
                    HashSet<string> noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entree in zip.Entries) noms.Add(entree.FullName);
                    foreach (string requise in EntreesSignatureMozilla)
                        if (!noms.Contains(requise)) return false;
                    return true;
                }
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>Retire private_browsing.exe ; vrai s'il etait present.</summary>
        public static bool RetirerExesInutiles(string dossierFirefoxCore)
        {
            string exe = Path.Combine(dossierFirefoxCore, "private_browsing.exe");
            // Absence is not an error: false lets Reparer record an action only when something was
            // actually removed.
            if (!File.Exists(exe)) return false;
            try
            {
                // Attributes are cleared first so a read-only copy can still be deleted; any
                // failure becomes RefusInstallation, so installation stops with a typed refusal.
                File.SetAttributes(exe, FileAttributes.Normal);
                File.Delete(exe);
            }
            catch (IOException) { throw new RefusInstallation("private_browsing.exe n'a pas pu etre retire"); }
            catch (UnauthorizedAccessException) { throw new RefusInstallation("private_browsing.exe n'a pas pu etre retire"); }
            return true;
        }

        /// <summary>Copie les extensions (nom -> {chemin source, sha256}) dans app, verifiees
        /// avant et apres copie ; rend nom -> sha256 en minuscules.</summary>
        public static Dictionary<string, string> PoserApp(string racine, Dictionary<string, string[]> sources,
            bool exigerSignature = true)
        {
            Dictionary<string, string> posees = new Dictionary<string, string>();
            string dossier = DossierApp(racine);
            // Created up front so the first copy has a target; files already in app are left alone
            // unless one is overwritten by name.
            Directory.CreateDirectory(dossier);
            foreach (KeyValuePair<string, string[]> source in sources)
            {
                string nom = source.Key;
                // Each value is read as [source path, expected sha256]; an array with fewer than
                // two elements throws IndexOutOfRangeException.
                string chemin = source.Value[0];
                string empreinte = source.Value[1];
                // The name becomes a file name inside app, so separators and ':' are refused to
                // keep it in that folder; the .xpi suffix is checked case-sensitively, so X.XPI is
                // refused.
                if (nom.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0 || !nom.EndsWith(".xpi", StringComparison.Ordinal))
                    throw new RefusInstallation("nom de fichier d'extension refuse : " + nom);
                // Compared ignoring case, so an upper-case expected hex string still matches the
                // computed hash.
                if (!string.Equals(FirefoxInstallation.Sha256Fichier(chemin), empreinte, StringComparison.OrdinalIgnoreCase))
                    throw new RefusInstallation("extension differente de l'empreinte attendue : " + nom);
                // The caller can turn this check off; with it on, an XPI lacking any signature
                // entry is refused before anything is written.
                if (exigerSignature && !SignatureMozillaPresente(chemin))
                    throw new RefusInstallation("extension sans signature Mozilla (Firefox la refuserait) : " + nom);
                string cible = Path.Combine(dossier, nom);
                Coffre.EcrireAtomique(cible, File.ReadAllBytes(chemin));
                // Hashed again from disk after the atomic write, to catch a copy that differs from
                // its source.
                if (!string.Equals(FirefoxInstallation.Sha256Fichier(cible), empreinte, StringComparison.OrdinalIgnoreCase))
                    throw new RefusInstallation("copie alteree : " + nom);
                // Stored in lower case so callers get one form whatever case was supplied.
                // Extensions copied before a failing one stay in app; the exception only stops the
                // rest.
                posees[nom] = empreinte.ToLowerInvariant();
            }
            return posees;
        }

        /// <summary>Ecrit le manifeste de messagerie native et l'enregistre sous HKCU.</summary>
        public static void PoserNatif(string racine, string exeLanceur, string sousCle)
        {
            string manifeste = Manifeste(racine);
            // The manifest file is written before the registry points at it.
            Distribution.PoserManifesteNatif(exeLanceur, manifeste);
            // CreateSubKey opens or creates the key. The default (unnamed) value gets the absolute
            // manifest path, so a relative racine is resolved against the current directory at
            // this moment.
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(sousCle))
                cle.SetValue("", Path.GetFullPath(manifeste), RegistryValueKind.String);
        }

        public static void RetirerNatif(string sousCle)
        {
            // false: a missing key is not an error, so removal can be repeated.
            Registry.CurrentUser.DeleteSubKeyTree(sousCle, false);
        }

        public static string LireNatif(string sousCle)
        {
            // null when the key does not exist or its default value is not a string.
            using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(sousCle))
                return cle == null ? null : cle.GetValue("") as string;
        }

        /// <summary>Telecharge et extrait Firefox ; en cas d'echec le dossier firefox est retire,
        /// l'installeur telecharge est toujours efface.</summary>
        public static string InstallerFirefox(string racine, string url, long taille, string sha256,
            int delaiSecondes, bool permettreHttpLocal)
        {
            string telechargements = Path.Combine(racine, "telechargements");
            Directory.CreateDirectory(telechargements);
            // Fixed installer name in telechargements; the finally block below removes it on every
            // exit.
            string installeur = Path.Combine(telechargements, "Firefox Setup.exe");
            string dossierFirefox = Path.Combine(racine, "firefox");
            try
            {
                // The expected size and sha256 go to the download, and the hash goes to extraction
                // too; Extraire returns the core folder.
                FirefoxInstallation.Telecharger(url, taille, sha256, installeur, delaiSecondes, permettreHttpLocal);
                string core = FirefoxInstallation.Extraire(installeur, dossierFirefox, sha256);
                // A refusal here still goes through the cleanup below.
                RetirerExesInutiles(core);
                return core;
            }
            catch (Exception)
            {
                // The whole firefox folder, not only core, is deleted so a partial extraction does
                // not stay in place; cleanup errors are swallowed so the original exception is the
                // one rethrown.
                try { if (Directory.Exists(dossierFirefox)) Directory.Delete(dossierFirefox, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
            finally
            {
                // Runs on success and on failure alike.
                try { if (File.Exists(installeur)) File.Delete(installeur); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Rejoue toutes les etapes d'installation ; rend la liste des actions faites.</summary>
        public static List<string> Reparer(string racine, string exeLanceur, string dossierPaquet,
            Dictionary<string, string> empreintes, string modelePolicies, string cleNative,
            Func<string, bool> firefoxVerifie, Func<string> installerFirefox, bool exigerSignature = true)
        {
            List<string> actions = new List<string>();
            // Reinstalls when the exe is missing or the caller's check rejects it; the check runs
            // again after install, and a second rejection stops the repair.
            if (!File.Exists(ExeFirefox(racine)) || !firefoxVerifie(ExeFirefox(racine)))
            {
                installerFirefox();
                if (!firefoxVerifie(ExeFirefox(racine)))
                    throw new RefusInstallation("firefox.exe non verifie apres installation");
                actions.Add("firefox installe");
            }
            // Run even when Firefox was just installed; it then returns false and adds no action.
            if (RetirerExesInutiles(DossierFirefox(racine))) actions.Add("private_browsing.exe retire");
            // Must follow the Firefox step because PoserRegles refuses when firefox.exe is absent.
            PoserRegles(racine, modelePolicies);
            actions.Add("regles posees");
            Dictionary<string, string[]> sources = new Dictionary<string, string[]>();
            // Each extension is taken from dossierPaquet by its name, and PoserApp checks the name
            // and hash again.
            foreach (KeyValuePair<string, string> e in empreintes)
                sources[e.Key] = new string[] { Path.Combine(dossierPaquet, e.Key), e.Value };
            PoserApp(racine, sources, exigerSignature);
            actions.Add("extensions posees");
            PoserNatif(racine, exeLanceur, cleNative);
            actions.Add("messagerie native posee");
            // Every step after Firefox runs each time, so the list always ends with these four
            // entries; a failing step throws and no list is returned.
            return actions;
        }

        public static void PoserRegles(string racine, string modelePolicies)
        {
            if (!File.Exists(ExeFirefox(racine)))
                throw new RefusInstallation("Firefox n'est pas installe : regles non posees");
            Distribution.PoserPolicies(modelePolicies, racine, DossierFirefox(racine));
        }
    }

}
