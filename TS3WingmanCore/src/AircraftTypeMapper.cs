/*
 * Turns incoming aircraft type codes into codes the game can show, and sorts flights into
 * commercial, cargo, GA or unknown. The shared pack name picks one of two modes. For
 * "NyergesDesign", codes are normalized through Fr24ToTs3 and kept only if they are in a valid
 * type set and not blocklisted. For any other pack, codes collapse to one of six generic category
 * codes through DefaultPackMap. Classify's result can be passed to the two-argument Map, which
 * swaps some passenger types for freighters.
 */
namespace TS3Wingman.Core;

public static class AircraftTypeMapper
{
    /// <summary>
    /// The pack name is process-wide state read by IsDefaultPack. It starts as "NyergesDesign", so
    /// Map and Classify use the per-type mode until SetAircraftPack changes it.
    /// </summary>
    private static string _aircraftPack = "NyergesDesign";

    public static void SetAircraftPack(string pack) => _aircraftPack = pack;
    public static string CurrentPack => _aircraftPack;
    /// <summary>
    /// Compared ignoring case: "nyergesdesign" gives false, and any other name gives true, which
    /// switches Map and Classify to the generic category codes.
    /// </summary>
    public static bool IsDefaultPack => !_aircraftPack.Equals("NyergesDesign", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the six generic category codes that DefaultPackMap's values are drawn from.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultPackCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AJT0", "EJT1", "FRJ1", "BIZ0", "BTRP", "DPRP"
    };

    /// <summary>
    /// Used when IsDefaultPack is true. It maps a type code, taken after the Fr24ToTs3 step, to a
    /// generic category code. A type missing here maps to an empty string and classifies as
    /// Unknown.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultPackMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "A318", "AJT0" }, { "A319", "AJT0" }, { "A320", "AJT0" }, { "A321", "AJT0" },
        { "A20N", "AJT0" }, { "A21N", "AJT0" }, { "A19N", "AJT0" },
        { "B712", "AJT0" }, { "B733", "AJT0" }, { "B734", "AJT0" }, { "B735", "AJT0" }, { "B736", "AJT0" },
        { "B73H", "AJT0" }, { "B739", "AJT0" }, { "B73W", "AJT0" }, { "B38M", "AJT0" }, { "B39M", "AJT0" },
        { "BCS1", "AJT0" }, { "BCS3", "AJT0" },
        { "E170", "AJT0" }, { "E175", "AJT0" }, { "E190", "AJT0" }, { "E295", "AJT0" },
        { "CRJ2", "AJT0" }, { "CRJ7", "AJT0" }, { "CRJ9", "AJT0" }, { "CRJX", "AJT0" },
        { "E135", "AJT0" }, { "E145", "AJT0" },
        { "SU95", "AJT0" },

        { "A332", "EJT1" }, { "A333", "EJT1" }, { "A337", "EJT1" }, { "A338", "EJT1" }, { "A339", "EJT1" }, { "A33Y", "EJT1" },
        { "A343", "EJT1" }, { "A346", "EJT1" }, { "A359", "EJT1" }, { "A35K", "EJT1" }, { "A388", "EJT1" },
        { "B744", "EJT1" }, { "B748", "EJT1" }, { "B74N", "EJT1" }, { "B74Y", "EJT1" },
        { "B752", "EJT1" }, { "B753", "EJT1" }, { "B763", "EJT1" }, { "B764", "EJT1" },
        { "B772", "EJT1" }, { "B77W", "EJT1" }, { "B788", "EJT1" }, { "B789", "EJT1" }, { "B78X", "EJT1" },

        { "A30F", "FRJ1" }, { "A31F", "FRJ1" }, { "A32F", "FRJ1" }, { "AT4F", "FRJ1" }, { "AT7F", "FRJ1" },
        { "B72F", "FRJ1" }, { "B73F", "FRJ1" }, { "B74F", "FRJ1" }, { "B74S", "FRJ1" },
        { "B75F", "FRJ1" }, { "B76F", "FRJ1" }, { "B76Y", "FRJ1" }, { "B77F", "FRJ1" }, { "B78F", "FRJ1" },
        { "C20F", "FRJ1" }, { "D10F", "FRJ1" }, { "E12F", "FRJ1" }, { "M11F", "FRJ1" },

