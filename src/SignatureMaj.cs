/*
 * Builds and checks update signatures. Message joins a fixed prefix, a strict x.y.z version and a
 * lowercase SHA-256 hex into one string, and Sha256Hex produces that hex from a file. Verifier
 * checks a 64-byte ECDSA P-256 signature over that string against a raw X/Y public key.
 * PlusRecente compares two versions using the same version regex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelmeNex
{
    /// <summary>La signature d'une publication.</summary>
    public static class SignatureMaj
    {
        /// <summary>
        /// The prefix and the '|' separators are part of the signed bytes, so changing any of them
        /// makes every existing signature fail.
        /// </summary>
        public const string Domaine = "telmenex-update-v1|";

        /// <summary>
        /// Three dot-separated parts, each 0 or one to five digits without a leading zero: "1.10.0"
        /// matches, while "01.2.3", "1.2" and "1.2.3esr" do not. Five digits cap each part at
        /// 99999, so int.Parse cannot overflow.
        /// </summary>
        static readonly Regex ReVersion = new Regex(@"^(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})$");

        /// <summary>Le message signé par la clé du projet.
        /// </summary>
        public static string Message(string version, string sha256Hex)
        {
            if (version == null || !ReVersion.IsMatch(version))
            {
                throw new ArgumentException("version invalide");
            }
            // Only lowercase hex is accepted, which is the form Sha256Hex returns; an uppercase
            // digest is rejected.
            if (sha256Hex == null || !Regex.IsMatch(sha256Hex, "^[0-9a-f]{64}$"))
            {
                throw new ArgumentException("empreinte invalide");
            }
            return Domaine + version + "|" + sha256Hex;
        }

        /// <summary>L'empreinte SHA-256 d'un fichier, en minuscules.</summary>
        public static string Sha256Hex(string chemin)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(chemin))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>VRAI seulement si la signature est valable.</summary>
        public static bool Verifier(byte[] cleX, byte[] cleY, string version,
            string sha256Hex, byte[] signature)
        {
            // X and Y must be the two 32-byte coordinates of a P-256 public key; any other shape
            // returns false before any verification.
            if (cleX == null || cleY == null || cleX.Length != 32 || cleY.Length != 32)
            {
                return false;
            }
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            byte[] message;
            try
            {
                // Message throws on a malformed version or digest, and the catch turns that into
                // false. Both regexes admit only ASCII, so ASCII encoding loses nothing.
                message = Encoding.ASCII.GetBytes(Message(version, sha256Hex));
            }
            catch (ArgumentException)
            {
                return false;
            }

            ECParameters p = new ECParameters();
            p.Curve = ECCurve.NamedCurves.nistP256;
            p.Q = new ECPoint();
            p.Q.X = cleX;
            p.Q.Y = cleY;
            try
            {
                // Exceptions from key import or from the platform are all caught below and
                // reported as false, so callers get a bool for every input.
                using (ECDsaCng ecdsa = new ECDsaCng())
                {
                    ecdsa.ImportParameters(p);
                    // Mode "P1363" : r et s concaténés, sans le codage ASN.1.
                    return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }
            catch (NotImplementedException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>VRAI si candidate est plus récente que actuelle (comparaison
        /// numérique, pas une simple comparaison de texte).
        /// Une version illisible n'est pas plus récente.</summary>
        public static bool PlusRecente(string candidate, string actuelle)
        {
            // A null version is matched as empty text, which fails the regex, so null or malformed
            // input on either side gives false.
            Match c = ReVersion.Match(candidate ?? "");
            Match a = ReVersion.Match(actuelle ?? "");
            if (!c.Success || !a.Success)
            {
                return false;
            }
            // Major, minor and patch are compared as numbers in that order, and the first part
            // that differs decides. Example: "1.10.0" against "1.9.9" gives 1 = 1, then 10 > 9, so
            // true. Equal versions fall through to false.
            for (int i = 1; i <= 3; i++)
            {
                int cc = int.Parse(c.Groups[i].Value);
                int aa = int.Parse(a.Groups[i].Value);
                if (cc != aa)
                {
                    return cc > aa;
                }
            }
            return false;
        }
    }
}
