namespace Meltenex.Tracker;

/// <summary>
/// Payload für die HTTP-Account-Erstellung des Clients.
/// </summary>
public sealed record TrackerAccountRequest(string UserId, string Nickname, string Password);
