/*
 * Value sets shared by the protocol layer for peer reachability, connection candidates, relay
 * roles, transports, rendezvous purposes and outcomes, and chat wire message kinds.
 */
namespace Meltenex.Protocol;

public enum PeerReachabilityHint
{
    /// <summary>
    /// As the first member, Unknown is 0 and so is the default value of this enum.
    /// </summary>
    Unknown,
    Reachable,
    Blocked,
}

public enum PeerCandidateType
{
    Host,
    ServerReflexive,
    PortMapped,
}

public enum PeerRelayRole
{
    Participant,
    Relay,
}

public enum PeerTransportProtocol
{
    Tcp,
    Udp,
}

public enum PeerRendezvousPurpose
{
    UdpPunch,
    Chat,
    Explore,
    DirectSend,
    Relay,
}

public enum PeerRendezvousOutcome
{
    Declined,
    Failed,
}

public enum ChatWireMessageKind
{
    Unknown,
    Handshake,
    Typing,
    Message,
    Closed,
}
