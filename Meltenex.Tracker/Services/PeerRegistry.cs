using System.Security.Cryptography;
using Meltenex.Protocol;

namespace Meltenex.Tracker.Services;

/// <summary>
/// Peers' candidate sets, identities, block lists and rendezvous queues, held in memory and keyed by
/// network id.
/// </summary>
public sealed class PeerRegistry(IConfiguration configuration)
{
    private const int MaximumWaitSeconds = 30;
    private readonly Lock gate = new();
    private readonly Dictionary<string, PeerCandidateSet> sets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PeerPublicIdentity> identities = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> blocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<PeerPunchInstruction>> instructions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<PeerRendezvousResult>> results = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaskCompletionSource> waiters = new(StringComparer.Ordinal);

    // Read per call, like the dashboard password, so a configuration reload takes effect without a
    // restart.
    private TimeSpan Ttl => TimeSpan.FromSeconds(configuration.GetValue("MeltenexTracker:PeerTtlSeconds", 360));

    public PeerCandidateSet Register(string networkId, PeerCandidateRegistration registration)
    {
        var set = new PeerCandidateSet(
            registration.UserId.Trim(),
            DateTimeOffset.UtcNow,
            registration.Candidates,
            registration.Nickname,
            registration.Profile,
            registration.Status,
            RelayAvailable: registration.RelayAvailable);
        lock (gate)
            sets[networkId] = set;
        return set;
    }

    public void Depart(string networkId)
    {
        lock (gate)
        {
            sets.Remove(networkId);
            instructions.Remove(networkId);
            results.Remove(networkId);
        }
    }

    /// <summary>
    /// The live set, or null when offline; a user who blocked the requester is answered with no
    /// candidates.
    /// </summary>
    public PeerCandidateSet? Lookup(string networkId, string requesterId)
    {
        lock (gate)
        {
            PeerCandidateSet? set = sets.GetValueOrDefault(networkId);
            if (set is null || !IsLive(set))
                return null;
            return HasBlocked(networkId, requesterId)
                ? set with { Candidates = [], Reachability = PeerReachabilityHint.Blocked }
                : set;
        }
    }

    public IReadOnlyList<PeerCandidateSet> LivePeers()
    {
        lock (gate)
            return [.. Live().Select(pair => pair.Value)];
    }

    public IReadOnlyList<PeerCandidateSet> Roster(string networkId)
    {
        lock (gate)
        {
            return [.. Live()
                .Where(pair => pair.Key != networkId && !HasBlocked(pair.Key, networkId))
                .Select(pair => pair.Value)
                .Take(MeltenexConstants.MaxPeers)];
        }
    }

    public void SetBlocks(string networkId, IEnumerable<string> blockedNetworkIds)
    {
        lock (gate)
            blocks[networkId] = new HashSet<string>(blockedNetworkIds, StringComparer.Ordinal);
    }

    public PeerPublicIdentity? Identity(string networkId)
    {
        lock (gate)
            return identities.GetValueOrDefault(networkId);
    }

