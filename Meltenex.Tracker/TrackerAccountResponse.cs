namespace Meltenex.Tracker;

/// <summary>
/// Antwort auf eine Account-Erstellung.
/// </summary>
public sealed record TrackerAccountResponse(bool Accepted, string? UserId, string? Nickname, string? Error);
