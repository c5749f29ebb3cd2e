/*
 * Builds a spatial lookup that answers which named taxiway is closest to a simulator X/Z position.
 * Build runs OSM features through a calibration, or the identity, and adds learned features as
 * given. Each consecutive point pair becomes a segment, which is registered in every grid cell its
 * bounding box touches. NearestName then checks only the 3×3 cells around the query. The static
 * helpers cache raw feature lists per airport code as JSON and produce calibrated copies.
 */
namespace TS3Wingman.Core;

/// <summary>
/// Grid-hashed nearest-name lookup over taxiway polylines: a hash map from
/// grid cell to segment list, and a spatial scan of the 3×3 neighbourhood
/// around the query point.
/// </summary>
public sealed class TaxiwayIndex
{
    /// <summary>
    /// With the 20 m default search radius, well under one cell, any segment within range lies in
    /// the query cell or one of its eight neighbours.
    /// </summary>
    private const float CellSize = 100f; // metres
    private readonly Dictionary<(int, int), List<Segment>> _cells = new();

    public int SegmentCount { get; private set; }
    public int FeatureCount { get; private set; }

    public static TaxiwayIndex Build(
        IEnumerable<TaxiwayFeatureDto> osmFeatures,
        TaxiwayCalibration? cal = null,
        IEnumerable<TaxiwayFeatureDto>? learnedFeatures = null)
    {
        cal ??= TaxiwayCalibration.Identity;
        var idx = new TaxiwayIndex();
        foreach (var f in osmFeatures)
        {
            // Features without a name or with fewer than two points add nothing and are not
            // counted.
            if (f.Points.Length < 2 || string.IsNullOrWhiteSpace(f.Name))
                continue;
            idx.FeatureCount++;
            for (var i = 0; i < f.Points.Length - 1; i++)
            {
                var a = f.Points[i];
                var b = f.Points[i + 1];
                if (a.Length < 2 || b.Length < 2) continue;
                var (ax, az) = cal.Apply(a[0], a[1]);
                var (bx, bz) = cal.Apply(b[0], b[1]);
                idx.AddSegment(new Segment(ax, az, bx, bz, f.Name));
            }
        }

        // Learned points skip calibration and are used as stored coordinates.
        if (learnedFeatures != null)
        {
            foreach (var f in learnedFeatures)
            {
                if (f.Points.Length < 2 || string.IsNullOrWhiteSpace(f.Name))
                    continue;
                idx.FeatureCount++;
                for (var i = 0; i < f.Points.Length - 1; i++)
                {
                    var a = f.Points[i];
                    var b = f.Points[i + 1];
                    if (a.Length < 2 || b.Length < 2) continue;
                    idx.AddSegment(new Segment(a[0], a[1], b[0], b[1], f.Name));
                }
            }
        }
        return idx;
    }

    /// <summary>Return a copy of the features with the calibration applied to every point.</summary>
    public static List<TaxiwayFeatureDto> ApplyCalibration(
        IEnumerable<TaxiwayFeatureDto> features,
        TaxiwayCalibration cal)
    {
        var outList = new List<TaxiwayFeatureDto>();
        foreach (var f in features)
        {
            var pts = new float[f.Points.Length][];
            for (var i = 0; i < f.Points.Length; i++)
            {
                // Points shorter than two entries keep the same array reference. Longer points are
                // rebuilt from x and z only, so any extra entries are dropped.
                if (f.Points[i].Length < 2)
                {
                    pts[i] = f.Points[i];
                    continue;
                }
                var (x, z) = cal.Apply(f.Points[i][0], f.Points[i][1]);
                pts[i] = new[] { x, z };
            }
            outList.Add(new TaxiwayFeatureDto(f.Name, pts));
        }
        return outList;
    }

    private void AddSegment(Segment s)
    {
        SegmentCount++;
        // Cells come from the segment's bounding box. For example, (50,50)→(250,120) covers X
        // cells 0–2 and Z cells 0–1, six cells in all, even if the line itself misses some of
        // them.
        var minCellX = (int)Math.Floor(Math.Min(s.X1, s.X2) / CellSize);
        var maxCellX = (int)Math.Floor(Math.Max(s.X1, s.X2) / CellSize);
        var minCellZ = (int)Math.Floor(Math.Min(s.Z1, s.Z2) / CellSize);
        var maxCellZ = (int)Math.Floor(Math.Max(s.Z1, s.Z2) / CellSize);
        for (var cx = minCellX; cx <= maxCellX; cx++)
        {
            for (var cz = minCellZ; cz <= maxCellZ; cz++)
            {
                var key = (cx, cz);
                if (!_cells.TryGetValue(key, out var list))
                {
                    list = new List<Segment>(4);
                    _cells[key] = list;
                }
                list.Add(s);
            }
        }
    }

    /// <summary>
    /// Returns the name of the nearest segment within <paramref name="maxDistanceMeters"/>,
    /// or <c>null</c> if nothing qualifies.
    /// </summary>
    public string? NearestName(float x, float z, float maxDistanceMeters = 20f)
    {
        var cx = (int)Math.Floor(x / CellSize);
        var cz = (int)Math.Floor(z / CellSize);
        // Distances are compared squared, so no square root is taken. Strict "<" means a hit
        // exactly at the limit is rejected, and on ties the first segment found is kept.
        var best = maxDistanceMeters * maxDistanceMeters;
        string? bestName = null;
        // A segment spanning several of these cells may be measured more than once, which does not
        // change the result.
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!_cells.TryGetValue((cx + dx, cz + dz), out var list)) continue;
                foreach (var s in list)
                {
                    var d = SegmentDistanceSq(x, z, s);
                    if (d < best)
                    {
                        best = d;
                        bestName = s.Name;
                    }
                }
            }
        }
        return bestName;
    }

    private static float SegmentDistanceSq(float px, float pz, Segment s)
    {
        var dx = s.X2 - s.X1;
        var dz = s.Z2 - s.Z1;
        var lenSq = dx * dx + dz * dz;
        if (lenSq < 1e-6f)
        {
            var ex = px - s.X1;
            var ez = pz - s.Z1;
            return ex * ex + ez * ez;
        }
        // t is the projection onto the segment, clamped to its ends. For the segment (0,0)–(10,0)
        // and the point (15,3), t is 1.5, clamped to 1, so the nearest point is (10,0) and the
        // distance squared is 34.
        var t = ((px - s.X1) * dx + (pz - s.Z1) * dz) / lenSq;
        if (t < 0) t = 0;
        else if (t > 1) t = 1;
        var cx = s.X1 + t * dx;
        var cz = s.Z1 + t * dz;
        var ex2 = px - cx;
        var ez2 = pz - cz;
        return ex2 * ex2 + ez2 * ez2;
    }

    private readonly record struct Segment(float X1, float Z1, float X2, float Z2, string Name);

    /// <summary>
    /// Uses a separate folder from the calibration cache, with the same code normalisation.
    /// </summary>
    public static string GetCachePath(string icao) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TS3Wingman", "taxiways", $"{icao.Trim().ToUpperInvariant()}.json");

    /// <summary>
    /// Returns null on a missing file or on any read or parse error.
    /// </summary>
    public static List<TaxiwayFeatureDto>? LoadCached(string icao)
    {
        var path = GetCachePath(icao);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return System.Text.Json.JsonSerializer.Deserialize<List<TaxiwayFeatureDto>>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any existing file.
    /// </summary>
    public static void SaveCached(string icao, List<TaxiwayFeatureDto> features)
    {
        var path = GetCachePath(icao);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(features));
    }
}
