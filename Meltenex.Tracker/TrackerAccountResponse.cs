namespace Meltenex.Tracker;

/// <summary>
/// The answer to an account creation.
/// </summary>
public sealed record TrackerAccountResponse(bool Accepted, string? UserId, string? Nickname, string? Error);
