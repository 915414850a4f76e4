/* TelmeNex : cle privee decodee et erreurs de decodage.
 */
using System;

namespace TelmeNex
{
    /// <summary>Scalaires et userId d'une cle KZ1 ; effaces apres usage.</summary>
    public sealed class CleAnalysee
    {
        public byte[] Identite;
        public byte[] Dh;
        public byte[] UserId16;

        /// <summary>
        /// Clears each array in place and skips null fields. The references stay set, so calling
        /// this twice does no harm.
        /// </summary>
        public void Effacer()
        {
            byte[][] tous = { Identite, Dh, UserId16 };
            foreach (byte[] o in tous)
                if (o != null) Array.Clear(o, 0, o.Length);
        }
    }

    /// <summary>Cle refusee : key_format, key_token, key_version,
    /// key_checksum, key_scalar ou key_userid.</summary>
    public sealed class ErreurCle : Exception
    {
        public readonly string Code;
        /// <summary>
        /// Code repeats the message so callers can branch on it.
        /// </summary>
        public ErreurCle(string code) : base(code) { Code = code; }
    }
}
