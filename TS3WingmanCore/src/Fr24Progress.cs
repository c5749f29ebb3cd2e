/*
 * Immutable snapshot of progress through a numbered series of calls, each covering one time slice
 * and direction.
 */
namespace TS3Wingman.Core;

/// <summary>
/// The token counts and Message default to null when a caller leaves them out.
/// </summary>
public sealed record Fr24Progress(
    int CallIndex,
    int TotalCalls,
    string Direction,
    DateTimeOffset SliceFromUtc,
    DateTimeOffset SliceToUtc,
    string Url,
    int PageRows,
    int TotalRows,
    bool UsedCache,
    int? TokensUsed = null,
    int? TokensRemaining = null,
    string? Message = null);
