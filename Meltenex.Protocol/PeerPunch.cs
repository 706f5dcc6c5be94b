/*
 * Immutable message records for peer rendezvous: a punch request names a target user, a poll
 * carries credentials and an optional wait, and an instruction can nest relay details.
 */
namespace Meltenex.Protocol;

public sealed record PeerRelayInstruction(
    string SessionId,
    string PeerAUserId,
    string PeerBUserId,
    string RelayUserId,
    string RelayAddress,
    int RelayPort,
    string Token,
    DateTimeOffset ExpiresAt,
    PeerRelayRole Role);

public sealed record PeerPunchRequest(
    string UserId,
    string TargetUserId,
    string Password,
    string RequestId,
    PeerRendezvousPurpose Purpose = PeerRendezvousPurpose.UdpPunch,
    string Token = "",
    long SignedAtUnixSeconds = 0,
    string Signature = "");

/// <summary>
/// WaitSeconds defaults to zero, and Authentication is optional alongside the password.
/// </summary>
public sealed record PeerPunchPoll(
    string UserId,
    string Password,
    TrackerRequestAuthentication? Authentication = null,
    int WaitSeconds = 0);

/// <summary>
/// Purpose defaults to UdpPunch, and Relay stays null unless relay details are attached.
/// </summary>
public sealed record PeerPunchInstruction(
    string RequestId,
    string RequesterUserId,
    DateTimeOffset CreatedAt,
    PeerRendezvousPurpose Purpose = PeerRendezvousPurpose.UdpPunch,
    string TargetUserId = "",
    string Token = "",
    long SignedAtUnixSeconds = 0,
    string Signature = "",
    PeerRelayInstruction? Relay = null);
