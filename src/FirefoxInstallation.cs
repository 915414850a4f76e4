/*
 * Downloads a Firefox installer, checks its size and SHA-256 hash, checks its Authenticode
 * signature and signer, extracts it silently, and then checks the extracted firefox.exe and its
 * version. Telecharger writes to a .part file and renames it to the destination only once size and
 * hash match. Extraire then rehashes the file, calls VerifierBinaire, runs the installer into an
 * empty folder and verifies the result. VerifierBinaire combines SignatureValide, which uses
 * WinVerifyTrust, and SignataireMozilla, which reads the certificate subject fields. Refusals
 * raised by these checks are thrown as RefusInstallation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TelmeNex {
    /// <summary>
    /// Thrown when a download, verification or extraction step is rejected. The message names the
    /// step.
    /// </summary>
    public sealed class RefusInstallation : Exception {
        public RefusInstallation(string message) : base(message) { }
    }

    /// <summary>
    /// Téléchargement, vérification d'empreinte et extraction de Firefox.
    /// La signature Authenticode de Mozilla est contrôlée avant l'extraction silencieuse.
    /// </summary>
    public static class FirefoxInstallation {
        /// <summary>
        /// Flag values set in WintrustData: no user interface, no revocation check, a file subject,
        /// and the verify and close state actions.
        /// </summary>
        private const int WTD_UI_NONE = 2;
        private const int WTD_REVOKE_NONE = 0;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_STATEACTION_VERIFY = 1;
        private const int WTD_STATEACTION_CLOSE = 2;
        private const int WTD_REVOCATION_CHECK_NONE = 16;
        private const int WTD_CACHE_ONLY_URL_RETRIEVAL = 4096;

        public static bool AdresseAdmise(string url, bool permettreHttpLocal) {
            if (url.StartsWith("https://", StringComparison.Ordinal)) return true;
            return permettreHttpLocal && (url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
                || url.StartsWith("http://localhost:", StringComparison.Ordinal));
        }

        public static void Telecharger(string url, long tailleAttendue, string sha256Attendu,
                                       string destination, int delaiSecondes, bool permettreHttpLocal = false) {
            if (!AdresseAdmise(url, permettreHttpLocal)) throw new RefusInstallation("adresse non https");
            // Sets the process-wide TLS protocol list to 1.2 and 1.3 before the request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // Data is written to destination + ".part". The finally block deletes that file on any
            // failure, and after a successful Move the file no longer exists.
            string partiel = destination + ".part";
            try {
                var requete = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are not followed and no proxy is used. Both timeouts are in
                // milliseconds, so 30 seconds gives 30000.
                requete.Method = "GET"; requete.AllowAutoRedirect = false;
                requete.Proxy = null; requete.Timeout = delaiSecondes * 1000;
                requete.ReadWriteTimeout = delaiSecondes * 1000;
                requete.UserAgent = "TelmeNex";
                using (var reponse = (HttpWebResponse)requete.GetResponse()) {
                    if (reponse.StatusCode != HttpStatusCode.OK) throw new RefusInstallation("reponse HTTP " + (int)reponse.StatusCode);
                    // A ContentLength of -1 means the server sent no length. In that case the size
                    // check relies on the running total below.
                    if (reponse.ContentLength >= 0 && reponse.ContentLength != tailleAttendue) throw new RefusInstallation("taille annoncee inattendue");
                    using (var entree = reponse.GetResponseStream())
                    using (var sortie = new FileStream(partiel, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var sha = SHA256.Create()) {
                        var tampon = new byte[81920]; long total = 0; int lu;
                        while ((lu = entree.Read(tampon, 0, tampon.Length)) > 0) {
                            // The size limit is checked on each chunk, so an over-long body is
                            // refused as soon as it exceeds tailleAttendue.
                            total += lu; if (total > tailleAttendue) throw new RefusInstallation("fichier plus grand que prevu");
                            sha.TransformBlock(tampon, 0, lu, null, 0);
                            sortie.Write(tampon, 0, lu);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // A stream that ends before tailleAttendue bytes is refused here.
                        if (total != tailleAttendue) throw new RefusInstallation("fichier tronque");
                        // Hex produces lowercase and the comparison is ordinal, so sha256Attendu
                        // must be lowercase hex to match.
                        if (Hex(sha.Hash) != sha256Attendu) throw new RefusInstallation("empreinte SHA-256 differente");
                    }
                }
                // The destination is replaced only after size and hash both match.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partiel, destination);
            } catch (WebException e) { throw new RefusInstallation("telechargement impossible : " + e.Status); }
            finally { if (File.Exists(partiel)) File.Delete(partiel); }
        }

        public static string Sha256Fichier(string chemin) {
            using (var sha = SHA256.Create()) using (var flux = File.OpenRead(chemin)) return Hex(sha.ComputeHash(flux));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte hash gives 64 characters.
        /// </summary>
        private static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var o in b) sb.Append(o.ToString("x2"));
            return sb.ToString();
        }

        private static readonly Guid ActionV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData {
            public int cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
            public int dwUIChoice; public int fdwRevocationChecks; public int dwUnionChoice;
            public IntPtr pFile; public int dwStateAction; public IntPtr hWVTStateData;
            public IntPtr pwszURLReference; public int dwProvFlags; public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WintrustData data);

        /// <summary>Signature Authenticode valide, sans contrôle de révocation.</summary>
        public static bool SignatureValide(string chemin) {
            // WinVerifyTrust takes the file info as unmanaged memory. The path is made absolute
            // and marshalled into that memory as a Unicode string.
            var info = new WintrustFileInfo {
                cbStruct = Marshal.SizeOf(typeof(WintrustFileInfo)), pcwszFilePath = Path.GetFullPath(chemin)
            };
            // In the finally block, DestroyStructure frees the path string marshalled by
            // StructureToPtr, then FreeHGlobal frees the block itself.
            IntPtr ptrInfo = Marshal.AllocHGlobal(info.cbStruct);
            try {
                Marshal.StructureToPtr(info, ptrInfo, false);
                var data = new WintrustData {
                    cbStruct = Marshal.SizeOf(typeof(WintrustData)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE, pFile = ptrInfo, dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE
                };
                // A return value of 0 means the signature verified. The second call, with the
                // close action, releases the state the first call kept in hWVTStateData, and its
                // result is ignored.
                int code = WinVerifyTrust(IntPtr.Zero, ActionV2, ref data);
                data.dwStateAction = WTD_STATEACTION_CLOSE; WinVerifyTrust(IntPtr.Zero, ActionV2, ref data);
                return code == 0;
            } finally { Marshal.DestroyStructure(ptrInfo, typeof(WintrustFileInfo)); Marshal.FreeHGlobal(ptrInfo); }
        }

        /// <summary>Le certificat de signature doit appartenir à Mozilla Corporation.</summary>
        public static bool SignataireMozilla(string chemin) {
            X509Certificate cert;
            // An unsigned file makes CreateFromSignedFile throw CryptographicException, which
            // counts as a refusal. Other exceptions propagate.
            try { cert = X509Certificate.CreateFromSignedFile(chemin); }
            catch (CryptographicException) { return false; }
            string cn = null, o = null, ou = null, c = null;
            // Splits the subject only at commas followed by an upper-case attribute name and '=',
            // so a comma inside a value stays in that value. If an attribute repeats, the last
            // occurrence wins.
            foreach (var attribut in Regex.Split(cert.Subject, ",\\s*(?=[A-Z]+=)")) {
                int egal = attribut.IndexOf('='); if (egal < 0) continue;
                string champ = attribut.Substring(0, egal), valeur = attribut.Substring(egal + 1);
                if (champ == "CN") cn = valeur;
                else if (champ == "O") o = valeur;
                else if (champ == "OU") ou = valeur;
                else if (champ == "C") c = valeur;
            }
            // All four fields must match exactly. A missing field stays null and fails the test.
            return cn == "Mozilla Corporation" && o == "Mozilla Corporation"
                && ou == "Firefox Engineering Operations" && c == "US";
        }

        /// <summary>
        /// Signature validity is checked before the signer, so a file without a valid signature
        /// reports that reason.
        /// </summary>
        public static void VerifierBinaire(string chemin) {
            if (!SignatureValide(chemin))
                throw new RefusInstallation("signature Authenticode invalide : " + Path.GetFileName(chemin));
            if (!SignataireMozilla(chemin))
                throw new RefusInstallation("signataire autre que Mozilla Corporation : " + Path.GetFileName(chemin));
        }

        /// <summary>
        /// Boolean form of VerifierBinaire: any exception, not only RefusInstallation, yields
        /// false.
        /// </summary>
        public static bool BinaireVerifie(string chemin) {
            try { VerifierBinaire(chemin); return true; }
            catch (Exception) { return false; }
        }

        public static string Extraire(string installateur, string dossierCible, string sha256Attendu) {
            // The installer is rehashed and re-verified right before it runs, so a file changed on
            // disk after the download is refused.
            if (Sha256Fichier(installateur) != sha256Attendu) throw new RefusInstallation("empreinte SHA-256 differente avant execution");
            VerifierBinaire(installateur);
            // The target folder must be missing or empty. Any file or subfolder already in it
            // causes a refusal.
            if (Directory.Exists(dossierCible) && Directory.GetFileSystemEntries(dossierCible).Length > 0)
                throw new RefusInstallation("dossier cible non vide");
            Directory.CreateDirectory(dossierCible);
            // The installer is started directly with /ExtractDir, hidden and without the shell.
            var demarrage = new ProcessStartInfo(installateur, "/ExtractDir=" + dossierCible) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(demarrage)) {
                // Waits at most 600000 ms (10 minutes). On timeout the process is killed, ignoring
                // errors if it has already exited, and the step is refused.
                if (!p.WaitForExit(600000)) {
                    try { p.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                    throw new RefusInstallation("extraction trop longue");
                }
                if (p.ExitCode != 0) throw new RefusInstallation("extraction : code " + p.ExitCode);
            }
            // The extracted executable is expected under core. It is verified like the installer,
            // and its application.ini version must reach SourceFirefox.VersionMinimale. The path
            // of the core folder is returned.
            string core = Path.Combine(dossierCible, "core");
            string exe = Path.Combine(core, "firefox.exe");
            if (!File.Exists(exe)) throw new RefusInstallation("firefox.exe absent apres extraction");
            VerifierBinaire(exe);
            string version = VersionApplication(Path.Combine(core, "application.ini"));
            if (!VersionAuMoins(version, SourceFirefox.VersionMinimale)) throw new RefusInstallation("version de Firefox trop ancienne : " + version);
            return core;
        }

        public static string VersionApplication(string applicationIni) {
            // Returns the trimmed text after the first line starting with "Version=" (8
            // characters). If no such line exists it returns null, which VersionAuMoins refuses.
            foreach (var ligne in File.ReadAllLines(applicationIni))
                if (ligne.StartsWith("Version=", StringComparison.Ordinal)) return ligne.Substring(8).Trim();
            return null;
        }

        /// <summary>
        /// Compares major, minor and patch in that order; the first part that differs decides, and
        /// equal versions count as meeting the minimum. Example: 115.3 against 115.0.1 gives
        /// [115,3,0] and [115,0,1]; the majors are equal, then 3 &gt; 0, so the result is true.
        /// </summary>
        public static bool VersionAuMoins(string v, string minimum) {
            var a = Nombres(v);
            var b = Nombres(minimum);
            if (a == null || b == null) return false;
            for (int i = 0; i < 3; i++) if (a[i] != b[i]) return a[i] > b[i];
            return true;
        }

        private static int[] Nombres(string v) {
            if (v == null) return null;
            // Only the start is anchored, so a suffix is ignored: 128.0esr reads as [128,0,0]. A
            // missing third part counts as 0, and with at most four digits per part the values
            // cannot overflow int.
            var m = Regex.Match(v, @"^(\d{1,4})\.(\d{1,4})(?:\.(\d{1,4}))?");
            if (!m.Success) return null;
            return new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0 };
        }
    }
}
