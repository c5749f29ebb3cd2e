using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TS3Wingman.Core;

/// <summary>
/// Computes magnetic declination (magnetic variation) in-process from the World Magnetic Model,
/// so a true heading can be converted to a magnetic heading.
///
/// Implements the standard WMM spherical-harmonic synthesis (degree 12)
/// using the embedded WMM.COF coefficients. Sign convention:
/// declination is EAST-positive; magnetic north lies EAST of true north where declination is
/// positive. So true-minus-declination = magnetic heading.
///
/// The model is computed once per airport and cached, so all aircraft at a
/// field share a consistent value.
/// </summary>
public static class MagneticVariation
{
    /// <summary>
    /// Coefficients are stored up to degree and order 12; rows with a higher degree are discarded
    /// when the file is read.
    /// </summary>
    private const int MaxDegree = 12;

    // WGS-84 / WMM ellipsoid parameters.
    private const double EarthSemimajorKm = 6378.137;
    private const double EarthReciprocalFlattening = 298.257223563;
    private const double GeomagReferenceKm = 6371.2;

    /// <summary>
    /// Indexed [n, m]; entries never read from the file stay zero, so a short coefficient file
    /// yields a truncated model rather than an error.
    /// </summary>
    private static readonly double[,] _g = new double[MaxDegree + 1, MaxDegree + 1];
    private static readonly double[,] _h = new double[MaxDegree + 1, MaxDegree + 1];
    private static readonly double[,] _dg = new double[MaxDegree + 1, MaxDegree + 1];
    private static readonly double[,] _dh = new double[MaxDegree + 1, MaxDegree + 1];
    private static readonly double _baseYear;
    private static readonly bool _loaded;

