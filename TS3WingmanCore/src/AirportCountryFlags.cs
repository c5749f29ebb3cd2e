/*
 * Turns ICAO airport codes into two-letter country codes through a small prefix table, and turns
 * country codes into flag emoji built from pairs of Unicode regional indicators.
 * CountryCodeFromIcao prefers a two-letter prefix match over a one-letter one, and its result can
 * be passed to either flag method. All three methods return an empty string for input they cannot
 * map.
 */
using System.Text;

namespace TS3Wingman.Core;

public static class AirportCountryFlags
{
    // minimal starter set of ICAO prefix -> ISO country code
    private static readonly Dictionary<string, string> IcaoPrefixToCountryCode =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["C"]  = "CA",     // Canada
            ["K"]  = "US",     // United States
            ["PA"] = "US",
            ["PH"] = "US",

            ["EB"] = "BE",     // Belgium
            ["EG"] = "GB",     // United Kingdom
            ["EI"] = "IE",     // Ireland
            ["ED"] = "DE",     // Germany
            ["EH"] = "NL",     // Netherlands
            ["EK"] = "DK",     // Denmark

            ["LF"] = "FR",     // France
            ["LE"] = "ES",     // Spain
            ["LP"] = "PT",     // Portugal
            ["LG"] = "GR",     // Greece
            ["LS"] = "CH",     // Switzerland
            ["LO"] = "AT",     // Austria

            ["MM"] = "MX",     // Mexico
            ["SB"] = "BR",     // Brazil
            ["SD"] = "BR",
            ["SI"] = "BR",
            ["SJ"] = "BR",
            ["SN"] = "BR",
            ["SS"] = "BR",
            ["SW"] = "BR",

            ["NZ"] = "NZ",     // New Zealand
            ["OM"] = "AE",     // UAE
            ["RJ"] = "JP",     // Japan
            ["RO"] = "JP",
            ["RK"] = "KR",
            ["TI"] = "VI",     // USVI
            ["TN"] = "NL",     // Netherlands Antilles/Curaçao
            ["TX"] = "BM",     // Bermuda
            ["VI"] = "IN",
            ["VE"] = "IN",
            ["VA"] = "IN",
            ["VO"] = "IN",
            ["VR"] = "MV",     // Maldives
            ["VT"] = "TH",     // Thailand
            ["WS"] = "SG",     // Singapore
            ["YS"] = "AU",     // Australia (modern)
            ["Y"]  = "AU",     // Australia historic prefix

            ["ZS"] = "CN",     // China
            ["ZB"] = "CN",
            ["ZG"] = "CN",
            ["ZH"] = "CN",
            ["ZL"] = "CN",
            ["ZP"] = "CN",
            ["ZU"] = "CN",
            ["ZW"] = "CN",
            ["ZY"] = "CN",
        };

    /// <summary>
    /// KJFK has no KJ entry, so it falls back to K and gives US. YSSY matches YS before Y, and CYYZ
    /// falls back to C for CA.
    /// </summary>
    public static string CountryCodeFromIcao(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao)) return "";
        icao = icao.Trim().ToUpperInvariant();

        // try 2-letter prefix first
        if (icao.Length >= 2)
        {
            var p2 = icao.Substring(0, 2);
            if (IcaoPrefixToCountryCode.TryGetValue(p2, out var code))
                return code;
        }

        // then 1-letter prefix
        var p1 = icao.Substring(0, 1);
        if (IcaoPrefixToCountryCode.TryGetValue(p1, out var code1))
            return code1;

        return "";
    }

    public static string FlagFromCountryCode(string countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode)) return "";

        var cc = countryCode.Trim().ToUpperInvariant();
        if (cc.Length != 2) return "";

        // regional indicator symbols start at U+1F1E6 for 'A'
        int first = 0x1F1E6 + (cc[0] - 'A');
        int second = 0x1F1E6 + (cc[1] - 'A');
        return char.ConvertFromUtf32(first) + char.ConvertFromUtf32(second);
    }

    public static string FlagEmojiFromCountryCode(string countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode)) return "";

        var cc = countryCode.Trim().ToUpperInvariant();
        // Both characters must be A to Z, so each value handed to Rune is a regional indicator
        // code point.
        if (cc.Length != 2 || cc[0] < 'A' || cc[0] > 'Z' || cc[1] < 'A' || cc[1] > 'Z')
            return "";

        var r1 = new Rune(0x1F1E6 + (cc[0] - 'A'));
        var r2 = new Rune(0x1F1E6 + (cc[1] - 'A'));

        // Each rune lies outside the Basic Multilingual Plane, so each ToString gives a surrogate
        // pair and the flag is four UTF-16 chars long.
        var sb = new StringBuilder();
        sb.Append(r1.ToString());
        sb.Append(r2.ToString());
        return sb.ToString();
    }
}