        { "C650", "BIZ0" }, { "C750", "BIZ0" }, { "CL30", "BIZ0" }, { "CL60", "BIZ0" },
        { "GLF4", "BIZ0" }, { "F2TH", "BIZ0" }, { "F900", "BIZ0" }, { "E50P", "BIZ0" }, { "E55P", "BIZ0" },
        { "LJ35", "BIZ0" }, { "LJ45", "BIZ0" }, { "LJ60", "BIZ0" }, { "H25B", "BIZ0" },

        { "AT43", "BTRP" }, { "AT72", "BTRP" }, { "DH8C", "BTRP" }, { "DH8D", "BTRP" },
        { "SF34", "BTRP" }, { "PC12", "BTRP" }, { "B350", "BTRP" }, { "B190", "BTRP" },
        { "BE99", "BTRP" }, { "SW4", "BTRP" }, { "J328", "BTRP" }, { "D328", "BTRP" },

        { "E120", "DPRP" }, { "BN2P", "DPRP" }, { "P212", "DPRP" }, { "PA31", "DPRP" },
        { "PA46", "DPRP" }, { "C402", "DPRP" }, { "C208", "DPRP" }, { "SR22", "DPRP" },
        { "C182", "DPRP" }, { "C152", "DPRP" },
    };

    /// <summary>
    /// Codes Map may return when IsDefaultPack is false. Classify treats a non-empty code that is
    /// in neither this set nor the GA set as Unknown.
    /// </summary>
    private static readonly HashSet<string> ValidTs3CommercialTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "A20N", "A21N", "A306", "A30F", "A318", "A319", "A31F", "A320", "A321", "A32F",
        "A332", "A333", "A337", "A338", "A339", "A33Y", "A343", "A346", "A359", "A35K", "A388",
        "AT43", "AT4F", "AT72", "AT7F",
        "B38M", "B39M", "B712", "B733", "B734", "B735", "B736", "B739",
        "B73F", "B73H", "B73K", "B73P", "B73R", "B73W",
        "B744", "B748", "B74N", "B74Y", "B752", "B753", "B75F", "B75W",
        "B763", "B764", "B76F", "B76Y", "B772", "B77F", "B77W", "B788", "B789", "B78F", "B78X",
        "BCS1", "BCS3", "CRJ2", "CRJ7", "CRJ9", "CRJX", "D10F", "DH8C", "DH8D",
        "E120", "E12F", "E135", "E145", "E170", "E175", "E190", "E295", "M11F", "SU95"
    };

    /// <summary>
    /// The second set of returnable codes. Classify reports GA for these before it checks the
    /// operator, so a GA type never becomes Cargo.
    /// </summary>
    private static readonly HashSet<string> ValidTs3GaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "B190", "B350", "BE33", "BE99", "BN2P", "C152", "C182", "C208", "C20F", "C402",
        "C510", "C650", "C750", "CL30", "CL60", "CVLT", "D328", "E50P", "E55P",
        "F2TH", "F900", "GLF4", "H25B", "J328", "LJ35", "LJ45", "LJ60",
        "P212", "PA31", "PA46", "PC12", "SF34", "SH3F", "SR22", "SWA4"
    };

    /// <summary>
    /// Folds incoming type codes onto game codes, often onto a close relative, e.g. "B738" to
    /// "B73H" or "MD82" to "B712". Codes missing here pass through unchanged to the set checks.
    /// </summary>
    private static readonly Dictionary<string, string> Fr24ToTs3 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CS100"] = "BCS1", ["CS300"] = "BCS3",
        ["BCS1"] = "BCS1", ["BCS3"] = "BCS3",

        ["A318"] = "A318", ["A319"] = "A319", ["A320"] = "A320", ["A321"] = "A321",
        ["A20N"] = "A20N", ["A21N"] = "A21N", ["A21X"] = "A21N", ["A19N"] = "A20N",
        ["A30B"] = "A332", ["A306"] = "A332", ["A310"] = "A332", ["A332"] = "A332",
        ["A333"] = "A333", ["A337"] = "A337", ["A338"] = "A338", ["A339"] = "A339", ["A33Y"] = "A33Y",
        ["A343"] = "A343", ["A346"] = "A346", ["A359"] = "A359", ["A35K"] = "A35K",
        ["A388"] = "A388", ["A380"] = "A388",

        ["B717"] = "B712", ["B712"] = "B712",
        ["B733"] = "B733", ["B734"] = "B734", ["B735"] = "B735", ["B736"] = "B736",
        ["B738"] = "B73H", ["B739"] = "B739", ["B737"] = "B73H", ["B73G"] = "B739", ["B73W"] = "B73W",
        ["B38M"] = "B38M", ["B39M"] = "B39M", ["B37M"] = "B38M", ["B7M"] = "B38M",

        ["B741"] = "B744", ["B742"] = "B744", ["B743"] = "B744", ["B744"] = "B744",
        ["B748"] = "B748",
        ["B74F"] = "B74Y", ["B74S"] = "B74Y", ["B74D"] = "B74Y", ["B74N"] = "B74N", ["B74Y"] = "B74Y",
        ["B752"] = "B752", ["B753"] = "B753", ["B75T"] = "B753", ["B757"] = "B752",
        ["B762"] = "B763", ["B763"] = "B763", ["B764"] = "B764", ["B76L"] = "B763",
        ["B772"] = "B772", ["B77W"] = "B77W", ["B77F"] = "B77F", ["B773"] = "B772", ["B77L"] = "B77W",
        ["B778"] = "B77W", ["B779"] = "B77W",
        ["B788"] = "B788", ["B789"] = "B789", ["B78X"] = "B78X", ["B78F"] = "B78F",
        ["B787"] = "B788",

        ["E170"] = "E170", ["E175"] = "E175", ["E190"] = "E190", ["E295"] = "E295",
        ["E75S"] = "E175", ["E75L"] = "E175", ["E195"] = "E190", ["E290"] = "E295",
        ["E135"] = "E135", ["E145"] = "E145", ["E120"] = "E120",

        ["AT43"] = "AT43", ["AT45"] = "AT43",
        ["AT72"] = "AT72", ["AT76"] = "AT72",
        ["DH8C"] = "DH8C", ["DH8D"] = "DH8D",
        ["DH8A"] = "DH8C", ["DH8B"] = "DH8C",

        ["CRJ2"] = "CRJ2", ["CRJ7"] = "CRJ7", ["CRJ9"] = "CRJ9", ["CRJX"] = "CRJX",
        ["CRJ1"] = "CRJ2", ["CL65"] = "CRJ9",

        ["MD81"] = "B712", ["MD82"] = "B712", ["MD83"] = "B712", ["MD87"] = "B712", ["MD88"] = "B712", ["MD90"] = "B712",
        ["M80"] = "B712",
        ["DC10"] = "D10F", ["D10F"] = "D10F",
        ["MD11"] = "M11F", ["M11F"] = "M11F",

        ["C25A"] = "C650", ["C25B"] = "C650", ["C25C"] = "C650", ["C25M"] = "C650",
        ["C510"] = "C650", ["C525"] = "C650", ["C550"] = "C650", ["C551"] = "C650",
        ["C560"] = "C650", ["C56X"] = "C650", ["C500"] = "C650", ["C501"] = "C650", ["C68A"] = "C650",
        ["C700"] = "C750",
        ["E50P"] = "E50P", ["E55P"] = "E55P", ["E545"] = "E55P", ["E550"] = "E55P",
        ["CL30"] = "CL30", ["CL35"] = "CL30",
        ["CL60"] = "CL60", ["GLEX"] = "CL60", ["GL5T"] = "CL60", ["GL7T"] = "CL60",
        ["GLF4"] = "GLF4", ["GLF5"] = "GLF4", ["GLF6"] = "GLF4", ["G150"] = "GLF4", ["G200"] = "GLF4", ["G280"] = "GLF4",
        ["F2TH"] = "F2TH", ["F900"] = "F900", ["F9EX"] = "F900",
        ["LJ60"] = "LJ60", ["LJ75"] = "LJ60",

        ["PC12"] = "PC12",
        ["C208"] = "C208", ["C441"] = "C402",
        ["BE40"] = "B350", ["B350"] = "B350",
        ["B190"] = "B190", ["BE99"] = "BE99",
    };

    /// <summary>
    /// Operator codes that make a flight cargo. Lookups trim the input and rely on the
    /// case-insensitive comparer.
    /// </summary>
    private static readonly HashSet<string> CargoOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        "FDX", "UPS", "DHL", "TNT", "ABX", "GTI", "ATN", "CJT", "MAL", "BOX", "CHC", "CAO", "XXC", "CPC", "KAF", "CLX", "PAC", "TAY"
    };

    /// <summary>
    /// Freighter type codes. Classify returns Cargo for these before any other check. In the
    /// category-code mode, Map skips Fr24ToTs3 for them, so "B74F" reaches DefaultPackMap's "FRJ1"
    /// entry instead of becoming "B74Y".
    /// </summary>
    private static readonly HashSet<string> CargoAircraftTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "B74F", "B74S", "B74Y", "B77F", "B76F", "B75F", "B72F", "B73F",
        "D10F", "M11F", "A30F", "A31F", "AT4F", "AT7F", "E12F", "C20F", "B78F", "A32F", "B76Y"
    };

    /// <summary>
    /// Passenger types swapped for a freighter relative. Only the two-argument Map applies this,
    /// and only when the category is Cargo.
    /// </summary>
    private static readonly Dictionary<string, string> CargoTypeRemap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["B744"] = "B74Y",
        ["B748"] = "B74Y",
        ["B74N"] = "B74Y",
        ["B77W"] = "B77F",
    };

    public enum FlightCategory { Commercial, Cargo, GA, Unknown }

    public static void SetInstalledTypes(HashSet<string> types) { }

    /// <summary>
    /// Null means nothing is blocked, so IsInstalled is true for every code.
    /// </summary>
    private static HashSet<string>? _blocklistedTypes = null;

    public static void SetBlocklistedTypes(HashSet<string> types) => _blocklistedTypes = types;

    public static IEnumerable<string> GetAllKnownTypes() => ValidTs3CommercialTypes.Concat(ValidTs3GaTypes);

    private static bool IsInstalled(string ts3Type) => _blocklistedTypes?.Contains(ts3Type) != true;

    /// <summary>
    /// Returns an empty string for blank or unknown input. Otherwise it returns a game type code
    /// or, when IsDefaultPack is true, a generic category code.
    /// </summary>
    public static string Map(string fr24Type)
    {
        if (string.IsNullOrWhiteSpace(fr24Type)) return "";
        var upper = fr24Type.Trim().ToUpperInvariant();

        if (IsDefaultPack)
        {
            // Example: "B738" becomes "B73H" here and then "AJT0".
            if (!CargoAircraftTypes.Contains(upper) && Fr24ToTs3.TryGetValue(upper, out var remapped))
                upper = remapped;
            return DefaultPackMap.TryGetValue(upper, out var defaultCode) ? defaultCode : "";
        }

        // Example: "A380" becomes "A388", which is in the commercial set, so "A388" is returned
        // unless blocklisted.
        if (Fr24ToTs3.TryGetValue(upper, out var ts3)) upper = ts3;

        if (ValidTs3CommercialTypes.Contains(upper) || ValidTs3GaTypes.Contains(upper))
            return IsInstalled(upper) ? upper : "";

        return "";
    }

    /// <summary>
    /// With category Cargo, "B77W" becomes "B77F", but if "B77F" is blocklisted the plain "B77W"
    /// stays. The swap keys are game type codes, so category codes from the other mode pass through
    /// untouched.
    /// </summary>
    public static string Map(string fr24Type, FlightCategory category)
    {
        var mapped = Map(fr24Type);
        if (category == FlightCategory.Cargo && CargoTypeRemap.TryGetValue(mapped, out var remapped))
            return IsInstalled(remapped) ? remapped : mapped;
        return mapped;
    }

    public static bool IsCargoOperator(string operatorCode)
    {
        if (string.IsNullOrWhiteSpace(operatorCode)) return false;
        return CargoOperators.Contains(operatorCode.Trim());
    }

    public static IReadOnlyCollection<string> CargoAircraftTypesList => CargoAircraftTypes;
    public static IReadOnlyCollection<string> GaTypesList => ValidTs3GaTypes;

    /// <summary>
    /// Decides cargo from an already-mapped code or from the operator. It returns true for the
    /// generic freighter code "FRJ1", for any freighter type, or else for a cargo operator.
    /// </summary>
    public static bool IsCargoEntry(string ts3Type, string operatorCode)
    {
        if (!string.IsNullOrWhiteSpace(ts3Type))
        {
            var t = ts3Type.Trim().ToUpperInvariant();
            if (t == "FRJ1") return true;
            if (CargoAircraftTypes.Contains(t)) return true;
        }
        return !string.IsNullOrWhiteSpace(operatorCode) && CargoOperators.Contains(operatorCode.Trim());
    }

    /// <summary>
    /// Works from the raw incoming type and the operator, and repeats Map's Fr24ToTs3 step itself,
    /// so its result can be passed to the two-argument Map.
    /// </summary>
    public static FlightCategory Classify(string fr24Type, string? operatingAs, string? paintedAs, string? flight)
    {
        var fr24Upper = (fr24Type ?? "").Trim().ToUpperInvariant();
        // operatingAs wins whenever it is non-null, so an empty operatingAs hides paintedAs. If
        // both are null, the code is empty.
        var opCode = (operatingAs ?? paintedAs ?? "").Trim().ToUpperInvariant();

        // Unlike Map's category-code branch, this step also runs for freighter codes: "B74F"
        // becomes "B74Y", which is still a freighter type.
        var ts3Type = Fr24ToTs3.TryGetValue(fr24Upper, out var mapped) ? mapped : fr24Upper;

        // GA is never returned in this mode. Every known type is Commercial unless its type or its
        // operator marks it as cargo.
        if (IsDefaultPack)
        {
            if (CargoAircraftTypes.Contains(ts3Type)) return FlightCategory.Cargo;
            if (!string.IsNullOrWhiteSpace(opCode) && CargoOperators.Contains(opCode)) return FlightCategory.Cargo;
            if (!DefaultPackMap.ContainsKey(ts3Type)) return FlightCategory.Unknown;
            return FlightCategory.Commercial;
        }

        if (CargoAircraftTypes.Contains(ts3Type)) return FlightCategory.Cargo;
        if (ValidTs3GaTypes.Contains(ts3Type)) return FlightCategory.GA;

        // An empty type skips this check and falls through, so it becomes Cargo with a cargo
        // operator and Commercial otherwise.
        if (!ValidTs3CommercialTypes.Contains(ts3Type) && !string.IsNullOrEmpty(ts3Type))
            return FlightCategory.Unknown;

        // Example: "B744" flown by "UPS" reaches here and is Cargo. Map with that category then
        // returns "B74Y".
        if (!string.IsNullOrWhiteSpace(opCode) && CargoOperators.Contains(opCode))
            return FlightCategory.Cargo;

        return FlightCategory.Commercial;
    }
}