    /// <summary>
    /// Pins the identity; null when another signing key is already pinned for the network id. A
    /// repeated registration keeps the first PinnedAt.
    /// </summary>
    public PeerPublicIdentity? Pin(string networkId, PeerIdentityRegistration registration)
    {
        lock (gate)
        {
            PeerPublicIdentity? pinned = identities.GetValueOrDefault(networkId);
            if (pinned is not null && !string.Equals(pinned.SigningPublicKey, registration.SigningPublicKey, StringComparison.Ordinal))
                return null;

            return identities[networkId] = new PeerPublicIdentity(
                registration.UserId.Trim(),
                registration.SigningPublicKey,
                registration.KeyAgreementPublicKey,
                pinned?.PinnedAt ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Checks the Base64 ECDSA P-256 SHA-256 proof over the identity payload with the registered
    /// signing key itself.
    /// </summary>
    public static bool IsValidProof(PeerIdentityRegistration registration)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(registration.SigningPublicKey), out _);
            return ecdsa.VerifyData(
                PeerIdentityProof.CreatePayload(registration.UserId, registration.SigningPublicKey, registration.KeyAgreementPublicKey),
                Convert.FromBase64String(registration.Proof),
                HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    public void Queue(string networkId, PeerPunchInstruction instruction)
    {
        lock (gate)
            Enqueue(networkId, instruction);
    }

    public void Queue(string networkId, PeerRendezvousResult result)
    {
        lock (gate)
            Add(results, networkId, result);
    }

    /// <summary>
    /// Hands the queued instructions over once; with none queued it waits up to waitSeconds, at most
    /// 30, for one to arrive.
    /// </summary>
    public async Task<PeerPunchInstruction[]> TakeInstructionsAsync(string networkId, int waitSeconds, CancellationToken cancellationToken)
    {
        Task signal;
        lock (gate)
        {
            // A queue exists only while it holds something, since Take removes it.
            if (instructions.ContainsKey(networkId) || waitSeconds <= 0)
                return Take(instructions, networkId);
            if (!waiters.TryGetValue(networkId, out TaskCompletionSource? waiter))
                waiters[networkId] = waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            signal = waiter.Task;
        }

        try
        {
            await signal.WaitAsync(TimeSpan.FromSeconds(Math.Min(waitSeconds, MaximumWaitSeconds)), cancellationToken);
        }
        catch (TimeoutException)
        {
        }

        lock (gate)
            return Take(instructions, networkId);
    }

    public PeerRendezvousResult[] TakeResults(string networkId)
    {
        lock (gate)
            return Take(results, networkId);
    }

    /// <summary>
    /// Picks the most recently seen live relay other than the two peers and queues each of them its
    /// instruction; null when no relay is online.
    /// </summary>
    public PeerRelayInstruction? CreateRelay(string requesterId, string targetId, PeerRelayRequest request)
    {
        lock (gate)
        {
            KeyValuePair<string, PeerCandidateSet> relay = Live().FirstOrDefault(pair =>
                pair.Key != requesterId && pair.Key != targetId
                && pair.Value.RelayAvailable && pair.Value.Candidates.Count > 0);
            if (relay.Value is null)
                return null;

            PeerConnectionCandidate candidate = relay.Value.Candidates.MaxBy(item => item.Priority)!;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var instruction = new PeerRelayInstruction(
                NewSecret(),
                request.UserId.Trim(),
                request.TargetUserId.Trim(),
                relay.Value.UserId,
                candidate.Address,
                candidate.Port,
                NewSecret(),
                now + Ttl,
                PeerRelayRole.Participant);
            Enqueue(targetId, RelayPunch(instruction, now));
            Enqueue(relay.Key, RelayPunch(instruction with { Role = PeerRelayRole.Relay }, now));
            return instruction;
        }
    }

    private static PeerPunchInstruction RelayPunch(PeerRelayInstruction relay, DateTimeOffset now)
        => new(relay.SessionId, relay.PeerAUserId, now, PeerRendezvousPurpose.Relay, relay.PeerBUserId, Relay: relay);

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private void Enqueue(string networkId, PeerPunchInstruction instruction)
    {
        Add(instructions, networkId, instruction);
        // Wakes a poll that is waiting for this user.
        if (waiters.Remove(networkId, out TaskCompletionSource? waiter))
            waiter.TrySetResult();
    }

    private bool IsLive(PeerCandidateSet set) => DateTimeOffset.UtcNow - set.LastSeen <= Ttl;

    // Newest first, as roster, relay choice and dashboard want them.
    private IEnumerable<KeyValuePair<string, PeerCandidateSet>> Live()
        => sets.Where(pair => IsLive(pair.Value)).OrderByDescending(pair => pair.Value.LastSeen);

    private bool HasBlocked(string blockerId, string blockedId)
        => blocks.TryGetValue(blockerId, out HashSet<string>? blocked) && blocked.Contains(blockedId);

    private static void Add<T>(Dictionary<string, List<T>> queues, string networkId, T item)
    {
        if (!queues.TryGetValue(networkId, out List<T>? queue))
            queues[networkId] = queue = [];
        queue.Add(item);
    }

    private static T[] Take<T>(Dictionary<string, List<T>> queues, string networkId)
        => queues.Remove(networkId, out List<T>? queue) ? [.. queue] : [];
}
