/*
 * Fixed data for one Firefox installer: version, download URL, expected size in bytes, and a
 * lowercase SHA-256 in the form Sha256Hex returns. VersionMinimale fits the x.y.z form PlusRecente
 * accepts; Version, with its suffix, does not.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TelmeNex
{
    /// <summary>La source officielle de Firefox.</summary>
    public static class SourceFirefox
    {
        public const string Version = "153.5.1esr";
        public const string Url =
            "https://archive.mozilla.org/pub/firefox/releases/153.5.1esr/win64/fr/Firefox%20Setup%20153.5.1esr.exe";
        public const long Taille = 90750280L;
        public const string Sha256 =
            "3288e46a79bf74b2d480c9068608c619df059ef92572cdb870f63d8740812a04";
        /// <summary>La version minimale du binaire après installation.</summary>
        public const string VersionMinimale = "153.5.1";
    }
}
