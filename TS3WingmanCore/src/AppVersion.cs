namespace TS3Wingman.Core;

/// <summary>
/// Being const, callers in other assemblies keep the old value until rebuilt.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Semantic version (MAJOR.MINOR.PATCH) for the running application.
    /// </summary>
    public const string Current = "1.0.2";
}
