/*
 * Keeps an index of mail accounts, keyed by an identifier computed from kSearch and each address,
 * and stores it as JSON in a Coffre of type Comptes. Fusionner builds a new index from the current
 * directory and the previous index, and refuses an older (e, rev) pair. VersJson and DepuisJson
 * write and strictly read the same five top-level keys and four entry keys. InfosCompte turns a
 * personal-profile dictionary into a canonical JSON string or rejects it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelmeNex {
    /// <summary>Entrée de l'index : identifiant dérivé de l'adresse, libellé et état.</summary>
    public sealed class EntreeIndex {
        public string Id;
        public string Adresse;
        public string Libelle;
        /// <summary>
        /// True for an account that appeared in an earlier index but is no longer live in the
        /// directory.
        /// </summary>
        public bool Absent;
    }

    /// <summary>
    /// Index des comptes mail, enregistré dans un coffre de type Comptes.
    /// </summary>
    public sealed class IndexComptes {
        public string UserId;
        /// <summary>
        /// E and Rev together order successive indexes; Fusionner compares E first, then Rev.
        /// </summary>
        public long E, Rev;
        public List<EntreeIndex> Comptes = new List<EntreeIndex>();
        private static readonly Regex ReHex32 = new Regex("^[0-9a-f]{32}$");
        public const int ComptesMax = 128;

        public static IndexComptes Fusionner(IndexComptes ancien, byte[] kSearch, long e, long rev,
            List<CompteMail> repertoire) {
            // Rejects a pair older than the stored one: (5, 2) after (5, 3), or (4, 9) after (5,
            // 0), throws. The same pair is accepted again.
            if (ancien != null && (e < ancien.E || (e == ancien.E && rev < ancien.Rev)))
                throw new InvalidDataException("retour arriere");
            var nv = new IndexComptes { UserId = ancien != null ? ancien.UserId : null, E = e, Rev = rev };
            var vus = new HashSet<string>();
            // Live entries come first, in directory order. Deleted entries and entries without an
            // address are skipped, and an address that gives an id already seen is dropped.
            foreach (var c in repertoire)
                if (!c.Supprime && c.Adresse != null) {
                    string id = Profils.Id(kSearch, c.Adresse);
                    if (vus.Add(id)) nv.Comptes.Add(new EntreeIndex {
                        Id = id, Adresse = c.Adresse, Libelle = c.Libelle ?? "", Absent = false });
                }
            // Previous entries not found live are kept after the live ones, marked absent, with
            // their old address and label.
            if (ancien != null)
                foreach (var o in ancien.Comptes) {
                    if (vus.Contains(o.Id)) continue;
                    vus.Add(o.Id);
                    nv.Comptes.Add(new EntreeIndex { Id = o.Id, Adresse = o.Adresse,
                        Libelle = o.Libelle, Absent = true });
                }
            // While there are more than 128 entries, the last absent entry is removed. Example:
            // 125 live and 5 absent entries lose the two at indexes 129 and 128. With 129 live
            // entries it throws, because no entry can be removed.
            while (nv.Comptes.Count > ComptesMax) {
                int absent = -1;
                for (int i = nv.Comptes.Count - 1; i >= 0; i--)
                    if (nv.Comptes[i].Absent) { absent = i; break; }
                if (absent < 0) throw new InvalidDataException("trop de comptes vivants dans l'index");
                nv.Comptes.RemoveAt(absent);
            }
            return nv;
        }

        public EntreeIndex Trouver(string id) {
            foreach (var c in Comptes) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Only absent entries can be removed. Returns false for an unknown id or a live account.
        /// </summary>
        public bool SupprimerAbsent(string id) {
            var e = Trouver(id);
            if (e == null || !e.Absent) return false;
            Comptes.Remove(e);
            return true;
        }

        /// <summary>
        /// Entries are written with exactly the four keys id, addr, label and absent that
        /// DepuisJson requires.
        /// </summary>
        public string VersJson() {
            var o = new Dictionary<string, object>();
            o["v"] = 1;
            o["userId"] = UserId;
            o["e"] = E; o["rev"] = Rev;
            var liste = new List<object>();
            foreach (var c in Comptes) {
                var m = new Dictionary<string, object>();
                m["id"] = c.Id; m["addr"] = c.Adresse; m["label"] = c.Libelle; m["absent"] = c.Absent;
                liste.Add(m);
            }
            o["comptes"] = liste;
            return new JavaScriptSerializer().Serialize(o);
        }

        public static IndexComptes DepuisJson(string json) {
            // Input is limited to 256 K characters and a nesting depth of 6.
            var ser = new JavaScriptSerializer { MaxJsonLength = 256 * 1024, RecursionLimit = 6 };
            var o = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (o == null) throw new InvalidDataException("index illisible");
            // Any top-level key other than the five written by VersJson makes the whole index
            // invalid.
            foreach (string cle in o.Keys)
                if (cle != "v" && cle != "userId" && cle != "e" && cle != "rev" && cle != "comptes")
                    throw new InvalidDataException("champ inconnu");
            if (!(o["v"] is int) || (int)o["v"] != 1) throw new InvalidDataException("version");
            // e and rev must deserialize as int or long; any other value is refused by Entier.
            var n = new IndexComptes { E = Entier(o["e"]), Rev = Entier(o["rev"]) };
            object u = o["userId"];
            // userId may be null. Otherwise it must be exactly 32 lowercase hex characters.
            if (u != null) {
                string h = u as string;
                if (h == null || !ReHex32.IsMatch(h)) throw new InvalidDataException("userId");
                n.UserId = h;
            }
            var liste = o["comptes"] as object[];
            if (liste == null || liste.Length > ComptesMax) throw new InvalidDataException("comptes");
            var ids = new HashSet<string>();
            foreach (object ob in liste) {
                var m = ob as Dictionary<string, object>;
                if (m == null || m.Count != 4) throw new InvalidDataException("entree");
                var entree = new EntreeIndex {
                    Id = m["id"] as string, Adresse = m["addr"] as string, Libelle = m["label"] as string,
                    Absent = m["absent"] is bool && (bool)m["absent"] };
                // Ids must be 32 lowercase hex characters and unique within the list.
                if (entree.Id == null || !ReHex32.IsMatch(entree.Id) || !ids.Add(entree.Id))
                    throw new InvalidDataException("id");
                // The address may have up to 254 characters and the label up to 64, possibly
                // empty, and absent must be a boolean. The address, and the label if it is not
                // empty, must also pass TexteImprimable.
                if (entree.Adresse == null || entree.Adresse.Length > 254
                    || entree.Libelle == null || entree.Libelle.Length > 64
                    || !(m["absent"] is bool))
                    throw new InvalidDataException("entree");
                if (!ReglagesCompte.TexteImprimable(entree.Adresse, 254)
                    || (entree.Libelle.Length > 0 && !ReglagesCompte.TexteImprimable(entree.Libelle, 64)))
                    throw new InvalidDataException("caractere de controle");
                n.Comptes.Add(entree);
            }
            return n;
        }

        private static long Entier(object o) {
            if (o is int) return (int)o;
            if (o is long) return (long)o;
            throw new InvalidDataException("entier attendu");
        }

        public void Ecrire(string chemin) {
            Coffre.Ecrire(chemin, Encoding.UTF8.GetBytes(VersJson()), TypeCoffre.Comptes);
        }

        public static IndexComptes Lire(string chemin) {
            // A missing file gives null, which Fusionner accepts as having no previous index.
            if (!File.Exists(chemin)) return null;
            return DepuisJson(Encoding.UTF8.GetString(Coffre.Lire(chemin, TypeCoffre.Comptes)));
        }
    }

    /// <summary>
    /// Validation des informations personnelles d'un compte, champ par champ.
    /// </summary>
    public static class InfosCompte {
        public static readonly string[] Champs = {
            "prenom", "nom", "naissance", "adresse", "codePostal", "ville", "pays", "telephone", "email" };

        /// <summary>Chaîne JSON canonique d'un profil validé, null si le profil est refusé.</summary>
        public static string Valider(Dictionary<string, object> m) {
            // The count check, together with finding every name in Champs, means exactly these
            // nine keys are present and no others.
            if (m == null || m.Count != Champs.Length) return null;
            var parts = new List<string>();
            var ser = new JavaScriptSerializer();
            foreach (string champ in Champs) {
                object v;
                if (!m.TryGetValue(champ, out v)) return null;
                // Each value must be null or a string that passes TexteImprimable with a limit of
                // 128. Any other type rejects the profile.
                if (v == null) { parts.Add("\"" + champ + "\":null"); continue; }
                var txt = v as string;
                if (txt == null || !ReglagesCompte.TexteImprimable(txt, 128)) return null;
                parts.Add("\"" + champ + "\":" + ser.Serialize(txt));
            }
            // Fields are joined in the order of Champs, so the same profile always yields the same
            // string whatever the dictionary order, for example {"prenom":"Ana","nom":null,...}.
            return "{" + String.Join(",", parts.ToArray()) + "}";
        }
    }
}
