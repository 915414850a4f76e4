/*
 * Holds a fixed lookup from two package file names to 64-character hex strings, one per name.
 */
using System.Collections.Generic;

namespace TelmeNex
{
    public static class EmpreintesApp
    {
        public static readonly Dictionary<string, string> Table = new Dictionary<string, string> {
        {"telmenex@talranor.top.xpi","0a7649ea7eefb7502dda81e0036ca677b2c926001c4d9708ae2de5b8e172ca6c"},
        {"ublock_origin-1.75.0.xpi","5b74415860456370644bd80f16125e865b0e6c356bb5dfcfb84069967eaa5287"}
        };
    }
}