    // ICAO -> declination cache so the synthesis runs once per airport.
    private static readonly Dictionary<string, double> _icaoCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any failure leaves _loaded false, and every later declination is then 0, so headings pass
    /// through unchanged as true.
    /// </summary>
    static MagneticVariation()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string? resource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("WMM.COF", StringComparison.OrdinalIgnoreCase));
            if (resource is null)
            {
                return;
            }

            using Stream? s = asm.GetManifestResourceStream(resource);
            if (s is null)
            {
                return;
            }
            using var reader = new StreamReader(s);

            // First line is the model header (model version + epoch date).
            string? header = reader.ReadLine();
            if (header is null)
            {
                return;
            }
            string[] hp = header.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first token of the header must parse as the epoch year, or the model is treated
            // as absent.
            if (hp.Length == 0 || !double.TryParse(hp[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _baseYear))
            {
                return;
            }

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Each data row needs n, m, g, h, dg, dh; shorter rows are ignored.
                if (p.Length < 6)
                {
                    continue;
                }
                // Lines outside the degree/order bounds (such as the end-of-data sentinel)
                // are skipped.
                if (!int.TryParse(p[0], out int n) || n > MaxDegree
                    || !int.TryParse(p[1], out int m) || m > n)
                {
                    continue;
                }
                // One unparseable value drops the whole row, leaving that n, m term at zero.
                if (!double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double gv)
                    || !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double hv)
                    || !double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double dgv)
                    || !double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double dhv))
                {
                    continue;
                }
                _g[n, m] = gv;
                _h[n, m] = hv;
                _dg[n, m] = dgv;
                _dh[n, m] = dhv;
            }
            // Set only after the full read, so a partly read file that throws still counts as not
            // loaded.
            _loaded = true;
        }
        catch
        {
            _loaded = false; // declination 0 if the model can't load — graceful degradation
        }
    }

    /// <summary>Magnetic declination in degrees (east-positive) at an airport's location.</summary>
    public static double GetDeclinationDeg(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao))
        {
            return 0.0;
        }
        // The upper-cased key keeps the cache and the airport lookup consistent for mixed-case
        // input.
        string key = icao.ToUpperInvariant();
        if (_icaoCache.TryGetValue(key, out double cached))
        {
            return cached;
        }

        AirportDatabase.AirportInfo? info = AirportDatabase.Get(key);
        if (info is null)
        {
            // Unknown airports are not cached, so each call retries the lookup.
            return 0.0; // unknown airport: don't cache, fall back to true
        }

        if (!double.TryParse(info.Lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
            || !double.TryParse(info.Lon, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
        {
            return 0.0;
        }

        // The first call fixes the value for the process lifetime; later dates do not refresh a
        // cached airport.
        double d = ComputeDeclinationDeg(lat, lon, 0.0, DateTime.UtcNow);
        // The dictionary has no locking, so concurrent first calls for different airports are not
        // coordinated.
        _icaoCache[key] = d;
        return d;
    }

    /// <summary>
    /// Converts a true heading to magnetic for the given airport (true - declination,
    /// normalised 0–360).
    /// </summary>
    public static float TrueToMagnetic(float trueHeadingDeg, string icao)
    {
        double dec = GetDeclinationDeg(icao);
        // The double modulo keeps negative results in range: 5 − 12 = −7 → 353.
        double m = ((trueHeadingDeg - dec) % 360.0 + 360.0) % 360.0;
        return (float)m;
    }

    /// <summary>Pure declination synthesis at an arbitrary point/time/altitude-above-geoid.</summary>
    public static double ComputeDeclinationDeg(double latDeg, double lonDeg, double altKm, DateTime utc)
    {
        if (!_loaded)
        {
            return 0.0;
        }

        // Decimal year minus the model base epoch, for secular-variation scaling.
        double tc = DecimalYear(utc) - _baseYear;

        // Epoch-adjusted coefficients (only n ≤ 12 entries are populated).
        var cn = new double[MaxDegree + 1, MaxDegree + 1];
        var ss = new double[MaxDegree + 1, MaxDegree + 1];
        for (int n = 1; n <= MaxDegree; n++)
        {
            for (int m = 0; m <= n; m++)
            {
                // Linear secular variation: with tc = 2.5, g = 100 and dg = 4 give 110.
                cn[n, m] = _g[n, m] + tc * _dg[n, m];
                ss[n, m] = _h[n, m] + tc * _dh[n, m];
            }
        }

        // WGS-84 → geocentric spherical coordinates.
        double phi = latDeg * Math.PI / 180.0;
        double lambda = lonDeg * Math.PI / 180.0;
        double flat = 1.0 / EarthReciprocalFlattening;
        double e2 = flat * (2.0 - flat); // first eccentricity squared

        double sin = Math.Sin(phi);
        double cos = Math.Cos(phi);
        // Prime-vertical radius of curvature at this geodetic latitude.
        double rc = EarthSemimajorKm / Math.Sqrt(1.0 - e2 * sin * sin);
        double p = (rc + altKm) * cos;                    // distance from the polar axis
        double z = (rc * (1.0 - e2) + altKm) * sin;       // height above the equatorial plane

        double r = Math.Sqrt(p * p + z * z);
        // Geocentric latitude, which differs slightly from the geodetic phi except at the equator
        // and poles.
        double theta = Math.Asin(z / r);                  // geocentric latitude
        double st = Math.Sin(theta);
        double ct = Math.Cos(theta);

        // Schmidt semi-normalised associated Legendre functions P[n][m] and their
        // derivatives wrt geocentric latitude dP[n][m], computed by recursion.
        var pl = new double[MaxDegree + 2, MaxDegree + 2];
        var dp = new double[MaxDegree + 2, MaxDegree + 2];
        // Arrays are sized MaxDegree + 2 so the n − 2 and m − 1 look-backs stay in bounds.
        pl[0, 0] = 1.0;
        dp[0, 0] = 0.0;

        for (int n = 1; n <= MaxDegree; n++)
        {
            for (int m = 0; m <= n; m++)
            {
                if (n == m)
                {
                    // Sectoral: P_nn = cosθ·P_(n-1)(n-1); derivative uses the previous diagonal.
                    pl[n, m] = ct * pl[n - 1, m - 1];
                    dp[n, m] = ct * dp[n - 1, m - 1] - st * pl[n - 1, m - 1];
                }
                else if (n == 1 || m == n - 1)
                {
                    // Covers m = n − 1, where the n − 2 term would refer to an order above its
                    // degree and is taken as zero.
                    pl[n, m] = st * pl[n - 1, m];
                    dp[n, m] = st * dp[n - 1, m] + ct * pl[n - 1, m];
                }
                else
                {
                    // Three-term recursion factor; n = 3, m = 1 gives (4 − 1) / (5 × 3) = 0.2.
                    double k = ((double)(n - 1) * (n - 1) - m * m)
                               / ((double)(2 * n - 1) * (2 * n - 3));
                    pl[n, m] = st * pl[n - 1, m] - k * pl[n - 2, m];
                    dp[n, m] = st * dp[n - 1, m] + ct * pl[n - 1, m] - k * dp[n - 2, m];
                }
            }
        }

        // Schmidt normalisation.
        var snorm = new double[MaxDegree + 2, MaxDegree + 2];
        snorm[0, 0] = 1.0;
        for (int n = 1; n <= MaxDegree; n++)
        {
            // The m = 0 factor is (2n − 1)/n times the previous one: n = 2 gives 1 × 3/2 = 1.5.
            snorm[n, 0] = snorm[n - 1, 0] * (2.0 * n - 1.0) / n;

            // The factor 2 applies only at m = 1, the Schmidt step for the first non-zonal order;
            // it is reset to 1 afterwards.
            double two = 2.0;
            for (int m = 0; m <= n; m++)
            {
                if (m > 0)
                {
                    snorm[n, m] = snorm[n, m - 1] * Math.Sqrt((n - m + 1) * two / (n + m));
                    two = 1.0;
                }
                pl[n, m] *= snorm[n, m];
                dp[n, m] *= snorm[n, m];
            }
        }

        // Spherical-harmonic sums for the field components (x = north, y = east, z = down).
        double x = 0.0, y = 0.0, z2 = 0.0;
        double ratio = GeomagReferenceKm / r;
        // Starts at (a/r)² so the first multiply gives (a/r)³ for n = 1.
        double pw = ratio * ratio;            // (a/r)^(n+2), raised at the top of each loop

        for (int n = 1; n <= MaxDegree; n++)
        {
            pw *= ratio;
            for (int m = 0; m <= n; m++)
            {
                double cml = Math.Cos(m * lambda);
                double sml = Math.Sin(m * lambda);
                double gnm = cn[n, m];
                double hnm = ss[n, m];

                x += -pw * (gnm * cml + hnm * sml) * dp[n, m];
                // Divides by cos of geocentric latitude, so the east sum becomes singular exactly
                // at the poles.
                y += pw * m * (gnm * sml - hnm * cml) * pl[n, m] / ct;
                z2 += -(n + 1) * pw * (gnm * cml + hnm * sml) * pl[n, m];
            }
        }

        // Rotate geocentric north/vertical back to geodetic using the latitude difference.
        double psi = theta - phi;
        double cp = Math.Cos(psi);
        double sp = Math.Sin(psi);
        double northGeo = x * cp - z2 * sp;

        // Declination D = atan2(east, north), east-positive.
        double declRad = Math.Atan2(y, northGeo);
        return declRad * 180.0 / Math.PI;
    }

    /// <summary>UTC year with fractional part — the WMM convention for epoch comparison.</summary>
    private static double DecimalYear(DateTime utc)
    {
        int year = utc.Year;
        DateTime yearStart = new(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime nextYearStart = new(year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The leap-year length is used for the divisor: mid-year 2024 is about 2024.5.
        return year + (utc - yearStart).TotalDays / (nextYearStart - yearStart).TotalDays;
    }
}
