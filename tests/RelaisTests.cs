/*
 * Tests the relay's refusals and its native-messaging frames. Each request carries n, echoed in
 * the reply, and t for the action; the reply holds either ok or err with a short code. Some
 * actions are allowed only from the home window, others only from an account window. Frames are a
 * 4-byte little-endian length followed by UTF-8 text, and malformed ones throw
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace TelmeNex.Tests {
    /// <summary>
    /// Refus du relais et trames de la messagerie native.
    /// </summary>
    public class RelaisTests {
        [Fact]
        public void RefusDuRelais() {
            using (var r = new Racine()) {
                // r.Compte() creates an account and returns its id; passing that id to r.T sends
                // the request as that account's window.
                string id = r.Compte(), autre = Aides.Mbx(7);
                Assert.Equal("{\"n\":1,\"err\":\"requete\"}", r.T("{\"n\":1,\"t\":\"inconnu\"}"));
                // etat with an id field is refused as requete.
                Assert.Equal("{\"n\":2,\"err\":\"requete\"}", r.T("{\"n\":2,\"t\":\"etat\",\"id\":\"accueil\"}"));
                // A string n cannot be echoed, so the reply uses -1.
                Assert.Equal("{\"n\":-1,\"err\":\"requete\"}", r.T("{\"n\":\"3\",\"t\":\"etat\"}"));
                // Forgetting the key from an account window, asking chest from the home window and
                // reading another account's settings or infos are all refused as role.
                Assert.Equal("{\"n\":4,\"err\":\"role\"}", r.T("{\"n\":4,\"t\":\"cle.oublier\"}", id));
                Assert.Equal("{\"n\":5,\"err\":\"role\"}", r.T("{\"n\":5,\"t\":\"chest.demander\",\"url\":\"https://a.example\"}"));
                Assert.Equal("{\"n\":6,\"err\":\"role\"}", r.T("{\"n\":6,\"t\":\"reglages.lire\",\"id\":\"" + autre + "\"}", id));
                Assert.Equal("{\"n\":7,\"err\":\"role\"}", r.T("{\"n\":7,\"t\":\"infos.lire\",\"id\":\"" + autre + "\"}", id));
                // From the home window the same foreign id gives inconnu, while a path-like id
                // gives requete.
                Assert.Equal("{\"n\":8,\"err\":\"inconnu\"}", r.T("{\"n\":8,\"t\":\"reglages.lire\",\"id\":\"" + autre + "\"}"));
                Assert.Equal("{\"n\":9,\"err\":\"requete\"}", r.T("{\"n\":9,\"t\":\"reglages.lire\",\"id\":\"../x\"}"));
                // A file URL is refused as origine, while an https URL goes on to the non-relie
                // check.
                Assert.Equal("{\"n\":10,\"err\":\"origine\"}", r.T("{\"n\":10,\"t\":\"chest.demander\",\"url\":\"file:///etc\"}", id));
                Assert.Equal("{\"n\":11,\"ok\":{\"etat\":\"non-relie\"}}", r.T("{\"n\":11,\"t\":\"chest.etat\"}", id));
                Assert.Equal("{\"n\":12,\"err\":\"non-relie\"}", r.T("{\"n\":12,\"t\":\"chest.demander\",\"url\":\"https://a.example/x\"}", id));
            }
        }

        [Fact]
        public void CleImporterAnnuleeOuRefusee() {
            using (var r = new Racine()) {
                // DemanderCle returning null gives annule, and a key the parser refuses gives
                // format. With no key imported, comptes.actualiser gives inconnu.
                r.Cfg.DemanderCle = () => null;
                Assert.Equal("{\"n\":1,\"err\":\"annule\"}", r.T("{\"n\":1,\"t\":\"cle.importer\"}"));
                r.Cfg.DemanderCle = () => ClePrivee.Analyser("KZ1-0000", true);
                Assert.Equal("{\"n\":2,\"err\":\"format\"}", r.T("{\"n\":2,\"t\":\"cle.importer\"}"));
                Assert.Equal("{\"n\":3,\"err\":\"inconnu\"}", r.T("{\"n\":3,\"t\":\"comptes.actualiser\"}"));
            }
        }

        [Fact]
        public void TramesBorneesEtUtf8Strict() {
            // Reads one frame; null means the input ended cleanly.
            Func<byte[], string> lire = b => MessagerieNative.Lire(new MemoryStream(b));
            Assert.Null(lire(new byte[0]));
            // Length 2 little-endian, then the two UTF-8 bytes of é.
            Assert.Equal("é", lire(new byte[] { 2, 0, 0, 0, 0xc3, 0xa9 }));
            // Refused: zero length, a header declaring 65537 bytes with only one present, 3
            // declared with one present, a 2-byte header, and a body of 0xff, which is never valid
            // UTF-8.
            Assert.Throws<InvalidDataException>(() => lire(new byte[] { 0, 0, 0, 0 }));
            Assert.Throws<InvalidDataException>(() => lire(new byte[] { 1, 0, 1, 0, 0x20 }));
            Assert.Throws<InvalidDataException>(() => lire(new byte[] { 3, 0, 0, 0, 0x20 }));
            Assert.Throws<InvalidDataException>(() => lire(new byte[] { 2, 0 }));
            Assert.Throws<InvalidDataException>(() => lire(new byte[] { 1, 0, 0, 0, 0xff }));
            // Writing text one character longer than MaxSortie is refused.
            Assert.Throws<InvalidDataException>(() => MessagerieNative.Ecrire(new MemoryStream(), new string('a', MessagerieNative.MaxSortie + 1)));
            using (var r = new Racine())
                Assert.Equal(2, Relais.Boucle(new MemoryStream(new byte[] { 0, 0, 2, 0 }), new MemoryStream(), r.Cfg, new RoleRelais { IdProfil = "accueil" }));
        }
    }
}
