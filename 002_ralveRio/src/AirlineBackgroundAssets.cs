/*
 * Holds the fixed set of preset airline background names and checks that a named background's
 * bytes are small enough and start like a JPEG before they are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ralveRio;

internal static class AirlineBackgroundAssets
{
    internal const int MaximumBytes = 1024 * 1024;
    /// <summary>
    /// The ordinal comparer makes names case-sensitive, so an uppercase spelling of a listed name
    /// is not a preset.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal)
    {
        "aer-lingus","aeromexico","air-canada","air-china","air-france","anz","alaska","american-airlines","ana",
        "british-airways3","british-airways5","cathay","china-eastern","china-southern","delta","easyjet2","emirates2",
        "etihad","fireflyair","finnair","hawaiian-airlines","iberia","ita","jal","jet2","jetblue","klm","korean-air",
        "latam","lufthansa","monarch","qantas","qatar","ryanair","sas","singapore","southwest-airlines","tui",
        "turkish","united","virgin-atlantic","vueling","wizz"
    };

    internal static bool IsPreset(string name) => Names.Contains(name);

    /// <summary>
    /// Throws ArgumentException for a name outside Names, and IOException for bytes over
    /// MaximumBytes (1,048,576), under 3 bytes, or not starting with the three bytes a JPEG begins
    /// with; the length test runs first, so a short array is never indexed past its end.
    /// </summary>
    internal static void Validate(string name, byte[] bytes)
    {
        if (!IsPreset(name))
        {
            throw new ArgumentException("Unknown airline background.");
        }
        if (bytes.Length > MaximumBytes || bytes.Length < 3 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF)
        {
            throw new IOException("Local airline background is not a valid JPEG preset.");
        }
    }
}
