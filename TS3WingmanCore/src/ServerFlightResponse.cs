using System.Collections.Generic;

namespace TS3Wingman.Core;

// ─── SERVER RESPONSE MODEL ──────────────────────────────────────────────────

public record ServerFlightResponse(List<Fr24FlightRow> Flights, string Tier, bool FromCache,
    int TotalDownloads, int TotalArrivals, int TotalDepartures);
