namespace Meltenex.Tracker;

/// <summary>
/// The payload with which a client creates an account over HTTP.
/// </summary>
public sealed record TrackerAccountRequest(string UserId, string Nickname, string Password);
