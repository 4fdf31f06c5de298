/*
 * Picks which preset background to show. A manually chosen path is normalised to a preset name.
 * When airline sync and premium are both on, the first three letters of the callsign are mapped to
 * an airline preset that takes priority. Aliases redirect codes to a key of Slugs, and every Slugs
 * value names an entry of AirlineBackgroundAssets.
 */
using System;
using System.Collections.Generic;

namespace ralveRio;

internal static class AirlineBackgroundSelection
{
    private static readonly Dictionary<string,string> Slugs = new(StringComparer.Ordinal)
    {
        ["EIN"]="aer-lingus",["AMX"]="aeromexico",["ACA"]="air-canada",["CCA"]="air-china",
        ["AFR"]="air-france",["ANZ"]="anz",["ASA"]="alaska",["AAL"]="american-airlines",
        ["ANA"]="ana",["BAW"]="british-airways3",["SHT"]="british-airways3",["CFE"]="british-airways3",
        ["EFW"]="british-airways3",["CPA"]="cathay",["CES"]="china-eastern",["CSN"]="china-southern",
        ["DAL"]="delta",["EZY"]="easyjet2",["EJU"]="easyjet2",["EZS"]="easyjet2",
        ["UAE"]="emirates2",["ETD"]="etihad",["FFA"]="fireflyair",["FIN"]="finnair",
        ["HAL"]="hawaiian-airlines",["IBE"]="iberia",["ITY"]="ita",["JAL"]="jal",
        ["EXS"]="jet2",["JBU"]="jetblue",["KLM"]="klm",["KAL"]="korean-air",
        ["LAN"]="latam",["TAM"]="latam",["DLH"]="lufthansa",["MON"]="monarch",
        ["QFA"]="qantas",["QTR"]="qatar",["RYR"]="ryanair",["SAS"]="sas",
        ["SIA"]="singapore",["SWA"]="southwest-airlines",["TOM"]="tui",["TUI"]="tui",
        ["THY"]="turkish",["UAL"]="united",["VIR"]="virgin-atlantic",["VLG"]="vueling",
        ["WZZ"]="wizz",["WUK"]="wizz",["WMT"]="wizz"
    };
    private static readonly Dictionary<string,string> Aliases = new(StringComparer.Ordinal)
    {
        ["EAI"]="EIN",["EUK"]="EIN",["CAO"]="CCA",["CNM"]="CCA",["AKX"]="ANA",["CSG"]="CSN",
        ["IBS"]="IBE",["JAC"]="JAL",["ARE"]="LAN",["LAE"]="LAN",["LAP"]="LAN",["LCO"]="LAN",
        ["LNE"]="LAN",["LPE"]="LAN",["LTG"]="LAN",["LXP"]="LAN",["QAF"]="QTR",["QQE"]="QTR",
        ["RUK"]="RYR",["BLX"]="TOM",["JAF"]="TOM",["TFL"]="TOM",["QLK"]="QFA"
    };

    /// <summary>
    /// Rewrites a value that starts with one of the three older prefixes so the same tail sits
    /// under "/img/bgs/", trying the prefixes in array order. For example, "img/bgs/x.jpg" becomes
    /// "/img/bgs/x.jpg", and any other value is returned unchanged.
    /// </summary>
    internal static string NormaliseManual(string value)
    {
        foreach (var legacy in new[] { "https://assets-one.example/bgs/", "https://assets-two.example/bgs/", "img/bgs/" })
        {
            if (value.StartsWith(legacy, StringComparison.Ordinal))
            {
                return "/img/bgs/" + value[legacy.Length..];
            }
        }

        return value;
    }

    internal static string? Resolve(string callsign, bool sync, bool premium, string manual)
    {
        manual = NormaliseManual(manual);
        // Strips the 9-character "/img/bgs/" prefix and the 4-character ".jpg" suffix, so
        // "/img/bgs/name.jpg" gives "name". The next check drops any name that is not a preset.
        string? preset = manual.StartsWith("/img/bgs/", StringComparison.Ordinal) &&
            manual.EndsWith(".jpg", StringComparison.Ordinal)
            ? manual[9..^4]
            : null;
        if (preset is not null && !AirlineBackgroundAssets.IsPreset(preset))
        {
            preset = null;
        }
        // Unless both sync and premium are on, the callsign is ignored and only the manual preset,
        // or null, counts.
        if (!sync || !premium)
        {
            return preset;
        }
        var prefix = callsign.Trim().ToUpperInvariant();
        if (prefix.Length == 0)
        {
            return preset;
        }
        // Takes up to three characters; a blank-padded " ab " was already trimmed and uppercased
        // to "AB" and is looked up as it is.
        prefix = prefix[..Math.Min(3, prefix.Length)];
        // An unknown prefix maps to itself, so codes listed directly in Slugs still resolve.
        var airline = Aliases.GetValueOrDefault(prefix, prefix);
        if (Slugs.TryGetValue(airline, out var slug))
        {
            // For the three prefixes listed here, a manual choice of the alternate preset named on
            // this line is kept over the mapped slug. Every other match overrides the manual
            // preset.
            return prefix is "BAW" or "SHT" or "CFE" && preset == "british-airways5" ? preset : slug;
        }
        // No mapping exists for the prefix, so the manual preset is used.
        return preset;
    }
}
