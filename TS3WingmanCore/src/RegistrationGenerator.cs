using System;
using System.Collections.Generic;
using System.Linq;

namespace TS3Wingman.Core;

/// <summary>
/// Generates a plausible aircraft registration for an aircraft, based on the country of its
/// operator airline.
///
/// Formats follow each country's civil-registration scheme, with approximations where
/// marque lengths vary.
/// </summary>
internal static class RegistrationGenerator
{
    /// <summary>
    /// Shared and unsynchronised; concurrent calls to Generate share this instance.
    /// </summary>
    private static readonly Random _rng = new();

    // country -> (admissible prefixes to pick from, suffix/rest template: L=letter, D=digit).
    private static readonly Dictionary<string, (string[] Prefix, string Template)> _formats =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["GBR"] = (new[] { "G-" }, "LLLL"),                 // G-ABCD
        ["FRA"] = (new[] { "F-" }, "LLLL"),                 // F-ABCD
        ["DEU"] = (new[] { "D-" }, "LLLL"),                 // D-ABCD
        ["NLD"] = (new[] { "PH-" }, "LLL"),                 // PH-ABC
        ["BEL"] = (new[] { "OO-" }, "LLL"),                 // OO-ABC
        ["ESP"] = (new[] { "EC-" }, "LLL"),                 // EC-ABC
        ["IRL"] = (new[] { "EI-" }, "LLL"),                 // EI-ABC
        ["NOR"] = (new[] { "LN-" }, "LLL"),                 // LN-ABC
        ["SWE"] = (new[] { "SE-" }, "LLL"),                 // SE-ABC
        ["DNK"] = (new[] { "OY-" }, "LLL"),                 // OY-ABC
        ["FIN"] = (new[] { "OH-" }, "LLL"),                 // OH-ABC
        ["ISL"] = (new[] { "TF-" }, "LLL"),                 // TF-ABC
        ["AUT"] = (new[] { "OE-" }, "LLL"),                 // OE-ABC
        ["CHE"] = (new[] { "HB-" }, "LLL"),                 // HB-ABC
        ["PRT"] = (new[] { "CS-" }, "LLL"),                 // CS-ABC
        ["ITA"] = (new[] { "I-" }, "LLLL"),                 // I-ABCD
        ["GRC"] = (new[] { "SX-" }, "LLL"),                 // SX-ABC
        ["TUR"] = (new[] { "TC-" }, "LLL"),                 // TC-ABC
        ["POL"] = (new[] { "SP-" }, "LLL"),                 // SP-ABC
        ["CZE"] = (new[] { "OK-" }, "LLL"),                 // OK-ABC
        ["SVK"] = (new[] { "OM-" }, "LLL"),                 // OM-ABC
        ["HUN"] = (new[] { "HA-" }, "LLL"),                 // HA-ABC
        ["ROU"] = (new[] { "YR-" }, "LLL"),                 // YR-ABC
        ["BGR"] = (new[] { "LZ-" }, "LLL"),                 // LZ-ABC
        ["HRV"] = (new[] { "9A-" }, "LLL"),                 // 9A-ABC
        ["SVN"] = (new[] { "S5-" }, "LLL"),                 // S5-ABC
        ["UKR"] = (new[] { "UR-" }, "LLL"),                 // UR-ABC
        ["BLR"] = (new[] { "EW-" }, "LLL"),                 // EW-ABC
        ["RUS"] = (new[] { "RA-" }, "DDDDD"),               // RA-12345
        ["USA"] = (new[] { "N" }, "DDDLL"),                 // N123AB
        ["CAN"] = (new[] { "C-F", "C-G" }, "LLL"),          // C-FABC / C-GABC
        ["MEX"] = (new[] { "XA-", "XB-" }, "LLL"),          // XA-ABC
        ["BRA"] = (new[] { "PT-", "PR-" }, "LLL"),          // PT-ABC / PR-ABC
        ["ARG"] = (new[] { "LV-" }, "LLL"),                 // LV-ABC
        ["CHL"] = (new[] { "CC-" }, "LLL"),                 // CC-ABC
        ["COL"] = (new[] { "HK-" }, "LLLL"),                // HK-ABCD (approx)
        ["AUS"] = (new[] { "VH-" }, "LLL"),                 // VH-ABC
        ["NZL"] = (new[] { "ZK-" }, "LLL"),                 // ZK-ABC
        ["JPN"] = (new[] { "JA" }, "DDLL"),                 // JA12AB
        ["KOR"] = (new[] { "HL" }, "DDDD"),                 // HL1234
        ["CHN"] = (new[] { "B-" }, "DDDD"),                 // B-1234
        ["HKG"] = (new[] { "B-H", "B-K", "B-L" }, "LLL"),   // B-HABC / B-KABC / B-LABC
        ["TWN"] = (new[] { "B-" }, "LLLL"),                 // B-ABCD
        ["SGP"] = (new[] { "9V-" }, "LLL"),                 // 9V-ABC
        ["MYS"] = (new[] { "9M-" }, "LLL"),                 // 9M-ABC
        ["THA"] = (new[] { "HS-" }, "LLL"),                 // HS-ABC
        ["IND"] = (new[] { "VT-" }, "LLL"),                 // VT-ABC
        ["PAK"] = (new[] { "AP-" }, "LLL"),                 // AP-ABC
        ["IDN"] = (new[] { "PK-" }, "LLL"),                 // PK-ABC
        ["PHL"] = (new[] { "RP-C" }, "LLL"),                // RP-CABC
        ["ARE"] = (new[] { "A6-" }, "LLL"),                 // A6-ABC
        ["UAE"] = (new[] { "A6-" }, "LLL"),                 // A6-ABC, as some airline entries spell it
        ["QAT"] = (new[] { "A7-" }, "LLL"),                 // A7-ABC
        ["SAU"] = (new[] { "HZ-" }, "LLL"),                 // HZ-ABC
        ["KWT"] = (new[] { "9K-" }, "LLL"),                 // 9K-ABC
        ["BHR"] = (new[] { "A9C-" }, "LL"),                 // A9C-AB
        ["EGY"] = (new[] { "SU-" }, "LLL"),                 // SU-ABC
        ["MAR"] = (new[] { "CN-" }, "LLL"),                 // CN-ABC
        ["ETH"] = (new[] { "ET-" }, "LLL"),                 // ET-ABC
        ["KEN"] = (new[] { "5Y-" }, "LLL"),                 // 5Y-ABC
        ["NGA"] = (new[] { "5N-" }, "LLL"),                 // 5N-ABC
        ["ZAF"] = (new[] { "ZS-" }, "LLL"),                 // ZS-ABC
    };

    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Digits = "0123456789";

    /// <summary>
    /// Generates a registration for the operator's country, avoiding one already in
    /// use (tries repeatedly). Falls back to "OD-" + 3 letters for an unknown or
    /// unmapped country.
    /// </summary>
    public static string Generate(string? operatorCode, HashSet<string> used)
    {
        string? country = AirlineDatabase.Get(operatorCode)?.Country;
        string[] prefixes;
        string template;
        // Country codes are matched case-insensitively against the table keys.
        if (country != null && _formats.TryGetValue(country, out var fmt))
        {
            (prefixes, template) = fmt;
        }
        else
        {
            prefixes = new[] { "OD-" };
            template = "LLL";
        }

        string reg;
        int guard = 0;
        do
        {
            // Each attempt may choose a different prefix, so multi-prefix countries draw from a
            // larger space.
            string prefix = prefixes[_rng.Next(prefixes.Length)];
            // A template of n letters gives 26ⁿ combinations per prefix; "LL" after A9C- allows
            // only 676.
            string rest = new(template.Select(c =>
                c == 'D' ? Digits[_rng.Next(Digits.Length)] : Letters[_rng.Next(Letters.Length)]).ToArray());
            reg = prefix + rest;
            guard++;
        } while (!used.Add(reg) && guard < 200);
        return reg;
    }
}
