/*
 * A named taxiway polyline; each point is read as x, z.
 */
using System.Text.Json;

namespace TS3Wingman.Core;

public sealed record TaxiwayFeatureDto(
    string Name,
    float[][] Points
);
