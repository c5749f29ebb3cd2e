/*
 * Fits and applies a 2D similarity transform that carries OSM world X/Z points into simulator 3d
 * metres, and caches one fit per airport code as JSON. Solve turns matched point pairs into a
 * calibration. Apply and InverseApply map points in each direction. Load and Save persist the fit
 * under the application data folder, keyed by the trimmed, upper-cased code.
 */
using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// Similarity transform (rotation, uniform scale, translation) from OSM
/// <c>world</c> space to the simulator's <c>3d</c> space (metres).
/// </summary>
public sealed record TaxiwayCalibration(
    double RotationRad,
    double Scale,
    double Dx,
    double Dz
)
{
    public static readonly TaxiwayCalibration Identity = new(0, 1, 0, 0);

    /// <summary>Map a world-space point into 3d (logical) metres.</summary>
    public (float X, float Z) Apply(float x, float z)
    {
        // Rotation and scale are folded into one 2×2 matrix. With RotationRad = π/2 and Scale 1,
        // the point (1, 0) maps to (0, 1) before the offset is added.
        var c = Math.Cos(RotationRad) * Scale;
        var s = Math.Sin(RotationRad) * Scale;
        var xr = x * c - z * s;
        var zr = x * s + z * c;
        return ((float)(xr + Dx), (float)(zr + Dz));
    }

    /// <summary>Map a 3d point back into world space.</summary>
    public (float X, float Z) InverseApply(float qx, float qz)
    {
        // A near-zero scale cannot be inverted, so the point is returned unchanged rather than
        // divided by roughly zero.
        if (Scale < 1e-9) return (qx, qz);
        var c = Math.Cos(-RotationRad) / Scale;
        var s = Math.Sin(-RotationRad) / Scale;
        var dx = qx - Dx;
        var dz = qz - Dz;
        return ((float)(dx * c - dz * s), (float)(dx * s + dz * c));
    }

    /// <summary>
    /// Least-squares similarity fit from world peg points → 3d XZ targets.
    /// Closed-form 2D Procrustes.
    /// </summary>
    public static TaxiwayCalibration? Solve(
        IReadOnlyList<((float X, float Z) World, (float X, float Z) Target3d)> pairs)
    {
        // At least two pairs are needed to fix rotation and scale.
        if (pairs.Count < 2) return null;

        double cxs = 0, czs = 0, cxq = 0, czq = 0;
        foreach (var (w, t) in pairs)
        {
            cxs += w.X; czs += w.Z;
            cxq += t.X; czq += t.Z;
        }
        var n = pairs.Count;
        cxs /= n; czs /= n; cxq /= n; czq /= n;

        // Worked example: (0,0)→(0,0) and (1,0)→(0,2) give dotNum 0, crossNum 1 and denomS 0.5.
        // That yields rot π/2, scale 2 and zero translation, so Apply(1,0) returns (0,2).
        double dotNum = 0, crossNum = 0, denomS = 0;
        foreach (var (w, t) in pairs)
        {
            var dxs = w.X - cxs; var dzs = w.Z - czs;
            var dxq = t.X - cxq; var dzq = t.Z - czq;
            dotNum += dxs * dxq + dzs * dzq;
            crossNum += dxs * dzq - dzs * dxq;
            denomS += dxs * dxs + dzs * dzs;
        }
        // If all world points coincide there is no spread, so no rotation or scale can be
        // recovered.
        if (denomS < 1e-6) return null;

        var rot = Math.Atan2(crossNum, dotNum);
        var scale = Math.Sqrt(dotNum * dotNum + crossNum * crossNum) / denomS;
        var c = Math.Cos(rot) * scale;
        var s = Math.Sin(rot) * scale;
        var tx = cxq - (cxs * c - czs * s);
        var tz = czq - (cxs * s + czs * c);
        return new TaxiwayCalibration(rot, scale, tx, tz);
    }

    /// <summary>
    /// Trimming and upper-casing make " kjfk" and "KJFK" share one cache file.
    /// </summary>
    public static string GetCachePath(string icao) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TS3Wingman", "taxiway-calibration", $"{icao.Trim().ToUpperInvariant()}.json");

    /// <summary>
    /// Returns null when the file is missing or cannot be read or parsed.
    /// </summary>
    public static TaxiwayCalibration? Load(string icao)
    {
        var path = GetCachePath(icao);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<TaxiwayCalibration>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string icao, TaxiwayCalibration cal)
    {
        var path = GetCachePath(icao);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(cal));
    }
}
