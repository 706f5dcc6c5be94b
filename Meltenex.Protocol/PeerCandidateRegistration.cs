/*
 * Defines the records a peer exchanges with the tracker: its connection candidates, registering
 * them, leaving, looking them up, and requesting the roster. Each request carries the user id, the
 * password and optional request authentication.
 */
namespace Meltenex.Protocol;

public sealed record PeerConnectionCandidate(
    string Foundation,
    PeerTransportProtocol Protocol,
    string Address,
    int Port,
    PeerCandidateType Type,
    int Priority);

/// <summary>
/// When omitted, Status defaults to 'A' and RelayAvailable defaults to false.
/// </summary>
public sealed record PeerCandidateRegistration(
    string UserId,
    string Password,
    IReadOnlyList<PeerConnectionCandidate> Candidates,
    string Nickname = "",
    UserInfoWireProfile? Profile = null,
    char Status = 'A',
    TrackerRequestAuthentication? Authentication = null,
    bool RelayAvailable = false);

public sealed record PeerCandidateDeparture(
    string UserId,
    string Password,
    TrackerRequestAuthentication? Authentication = null);

public sealed record PeerCandidateLookup(
    string UserId,
    string Password,
    string RequesterUserId = "",
    TrackerRequestAuthentication? Authentication = null);

public sealed record PeerCandidateRosterRequest(
    string UserId,
    string Password,
    TrackerRequestAuthentication? Authentication = null);
