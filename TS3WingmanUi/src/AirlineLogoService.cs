using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace TS3Wingman.Ui;

/// <summary>
/// Static service that keeps an in-memory cache keyed by ICAO code, disk copies under
/// AppData\TS3Wingman\logos, and ETags in etags.json so conditional requests still work after a
/// restart.
/// </summary>
public static class AirlineLogoService
{
    /// <summary>
    /// Null results are cached too. Once a code is in here, the server is not contacted for it
    /// again in this process. Keys compare ordinally, so "DLH" and "dlh" are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage?> _cache = new();
    private static readonly HttpClient _http;
    private static readonly string DataRoot;
    private static readonly string LogoDir;
    private static readonly string ManufacturerDir;
    private static readonly string ETagPath;
    private static string? _serverUrl;
    private static Dictionary<string, string> _etags = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _etagLock = new();

    static AirlineLogoService()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

        DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TS3Wingman");
        LogoDir = Path.Combine(DataRoot, "logos");
        ManufacturerDir = Path.Combine(DataRoot, "logos", "manufacturer");
        ETagPath = Path.Combine(DataRoot, "logos", "etags.json");
    }

    public static void SetServerUrl(string? serverUrl)
    {
        _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.TrimEnd('/');
        LoadEtags();
    }

    /// <summary>
    /// Fetches the airline logo. Contacts the server first (with If-None-Match caching)
    /// so that pushed logo updates arrive immediately. Falls back to the local cache only
    /// when the server is unreachable.
    /// </summary>
    public static async Task<BitmapImage?> FetchAsync(string icaoCode)
    {
        if (string.IsNullOrWhiteSpace(icaoCode)) return null;
        if (_cache.TryGetValue(icaoCode, out var cached)) return cached;

        Directory.CreateDirectory(LogoDir);
        var filePath = Path.Combine(LogoDir, icaoCode + ".png");

        var result = await ServerFetchAsync(
            _serverUrl + "/logos/airlines/" + icaoCode + ".png",
            filePath,
            icaoCode);

        // A 404 counts as reachable with no bitmap. It is cached as null and the disk copy is not
        // consulted, because the 404 branch already deleted it.
        if (result.Reachable)
        {
            _cache[icaoCode] = result.Bitmap;
            return result.Bitmap;
        }

        if (File.Exists(filePath))
        {
            var fromDisk = LoadFromFile(filePath);
            _cache[icaoCode] = fromDisk;
            return fromDisk;
        }

        _cache[icaoCode] = null;
        return null;
    }

    /// <summary>
    /// Fetches a manufacturer image. Contacts the server first (with If-None-Match caching)
    /// so that pushed updates arrive immediately. Falls back to the local disk cache only
    /// when the server is unreachable.
    /// </summary>
    public static async Task<BitmapImage?> FetchManufacturerAsync(string fileName)
    {
        // fileName, including its extension, goes straight into both the URL and the disk path.
        // Manufacturer images are not kept in memory, so every call makes a conditional request.
        Directory.CreateDirectory(ManufacturerDir);
        var diskPath = Path.Combine(ManufacturerDir, fileName);
        // The "mfr_" prefix keeps manufacturer keys apart from airline ICAO keys in the shared
        // ETag file.
        var etagKey = "mfr_" + fileName;

        var result = await ServerFetchAsync(
            _serverUrl + "/logos/manufacturer/" + fileName,
            diskPath,
            etagKey);

        if (result.Reachable)
            return result.Bitmap;

        if (File.Exists(diskPath))
            return LoadFromFile(diskPath);

        return null;
    }

    private record ServerFetchResult(bool Reachable, BitmapImage? Bitmap);

    /// <summary>
    /// Fetches an asset from the server with conditional-request caching (ETag / If-None-Match).
    /// - 200 OK → writes new file + updates ETag, returns Reachable=true with the new image.
    /// - 304 Not Modified → local file is up to date, returns Reachable=true with the cached file.
    /// - 404 Not Found → deletes the local file and its ETag, returns Reachable=true without an image.
    /// - Any other error → Reachable=false so the caller can fall back to the local disk cache.
    /// </summary>
    private static async Task<ServerFetchResult> ServerFetchAsync(
        string url, string savePath, string etagKey)
    {
        if (_serverUrl is null)
            return new ServerFetchResult(false, null);

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);

            // Send conditional header if we have a stored ETag and the disk file exists.
            string? stored;
            lock (_etagLock) { _etags.TryGetValue(etagKey, out stored); }

            // If-None-Match is sent only when the file exists. A 304 with no local file would
            // leave nothing to load.
            if (stored is not null && File.Exists(savePath))
                req.Headers.TryAddWithoutValidation("If-None-Match", stored);

            using var resp = await _http.SendAsync(req);

            // If the file vanished after the header was added, a 304 falls through to the
            // IsSuccessStatusCode check. That check treats it as unreachable, because 304 is not
            // 2xx.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotModified && File.Exists(savePath))
                return new ServerFetchResult(true, LoadFromFile(savePath));

            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                if (File.Exists(savePath)) File.Delete(savePath);
                lock (_etagLock) { _etags.Remove(etagKey); SaveEtags(); }
                return new ServerFetchResult(true, null);
            }

            if (!resp.IsSuccessStatusCode)
                return new ServerFetchResult(false, null);

            var body = await resp.Content.ReadAsByteArrayAsync();
            // A body this short counts as unreachable, so the existing disk copy is kept and used
            // instead.
            if (body.Length < 100) // reject HTML/error pages
                return new ServerFetchResult(false, null);

            // Decoded first: a body that is no image throws here, before it or its ETag is saved,
            // and the disk copy stays usable.
            var bitmap = LoadFromBytes(body);

            // The ETag is stored only after this write succeeds, so a failed write leaves the
            // previous ETag paired with the previous file.
            await File.WriteAllBytesAsync(savePath, body);

            // Persist the ETag so the next startup can use a conditional request.
            var newEtag = resp.Headers.ETag?.ToString();
            if (newEtag is not null)
                lock (_etagLock) { _etags[etagKey] = newEtag; SaveEtags(); }

            return new ServerFetchResult(true, bitmap);
        }
        catch
        {
            return new ServerFetchResult(false, null);
        }
    }

    private static void LoadEtags()
    {
        try
        {
            // If the file is missing or unreadable, the current dictionary stays as it is.
            if (File.Exists(ETagPath))
                _etags = new(JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(ETagPath)) ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    private static void SaveEtags()
    {
        try
        {
            // SaveEtags can run before any fetch has created the folder.
            Directory.CreateDirectory(LogoDir);
            File.WriteAllText(ETagPath, JsonSerializer.Serialize(_etags));
        }
        catch { }
    }

    public static BitmapImage LoadFromFile(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes during EndInit so the file is not held open and can later be overwritten
        // or deleted. Freeze lets the image be used from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    public static BitmapImage LoadFromBytes(byte[] bytes)
    {
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bmp.BeginInit();
        // OnLoad reads the stream fully during EndInit, so disposing it when the method returns
        // does not affect the image.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
