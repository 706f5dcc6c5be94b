namespace Meltenex.Tracker;

/// <summary>
/// The community's public figures, answered by the status route and shown on the dashboard.
/// </summary>
public sealed record TrackerStatusResponse(
    string CommunityName,
    string CommunityDescription,
    string AdministratorId,
    string Version,
    int Accounts,
    int OnlinePeers);
