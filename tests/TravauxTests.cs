/*
 * Runs each relay action end to end. Racine supplies a folder (r.Dossier), a configuration
 * (r.Cfg), and r.T, which sends one request as the home window or, given an id, as that account's
 * window and returns the reply text. State persists within one Racine, so later steps depend on
 * earlier ones: a key must be imported before the accounts can be listed, and settings saved
 * before a profile opens. Other tests cover startup repair, the native host entry point, and how
 * Relais.Boucle answers frame by frame and stops after three bad requests.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Un test par travail, par le relais que le démarrage configure.
    /// </summary>
    public class TravauxTests {
        [Fact]
        public void DemarrageRepareFirefoxPuisOuvreAccueil() {
            using (var r = new Racine()) {
                int installations = 0;
                // The check returns false and the installer callback returns null, so Reparer
                // makes exactly one install attempt and then refuses with "non verifie".
                var e = Assert.Throws<RefusInstallation>(() => Installation.Reparer(r.Dossier, "TelmeNex.exe", r.Dossier,
                    EmpreintesApp.Table, "{}", "Software\\TelmeNexEssai", x => false, () => { installations++; return null; }));
                Assert.Equal(1, installations);
                Assert.Contains("non verifie", e.Message);
                // Once the browser is in place, opening the home profile launches it once with
                // -profile on profils/accueil. It writes a user.js with sanitize-on-shutdown on,
                // matching the home default effacerFermeture true.
                r.PoserFirefox();
                var o = Ouverture.Ouvrir(r.Cfg, "accueil", r.Cfg.Modeles, Relais.LireReglages(r.Cfg, "accueil"), false, 0);
                Assert.Equal("ouvert", o.Etat);
                Assert.Equal(new[] { "-profile " + Path.Combine(r.Dossier, "profils", "accueil") }, r.Lancements(1));
                Assert.Contains("user_pref(\"privacy.sanitize.sanitizeOnShutdown\", true);",
                    File.ReadAllText(Path.Combine(r.Dossier, "profils", "accueil", "user.js")));
            }
        }

        [Fact]
        public void HoteNatifSansIdentiteNeLitRien() {
            string manifeste = Installation.Manifeste(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Main returns 1 both with the installed manifest path and extension id and with a
            // manifest path from elsewhere.
            Assert.Equal(1, Lanceur.Main(new[] { manifeste, Lanceur.IdExtension }));
            Assert.Equal(1, Lanceur.Main(new[] { "/ailleurs/telmenex.json" }));
        }

        [Fact]
        public void BoucleRepondTrameParTrameEtFinitSurTroisRequetesFausses() {
            using (var r = new Racine()) {
                var sortie = new MemoryStream();
                // Frame 1 gets an ok reply. Frames 2 to 4 are bad (unknown t, a top-level array,
                // no t) and get requete with n 2, -1 and 4. After the third bad request Boucle
                // returns 3, so frame 5 is never answered and the output ends.
                byte[] entree = Aides.Trames("{\"n\":1,\"t\":\"etat\"}", "{\"n\":2,\"t\":\"x\"}", "[]", "{\"n\":4}", "{\"n\":5,\"t\":\"etat\"}");
                Assert.Equal(3, Relais.Boucle(new MemoryStream(entree), sortie, r.Cfg, new RoleRelais { IdProfil = "accueil" }));
                sortie.Position = 0;
                Assert.StartsWith("{\"n\":1,\"ok\":", MessagerieNative.Lire(sortie));
                Assert.Equal("{\"n\":2,\"err\":\"requete\"}", MessagerieNative.Lire(sortie));
                Assert.Equal("{\"n\":-1,\"err\":\"requete\"}", MessagerieNative.Lire(sortie));
                Assert.Equal("{\"n\":4,\"err\":\"requete\"}", MessagerieNative.Lire(sortie));
                Assert.Null(MessagerieNative.Lire(sortie));
                // A single good frame followed by the end of input returns 0.
                Assert.Equal(0, Relais.Boucle(new MemoryStream(Aides.Trames("{\"n\":1,\"t\":\"etat\"}")), new MemoryStream(), r.Cfg, new RoleRelais { IdProfil = "accueil" }));
            }
        }

        [Fact]
        public void Etat() {
            using (var r = new Racine()) {
                // Before any key is imported: role accueil, no account, not connected, and
                // firefoxVerifie false.
                Assert.Equal("{\"n\":1,\"ok\":{\"role\":\"accueil\",\"compte\":null,\"connecte\":false,\"version\":\"1.0.0\",\"firefoxVerifie\":false}}",
                    r.T("{\"n\":1,\"t\":\"etat\"}"));
                string id = r.Compte();
                // From an account window, etat carries that account's id, address and label.
                Assert.Contains("\"compte\":{\"id\":\"" + id + "\",\"addr\":\"alice@talranor.top\",\"label\":\"Alice\"}", r.T("{\"n\":1,\"t\":\"etat\"}", id));
            }
        }

        [Fact]
        public void CleImporterPuisComptesLister() {
            using (var r = new Racine(avecMail: true)) {
                r.Cle = Cles.Texte(1);
                r.Repertoire(r.Cle, 1, 1, "{\"" + Aides.Mbx(1) + "\":{\"addr\":\"alice@talranor.top\",\"label\":\"Alice\",\"del\":false}}");
                string liste = r.T("{\"n\":1,\"t\":\"cle.importer\"}");
                // Each listed account gets a 32-character lowercase hex id and is neither open nor
                // absent. comptes.lister then returns the same text, and etat reports connecte.
                Assert.Matches("^\\{\"n\":1,\"ok\":\\{\"comptes\":\\[\\{\"id\":\"[0-9a-f]{32}\",\"addr\":\"alice@talranor.top\",\"label\":\"Alice\",\"ouvert\":false,\"absent\":false\\}\\]\\}\\}$", liste);
                Assert.Equal(liste, r.T("{\"n\":1,\"t\":\"comptes.lister\"}"));
                Assert.Contains("\"connecte\":true", r.T("{\"n\":1,\"t\":\"etat\"}"));
            }
        }

        [Fact]
        public void ComptesActualiser() {
            using (var r = new Racine(avecMail: true)) {
                r.Cle = Cles.Texte(1);
                string alice = "\"" + Aides.Mbx(1) + "\":{\"addr\":\"alice@talranor.top\",\"label\":\"Alice\",\"del\":";
                r.Repertoire(r.Cle, 1, 1, "{" + alice + "false}}");
                r.T("{\"n\":1,\"t\":\"cle.importer\"}");
                // At rev 2 the first account is deleted and a second added. The new one is listed
                // first with an empty label, and the deleted one stays, marked absent.
                r.Repertoire(r.Cle, 1, 2, "{" + alice + "true},\"" + Aides.Mbx(2) + "\":{\"addr\":\"bob@talranor.top\"}}");
                string liste = r.T("{\"n\":2,\"t\":\"comptes.actualiser\"}");
                Assert.Matches("\"addr\":\"bob@talranor.top\",\"label\":\"\",\"ouvert\":false,\"absent\":false\\},\\{\"id\":\"[0-9a-f]{32}\",\"addr\":\"alice@talranor.top\",\"label\":\"Alice\",\"ouvert\":false,\"absent\":true", liste);
                // A directory back at rev 1 is refused as donnees, and the stored list keeps the
                // rev 2 state.
                r.Repertoire(r.Cle, 1, 1, "{" + alice + "false}}");
                Assert.Equal("{\"n\":3,\"err\":\"donnees\"}", r.T("{\"n\":3,\"t\":\"comptes.actualiser\"}"));
                Assert.Equal(liste.Replace("\"n\":2", "\"n\":4"), r.T("{\"n\":4,\"t\":\"comptes.lister\"}"));
            }
        }

        [Fact]
        public void CleOublier() {
            using (var r = new Racine()) {
                r.Cle = Cles.Texte(1);
                r.T("{\"n\":1,\"t\":\"cle.importer\"}");
                r.Compte();
                // Creates a chest link file so that forgetting the key can be seen to remove it
                // along with the account file and index.
                File.WriteAllText(Relais.FichierChest(r.Cfg), "lien");
                Assert.Equal("{\"n\":2,\"ok\":{}}", r.T("{\"n\":2,\"t\":\"cle.oublier\"}"));
                Assert.False(File.Exists(Relais.FichierCompte(r.Cfg)) || File.Exists(Relais.FichierIndex(r.Cfg)) || File.Exists(Relais.FichierChest(r.Cfg)));
                Assert.Equal("{\"n\":3,\"ok\":{\"comptes\":[]}}", r.T("{\"n\":3,\"t\":\"comptes.lister\"}"));
            }
        }

        [Fact]
        public void CompteOuvrirEtFenetreRelancer() {
            using (var r = new Racine()) {
                string id = r.Compte();
                // Settings are saved before the browser exists, so compte.ouvrir fails as
                // indisponible until PoserFirefox.
                r.T("{\"n\":1,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"niveau\":\"le-plus-sur\",\"proxy\":{\"type\":\"http\",\"hote\":\"proxy.example\",\"port\":3128}}");
                Assert.Equal("{\"n\":2,\"err\":\"indisponible\"}", r.T("{\"n\":2,\"t\":\"compte.ouvrir\",\"id\":\"" + id + "\"}"));
                r.PoserFirefox();
                Assert.Equal("{\"n\":3,\"ok\":{}}", r.T("{\"n\":3,\"t\":\"compte.ouvrir\",\"id\":\"" + id + "\"}"));
                // An id with no index entry gives inconnu.
                Assert.Equal("{\"n\":4,\"err\":\"inconnu\"}", r.T("{\"n\":4,\"t\":\"compte.ouvrir\",\"id\":\"" + Aides.Mbx(9) + "\"}"));
                string dossier = Path.Combine(r.Dossier, "profils", id);
                // le-plus-sur turns JavaScript off, and the http proxy writes the http host and an
                // ssl port of 3128 into user.js.
                string userJs = File.ReadAllText(Path.Combine(dossier, "user.js"));
                Assert.Contains("user_pref(\"javascript.enabled\", false);", userJs);
                Assert.Contains("user_pref(\"network.proxy.http\", \"proxy.example\");", userJs);
                Assert.Contains("user_pref(\"network.proxy.ssl_port\", 3128);", userJs);
                Assert.Equal(new[] { "-profile " + dossier }, r.Lancements(1));
                // fenetre.relancer from the account window launches the same profile a second
                // time.
                Assert.Equal("{\"n\":5,\"ok\":{}}", r.T("{\"n\":5,\"t\":\"fenetre.relancer\"}", id));
                Assert.Equal(new[] { "-profile " + dossier, "-profile " + dossier }, r.Lancements(2));
            }
        }

        [Fact]
        public void CompteSupprimerDonnees() {
            using (var r = new Racine()) {
                string id = r.Compte();
                r.PoserFirefox();
                r.T("{\"n\":1,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"niveau\":\"plus-sur\"}");
                r.T("{\"n\":2,\"t\":\"compte.ouvrir\",\"id\":\"" + id + "\"}");
                string verrou = Path.Combine(r.Dossier, "profils", id, "parent.lock");
                // While parent.lock is held open with no sharing, deleting fails as indisponible.
                // Once it is released, the profile folder and the settings file are removed.
                using (new FileStream(verrou, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    Assert.Equal("{\"n\":3,\"err\":\"indisponible\"}", r.T("{\"n\":3,\"t\":\"compte.supprimerDonnees\",\"id\":\"" + id + "\"}"));
                Assert.Equal("{\"n\":4,\"ok\":{}}", r.T("{\"n\":4,\"t\":\"compte.supprimerDonnees\",\"id\":\"" + id + "\"}"));
                Assert.False(Directory.Exists(Path.Combine(r.Dossier, "profils", id)));
                Assert.False(File.Exists(Relais.FichierReglages(r.Cfg, id)));
            }
        }

        [Fact]
        public void ReglagesLireEcrire() {
            using (var r = new Racine()) {
                string id = r.Compte();
                // Left unclosed so each request can add or omit a password.
                string proxy = "\"proxy\":{\"type\":\"socks5\",\"hote\":\"127.0.0.1\",\"port\":9050,\"utilisateur\":\"u\"";
                Assert.Equal("{\"n\":1,\"ok\":{\"relancerNecessaire\":false}}",
                    r.T("{\"n\":1,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"niveau\":\"plus-sur\"," + proxy + ",\"motDePasse\":\"p\"}}"));
                // Writing the proxy again without motDePasse or niveau keeps both, so omitted
                // fields keep their stored values. An account's effacerFermeture defaults to
                // false.
                r.T("{\"n\":2,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\"," + proxy + "}}");
                Assert.Equal("{\"n\":3,\"ok\":{\"niveau\":\"plus-sur\",\"effacerFermeture\":false,\"proxy\":{\"type\":\"socks5\",\"hote\":\"127.0.0.1\",\"port\":9050,\"utilisateur\":\"u\",\"motDePasseDefini\":true}}}",
                    r.T("{\"n\":3,\"t\":\"reglages.lire\",\"id\":\"" + id + "\"}"));
                // A proxy with no utilisateur clears both the user and the password.
                r.T("{\"n\":4,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"proxy\":{\"type\":\"socks5\",\"hote\":\"127.0.0.1\",\"port\":9050}}");
                Assert.Contains("\"utilisateur\":null,\"motDePasseDefini\":false", r.T("{\"n\":5,\"t\":\"reglages.lire\",\"id\":\"" + id + "\"}"));
                // An unknown niveau gives valeur, as does a host with a newline. The home profile
                // defaults to standard, effacerFermeture true and no proxy.
                Assert.Equal("{\"n\":6,\"err\":\"valeur\"}", r.T("{\"n\":6,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"niveau\":\"max\"}"));
                Assert.Equal("{\"n\":7,\"ok\":{\"niveau\":\"standard\",\"effacerFermeture\":true,\"proxy\":null}}", r.T("{\"n\":7,\"t\":\"reglages.lire\",\"id\":\"accueil\"}"));
                Assert.Equal("{\"n\":8,\"err\":\"valeur\"}", r.T("{\"n\":8,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"proxy\":{\"type\":\"http\",\"hote\":\"p.example\\n\",\"port\":3128}}"));
            }
        }

        [Fact]
        public void ProxyIdentifiantsPourLeCompteSeul() {
            using (var r = new Racine()) {
                string id = r.Compte();
                // From the account window the reply is null until credentials are stored, then the
                // user and password in clear. From the home window it is refused as role.
                Assert.Equal("{\"n\":1,\"ok\":null}", r.T("{\"n\":1,\"t\":\"proxy.identifiants\"}", id));
                r.T("{\"n\":2,\"t\":\"reglages.ecrire\",\"id\":\"" + id + "\",\"proxy\":{\"type\":\"http\",\"hote\":\"p.example\",\"port\":8080,\"utilisateur\":\"u\",\"motDePasse\":\"s\"}}");
                Assert.Equal("{\"n\":3,\"ok\":{\"utilisateur\":\"u\",\"motDePasse\":\"s\"}}", r.T("{\"n\":3,\"t\":\"proxy.identifiants\"}", id));
                Assert.Equal("{\"n\":4,\"err\":\"role\"}", r.T("{\"n\":4,\"t\":\"proxy.identifiants\"}"));
            }
        }

        [Fact]
        public void InfosLireEcrire() {
            using (var r = new Racine()) {
                string id = r.Compte();
                string infos = "{\"prenom\":\"Alice\",\"nom\":null,\"naissance\":null,\"adresse\":null,\"codePostal\":\"75001\",\"ville\":null,\"pays\":null,\"telephone\":null,\"email\":null}";
                // infos.ecrire echoes what it stored, a partial object is refused as valeur, and
                // null clears the stored infos. The account window may omit id, while the home
                // window passes it.
                Assert.Equal("{\"n\":1,\"ok\":{\"infos\":null}}", r.T("{\"n\":1,\"t\":\"infos.lire\"}", id));
                Assert.Equal("{\"n\":2,\"ok\":{\"infos\":" + infos + "}}", r.T("{\"n\":2,\"t\":\"infos.ecrire\",\"id\":\"" + id + "\",\"infos\":" + infos + "}"));
                Assert.Equal("{\"n\":3,\"ok\":{\"infos\":" + infos + "}}", r.T("{\"n\":3,\"t\":\"infos.lire\"}", id));
                Assert.Equal("{\"n\":4,\"err\":\"valeur\"}", r.T("{\"n\":4,\"t\":\"infos.ecrire\",\"id\":\"" + id + "\",\"infos\":{\"prenom\":\"A\"}}"));
                Assert.Equal("{\"n\":5,\"ok\":{\"infos\":null}}", r.T("{\"n\":5,\"t\":\"infos.ecrire\",\"infos\":null}", id));
                Assert.Equal("{\"n\":6,\"ok\":{\"infos\":null}}", r.T("{\"n\":6,\"t\":\"infos.lire\",\"id\":\"" + id + "\"}"));
            }
        }

        [Fact]
        public void ChestEtatRelierDelier() {
            // A free local port for the chest.
            var p = new NameValueCollection { { "PortChest", Aides.PortLibre().ToString() } };
            using (var r = new Racine(p)) {
                Assert.Equal("{\"n\":1,\"ok\":{\"etat\":\"non-relie\"}}", r.T("{\"n\":1,\"t\":\"chest.etat\"}"));
                Assert.Equal("{\"n\":2,\"err\":\"absent\"}", r.T("{\"n\":2,\"t\":\"chest.relier\"}"));
                // After a 169-byte Chest vault is written, etat reports absent instead of
                // non-relie. chest.delier then removes it, and the state returns to non-relie.
                Coffre.Ecrire(Relais.FichierChest(r.Cfg), new byte[169], TypeCoffre.Chest);
                Assert.Equal("{\"n\":3,\"ok\":{\"etat\":\"absent\"}}", r.T("{\"n\":3,\"t\":\"chest.etat\"}"));
                Assert.Equal("{\"n\":4,\"ok\":{}}", r.T("{\"n\":4,\"t\":\"chest.delier\"}"));
                Assert.Equal("{\"n\":5,\"ok\":{\"etat\":\"non-relie\"}}", r.T("{\"n\":5,\"t\":\"chest.etat\"}"));
                // A null answer from DemanderSecret cancels relier with annule.
                r.Cfg.DemanderSecret = () => null;
                Assert.Equal("{\"n\":6,\"err\":\"annule\"}", r.T("{\"n\":6,\"t\":\"chest.relier\"}"));
            }
        }

        [Fact]
        public void MajVerifier() {
            using (var s = new Statique())
            using (var r = new Racine(new NameValueCollection { { "UrlMaj", s.Base }, { "HttpLocal", "true" } })) {
                // With no updates.json the reply is indisponible. A manifest with a zero signature
                // gives signature, and one with only a two-part version gives reponse.
                Assert.Equal("{\"n\":1,\"err\":\"indisponible\"}", r.T("{\"n\":1,\"t\":\"maj.verifier\"}"));
                s.Fichiers["/updates.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"sha256\":\"" + new string('a', 64) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
                Assert.Equal("{\"n\":2,\"err\":\"signature\"}", r.T("{\"n\":2,\"t\":\"maj.verifier\"}"));
                s.Fichiers["/updates.json"] = Encoding.UTF8.GetBytes("{\"version\":\"1.2\"}");
                Assert.Equal("{\"n\":3,\"err\":\"reponse\"}", r.T("{\"n\":3,\"t\":\"maj.verifier\"}"));
            }
        }
    }
}
