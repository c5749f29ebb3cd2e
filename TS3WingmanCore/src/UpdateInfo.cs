namespace TS3Wingman.Core;

/// <summary>
/// Reply of GET /api/version: the newest client version and where its installer is.
/// </summary>
public sealed record UpdateInfo(string Version, string DownloadUrl);
