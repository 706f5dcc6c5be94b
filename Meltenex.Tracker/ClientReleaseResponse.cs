namespace Meltenex.Tracker;

/// <summary>
/// The release manifest for the client.
/// </summary>
public sealed record ClientReleaseResponse(string Version, string DownloadUrl, string Sha256);
