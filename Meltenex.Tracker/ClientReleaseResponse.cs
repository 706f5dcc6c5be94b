namespace Meltenex.Tracker;

/// <summary>
/// Release-Manifest für den Client.
/// </summary>
public sealed record ClientReleaseResponse(string Version, string DownloadUrl, string Sha256);
