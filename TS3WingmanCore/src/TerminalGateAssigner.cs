namespace TS3Wingman.Core;

/// <summary>
/// Matches airlines to terminal gates from terminals.txt (TS3's airlines data).
/// Supports operator-specific gates, wildcard "Catch all (Cargo)" entries for cargo carriers,
/// cycles through gates round-robin so different carriers get different gates at the same terminal.
/// </summary>
public class TerminalGateAssigner
{
    /// <summary>
    /// Keys are operator codes compared case-insensitively; a code listed on several lines collects
    /// every line's gates, duplicates included, so a repeated gate is picked more often in
    /// round-robin.
    /// </summary>
    private readonly Dictionary<string, List<string>> _operatorGates = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _catchAllGates = new();
    private readonly List<string> _catchAllCargoGates = new();
    private readonly List<string> _catchAllGaGates = new();
    /// <summary>
    /// Round-robin position per operator code, with one shared "__catchall__" key for blank codes;
    /// counters only grow and persist for the life of the assigner.
    /// </summary>
    private readonly Dictionary<string, int> _counters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cargo and GA pools alone do not count as data.
    /// </summary>
    public bool HasData => _operatorGates.Count > 0 || _catchAllGates.Count > 0;
    public int TotalUniqueGates
        => _operatorGates.Values.SelectMany(g => g).Concat(_catchAllGates)
            .Concat(_catchAllCargoGates).Concat(_catchAllGaGates)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>Gates available for commercial airlines (named operators and catch-all).</summary>
    public int CommercialGateCount
        => _operatorGates.Values.SelectMany(g => g).Concat(_catchAllGates)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>Gates available for cargo carriers.</summary>
    public int CargoStandCount
        => _catchAllCargoGates.Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>Gates available specifically for general aviation.</summary>
    public int GaGateCount
        => _catchAllGaGates.Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Load terminal gate assignments from a TS3 terminals.txt file.
    /// Returns an empty assigner if the file doesn't exist.
    /// </summary>
    public static TerminalGateAssigner Load(string terminalsFilePath)
    {
        // Missing, unreadable or malformed files all yield an empty assigner rather than an
        // exception, because the catch below swallows every error.
        var assigner = new TerminalGateAssigner();
        if (!File.Exists(terminalsFilePath)) return assigner;

        try
        {
            // The first non-blank line is treated as the header, so blank lines before it do not
            // shift which line gets skipped.
            var lines = File.ReadAllLines(terminalsFilePath)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrEmpty(l))
                .Skip(1); // skip CSV header

            foreach (var line in lines)
            {
                var parts = ParseCsvLine(line);
                if (parts.Length < 3) continue;

                var terminal = parts[1].Trim();
                // The gate field is quoted in the file, so it arrives as one CSV field and is
                // split on commas here, e.g. "A1, A2,,A3" gives A1, A2, A3.
                var gates = parts[2].Trim().Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(g => g.Trim()).Where(g => !string.IsNullOrEmpty(g)).ToList();

                if (gates.Count == 0) continue;

                // Three catch-all flavours: generic, Cargo, and GA
                bool isCatchAllGaTerminal = terminal.Contains("Catch all (GA)", StringComparison.OrdinalIgnoreCase)
                    || terminal.Contains("Catch all(GA)", StringComparison.OrdinalIgnoreCase);
                // The GA and Cargo checks must come before the generic one, since "Catch all (GA)"
                // also contains "Catch all".
                bool isCatchAllCargoTerminal = terminal.Contains("Catch all (Cargo)", StringComparison.OrdinalIgnoreCase)
                    || terminal.Contains("Catch all(Cargo)", StringComparison.OrdinalIgnoreCase);
                // The generic test already matches the GA and Cargo labels; the extra terms only
                // keep the meaning explicit.
                bool isCatchAllTerminal = terminal.Contains("Catch all", StringComparison.OrdinalIgnoreCase) 
                    || isCatchAllGaTerminal || isCatchAllCargoTerminal;

                if (isCatchAllGaTerminal)
                {
                    assigner._catchAllGaGates.AddRange(gates);
                    continue;
                }
                if (isCatchAllCargoTerminal)
                {
                    assigner._catchAllCargoGates.AddRange(gates);
                    continue;
                }
                if (isCatchAllTerminal)
                {
                    assigner._catchAllGates.AddRange(gates);
                    continue;
                }

                // Treat blank terminal names as catch all
                if (string.IsNullOrWhiteSpace(terminal))
                {
                    assigner._catchAllGates.AddRange(gates);
                    continue;
                }

                // Named terminal — extract operator codes (strip leading *, handle comma-separated)
                var operatorCodes = terminal.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(o => o.Trim().TrimStart('*'))
                    .Where(o => !string.IsNullOrEmpty(o) && !o.Contains("Catch", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // A terminal listing "*BAW,EZY" gives both BAW and EZY the same gates.
                foreach (var opCode in operatorCodes)
                {
                    if (!assigner._operatorGates.TryGetValue(opCode, out var existing))
                    {
                        existing = new List<string>();
                        assigner._operatorGates[opCode] = existing;
                    }
                    existing.AddRange(gates);
                }
            }
        }
        catch { }

        return assigner;
    }

    /// <summary>
    /// Assign a specific terminal gate for an operator + aircraft category.
    /// 
    /// Assignment order:
    /// 1. Try the operator's explicit gates (from terminals.txt).
    /// 2. If no explicit gates, fall back to the pool for the category
    ///    (Cargo → Catch all (Cargo), GA → Catch all (GA), Commercial → Catch all).
    /// 3. Returns empty string if no gates are available at all.
    /// </summary>
    public string AssignGate(string operatorCode, AircraftTypeMapper.FlightCategory category = AircraftTypeMapper.FlightCategory.Commercial)
    {
        List<string>? gates = null;

        // Try explicit operator gates first
        if (!string.IsNullOrWhiteSpace(operatorCode))
            _operatorGates.TryGetValue(operatorCode.Trim(), out gates);

        // Fall back to category-specific catch-all pool
        if (gates == null || gates.Count == 0)
        {
            // Cargo and GA fall back to the generic pool when their own pool is empty, so they
            // never get an empty result while generic gates exist.
            gates = category switch
            {
                AircraftTypeMapper.FlightCategory.Cargo => _catchAllCargoGates.Count > 0
                    ? _catchAllCargoGates : _catchAllGates,
                AircraftTypeMapper.FlightCategory.GA => _catchAllGaGates.Count > 0
                    ? _catchAllGaGates : _catchAllGates,
                _ => _catchAllGates
            };
        }

        // An empty string, never null, means no gate is available.
        if (gates.Count == 0) return "";

        // Round-robin per operator, or use a shared counter for catch-all
        var key = string.IsNullOrWhiteSpace(operatorCode) ? "__catchall__" : operatorCode.Trim();
        // Example: three gates and counter 4 gives gates[1]; the counter then becomes 5. It is
        // shared across categories for the same key, so a blank-code cargo call advances the same
        // count as a blank-code commercial call.
        if (!_counters.TryGetValue(key, out int counter)) counter = 0;
        var gate = gates[counter % gates.Count];
        _counters[key] = counter + 1;
        return gate;
    }

    /// <summary>
    /// Generate a terminals.txt where ALL commercial operator entries get the catch-all gates,
    /// while cargo operators (those in cargoOperators set) get the "Catch all (Cargo)" gates.
    /// Returns the new terminals.txt content as a string.
    /// </summary>
    public static string MakeCatchAllTerminals(string terminalsFilePath, IEnumerable<string> commercialOperators, IEnumerable<string> cargoOperators)
    {
        if (!File.Exists(terminalsFilePath)) return "";

        var commercialSet = new HashSet<string>(
            commercialOperators.Where(o => !string.IsNullOrWhiteSpace(o)),
            StringComparer.OrdinalIgnoreCase);
        var cargoSet = new HashSet<string>(
            cargoOperators.Where(o => !string.IsNullOrWhiteSpace(o)),
            StringComparer.OrdinalIgnoreCase);

        // Nothing to write, so no file content is produced at all.
        if (commercialSet.Count == 0 && cargoSet.Count == 0) return "";

        try
        {
            var lines = File.ReadAllLines(terminalsFilePath);
            if (lines.Length == 0) return "";

            // Does this source use "Catch all (Cargo)" instead of "Catch all"?
            bool usesCatchAllCargo = lines.Skip(1).Any(l =>
            {
                // ReadAllLines already splits off line endings; trimming '\r' is harmless here.
                var p = ParseCsvLine(l.TrimEnd('\r'));
                return p.Length >= 2 && (p[1].Contains("Catch all (Cargo)", StringComparison.OrdinalIgnoreCase)
                    || p[1].Contains("Catch all(Cargo)", StringComparison.OrdinalIgnoreCase));
            });

            // When the file has its own cargo catch-all, cargo operators go only on that line;
            // otherwise they are folded into the commercial list so they still get gates.
            var catchAllOps = usesCatchAllCargo
                ? commercialSet.OrderBy(o => o).ToList()
                : commercialSet.Concat(cargoSet).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(o => o).ToList();

            var commercialOpsStr = string.Join(",", catchAllOps);
            var cargoOpsStr = string.Join(",", cargoSet.OrderBy(o => o));

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(lines[0]); // CSV header

            foreach (var rawLine in lines.Skip(1))
            {
                var line = rawLine.TrimEnd('\r');
                // Blank lines are dropped from the output.
                if (string.IsNullOrWhiteSpace(line)) continue;

                var parts = ParseCsvLine(line);
                // Lines with too few fields are copied unchanged rather than dropped.
                if (parts.Length < 3) { sb.AppendLine(line); continue; }

                var number = parts[0].Trim();
                var terminal = parts[1].Trim();
                var gateField = parts[2].Trim();

                bool isCargoCatchAll = terminal.Contains("Catch all (Cargo)", StringComparison.OrdinalIgnoreCase)
                    || terminal.Contains("Catch all(Cargo)", StringComparison.OrdinalIgnoreCase);
                bool isGaCatchAll = terminal.Contains("Catch all (GA)", StringComparison.OrdinalIgnoreCase)
                    || terminal.Contains("Catch all(GA)", StringComparison.OrdinalIgnoreCase);
                // A blank terminal or a plain "Catch all" label is a pure catch-all, kept so that
                // operators missing from the lists still get its gates.
                bool isPureCatchAll = string.IsNullOrWhiteSpace(terminal)
                    || (!isCargoCatchAll && terminal.Contains("Catch all", StringComparison.OrdinalIgnoreCase));

                // Leave pure catch-all and GA catch-all lines exactly as they are
                if (isPureCatchAll || isGaCatchAll)
                {
                    sb.AppendLine(line);
                    continue;
                }

                if (isCargoCatchAll)
                {
                    if (!string.IsNullOrEmpty(cargoOpsStr))
                        sb.AppendLine($"{number},\"{cargoOpsStr}\",\"{gateField}\"");
                    else
                        sb.AppendLine(line); // no cargo operators configured — keep as is
                }
                else
                {
                    // Any named terminal — replace with catch-all commercial
                    if (!string.IsNullOrEmpty(commercialOpsStr))
                        sb.AppendLine($"{number},\"{commercialOpsStr}\",\"{gateField}\"");
                    // If no commercial ops configured, skip this line
                }
            }

            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Scan a terminals.txt file and return all explicit operator codes
    /// (excluding catch-all entries).
    /// </summary>
    public static HashSet<string> GetExplicitOperators(string terminalsFilePath)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(terminalsFilePath)) return set;

        try
        {
            var lines = File.ReadLines(terminalsFilePath).Skip(1);
            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd('\r');
                var parts = ParseCsvLine(line);
                if (parts.Length < 2) continue;
                var terminal = parts[1].Trim();
                // Any label containing "Catch all", including the Cargo and GA variants, is
                // excluded.
                if (string.IsNullOrWhiteSpace(terminal) || terminal.Contains("Catch all", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var op in terminal.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var clean = op.Trim().TrimStart('*');
                    if (!string.IsNullOrEmpty(clean))
                        set.Add(clean);
                }
            }
        }
        catch { }

        return set;
    }

    /// <summary>
    /// Commas inside double quotes stay in the field and the quotes are removed. Escaped quotes
    /// ("") are not supported: they just toggle the quote state twice.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        foreach (char c in line)
        {
            if (inQuotes)
            {
                if (c == '"') inQuotes = false;
                else current.Append(c);
            }
            else
            {
                if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
        }
        // Always returns at least one field, so an empty line gives a single empty field.
        fields.Add(current.ToString());
        return fields.ToArray();
    }
}
