/*
 * Maps the tracker's HTTP routes onto the two singleton registries and turns their answers into
 * status codes. Peer routes first cut the acting user id to its network id. When that id has a
 * pinned signing key, they check the request's proof with it through Refusal. Punch and relay then
 * check the target through TargetRefusal, which reuses PeerRegistry.Lookup. Each refusal helper
 * returns null to let the handler go on, or the result to send. Queued instructions and results
 * reach their users only through the poll and responses routes.
 */
using Meltenex.Protocol;
using Meltenex.Tracker.Services;

namespace Meltenex.Tracker;

/// <summary>
/// The tracker's HTTP API. Peer routes answer 400 for an invalid id, and 403 when the acting user
/// has a registered identity and the request's proof fails.
/// </summary>
public static class TrackerEndpoints
{
    /// <summary>
    /// The registries keep peers, blocks and queues in memory, so one shared instance must serve
    /// every request.
    /// </summary>
    public static IServiceCollection AddMeltenexTrackerServices(this IServiceCollection services)
        => services.AddSingleton<TrackerAccountRegistry>().AddSingleton<PeerRegistry>();

    public static IEndpointRouteBuilder MapMeltenexTrackerEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Refused creations are answered 200 too, with Accepted false and the reason.
        endpoints.MapPost("/api/accounts", (TrackerAccountRequest request, TrackerAccountRegistry accounts) =>
            accounts.TryCreate(request.UserId, request.Nickname, out string? error)
                ? new TrackerAccountResponse(true, request.UserId.Trim(), MeltenexId.SanitizeNickname(request.Nickname), null)
                : new TrackerAccountResponse(false, null, null, error));

        // Any id that shares its first nine characters with an account counts as existing.
        endpoints.MapPost("/api/accounts/validate", (TrackerAccountRequest request, TrackerAccountRegistry accounts) =>
            TrackerAccountRegistry.NetworkId(request.UserId) is null
                ? Results.BadRequest()
                : Results.Ok(new TrackerAccountValidationResponse(accounts.Exists(request.UserId))));

        endpoints.MapGet("/api/release", (IConfiguration configuration) =>
        {
            IConfigurationSection release = configuration.GetSection("MeltenexTracker:ClientRelease");
            // An unset Version gives 404, and DownloadUrl and Sha256 default to empty strings.
            return string.IsNullOrWhiteSpace(release["Version"])
                ? Results.NotFound()
                : Results.Ok(new ClientReleaseResponse(release["Version"]!, release["DownloadUrl"] ?? string.Empty, release["Sha256"] ?? string.Empty));
        });

        endpoints.MapGet("/api/status", Status);

        // The set is keyed by network id but keeps the full trimmed user id, and a repeated
        // registration replaces it with a fresh LastSeen.
        endpoints.MapPost("/api/peers/register", (PeerCandidateRegistration request, PeerRegistry peers) =>
            Refusal(peers, "register", request.UserId, request.Authentication, out string userId)
            ?? Results.Ok(peers.Register(userId, request)));

        endpoints.MapPost("/api/peers/depart", (PeerCandidateDeparture request, PeerRegistry peers) =>
        {
            if (Refusal(peers, "depart", request.UserId, request.Authentication, out string userId) is { } refusal)
                return refusal;
            // The pinned identity and the block list survive a departure.
            peers.Depart(userId);
            return Results.NoContent();
        });

        // UserId is the target and RequesterUserId the acting user; a target who blocked the
        // requester answers 200 with no candidates and the Blocked hint, not 404.
        endpoints.MapPost("/api/peers/lookup", (PeerCandidateLookup request, PeerRegistry peers) =>
            LookupRefusal(peers, "lookup", request.UserId, request.RequesterUserId, request.Authentication, out string userId, out string requesterId)
            ?? (peers.Lookup(userId, requesterId) is { } set ? Results.Ok(set) : Results.NotFound()));

        endpoints.MapPost("/api/peers/roster", (PeerCandidateRosterRequest request, PeerRegistry peers) =>
            Refusal(peers, "roster", request.UserId, request.Authentication, out string userId)
            ?? Results.Ok(peers.Roster(userId)));

        endpoints.MapPost("/api/peers/blocks", (PeerBlockRegistration request, PeerRegistry peers) =>
        {
            if (Refusal(peers, "blocks", request.UserId, request.Authentication, out string userId) is { } refusal)
                return refusal;
            // Ids are cut to network ids, so "CD0700304-renamed" is stored as "CD0700304", and
            // invalid ones are dropped; the list replaces the previous one, so an empty list
            // clears all blocks.
            peers.SetBlocks(userId, request.BlockedUserIds.Select(TrackerAccountRegistry.NetworkId).OfType<string>());
            return Results.NoContent();
        });

        endpoints.MapPost("/api/identity/register", (PeerIdentityRegistration request, PeerRegistry peers) =>
        {
            // No proof can be asked for before a key is pinned, so the registration must be signed
            // by the very key it registers.
            if (TrackerAccountRegistry.NetworkId(request.UserId) is not { } userId || !PeerRegistry.IsValidProof(request))
                return Results.BadRequest();
            // A different signing key already pinned for this id gives 409.
            return peers.Pin(userId, request) is { } identity ? Results.Ok(identity) : Results.Conflict();
        });

        // The requester is only authenticated here; blocks are not applied to identities.
        endpoints.MapPost("/api/identity/lookup", (PeerIdentityLookup request, PeerRegistry peers) =>
            LookupRefusal(peers, "identity-lookup", request.UserId, request.RequesterUserId, request.Authentication, out string userId, out _)
            ?? (peers.Identity(userId) is { } identity ? Results.Ok(identity) : Results.NotFound()));

        endpoints.MapPost("/api/rendezvous/punch", (PeerPunchRequest request, PeerRegistry peers) =>
        {
            // The punch request's own signature is the proof, checked with the requester's pinned
            // key.
            if (Refusal(peers, request.UserId, key => PeerRendezvousProof.Verify(request, key), out string userId) is { } refusal)
                return refusal;
            // The requester is checked first, so a request that fails its proof learns nothing of
            // the target's presence.
            if (TargetRefusal(peers, userId, request.TargetUserId, out string targetId) is { } targetRefusal)
                return targetRefusal;
            // The signed fields and signature are copied unchanged, so the target can verify the
            // instruction with the requester's public key.
            peers.Queue(targetId, new PeerPunchInstruction(
                request.RequestId,
                request.UserId,
                DateTimeOffset.UtcNow,
                request.Purpose,
                request.TargetUserId,
                request.Token,
                request.SignedAtUnixSeconds,
                request.Signature));
            return Results.Accepted();
        });

        // Waits at most 30 seconds, and not at all for a WaitSeconds of zero or less; each
        // instruction is answered once, and an empty array means none arrived.
        endpoints.MapPost("/api/rendezvous/poll", async (PeerPunchPoll request, PeerRegistry peers, CancellationToken cancellationToken) =>
            Refusal(peers, "poll", request.UserId, request.Authentication, out string userId)
            ?? Results.Ok(await peers.TakeInstructionsAsync(userId, request.WaitSeconds, cancellationToken)));

        endpoints.MapPost("/api/rendezvous/respond", (PeerRendezvousResponse response, PeerRegistry peers) =>
        {
            // The responder's key is checked; the requester need not be online, and its result
            // waits until it polls responses.
            if (Refusal(peers, response.ResponderUserId, key => PeerRendezvousResponseProof.Verify(response, key), out _) is { } refusal)
                return refusal;
            if (TrackerAccountRegistry.NetworkId(response.RequesterUserId) is not { } requesterId)
                return Results.BadRequest();
            peers.Queue(requesterId, new PeerRendezvousResult(
                response.ResponderUserId,
                response.RequestId,
                response.Outcome,
                DateTimeOffset.UtcNow,
                response.SignedAtUnixSeconds,
                response.Signature));
            return Results.Accepted();
        });

        // Unlike poll, this never waits.
        endpoints.MapPost("/api/rendezvous/responses", (PeerRendezvousResponsePoll request, PeerRegistry peers) =>
            Refusal(peers, "responses", request.UserId, request.Authentication, out string userId)
            ?? Results.Ok(peers.TakeResults(userId)));

        endpoints.MapPost("/api/rendezvous/relay", (PeerRelayRequest request, PeerRegistry peers) =>
        {
            if (Refusal(peers, "relay", request.UserId, request.Authentication, out string userId) is { } refusal)
                return refusal;
            if (TargetRefusal(peers, userId, request.TargetUserId, out string targetId) is { } targetRefusal)
                return targetRefusal;
            // 404 means no other live peer offers a relay with candidates; otherwise the target
            // and the relay each get a queued instruction.
            return peers.CreateRelay(userId, targetId, request) is { } instruction ? Results.Ok(instruction) : Results.NotFound();
        });

        return endpoints;
    }

    /// <summary>
    /// The figures that the status route and the dashboard show.
    /// </summary>
    public static TrackerStatusResponse Status(IConfiguration configuration, TrackerAccountRegistry accounts, PeerRegistry peers)
    {
        IConfigurationSection settings = configuration.GetSection("MeltenexTracker");
        // OnlinePeers counts only sets still within the TTL, so expired sets are left out even
        // when they never departed.
        return new TrackerStatusResponse(
            settings["CommunityName"] ?? string.Empty,
            settings["CommunityDescription"] ?? string.Empty,
            settings["AdministratorId"] ?? string.Empty,
            MeltenexConstants.AppVersion,
            accounts.Count,
            peers.LivePeers().Count);
    }

    /// <summary>
    /// The proof binds the operation name, so one made for roster fails on register.
    /// </summary>
    private static IResult? Refusal(
        PeerRegistry peers,
        string operation,
        string userId,
        TrackerRequestAuthentication? authentication,
        out string networkId)
        => Refusal(peers, userId, key => TrackerRequestProof.Verify(operation, userId, authentication, key), out networkId);

    // Users with no registered identity are not checked.
    private static IResult? Refusal(PeerRegistry peers, string userId, Func<string, bool> verify, out string networkId)
    {
        networkId = TrackerAccountRegistry.NetworkId(userId) ?? string.Empty;
        if (networkId.Length == 0)
            return Results.BadRequest();
        // With no pinned identity the verify callback never runs; with one, a failed check gives
        // 403.
        return peers.Identity(networkId) is not { } identity || verify(identity.SigningPublicKey)
            ? null
            : Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    // A blank requester is an anonymous lookup, with no proof to check and no block to apply.
    private static IResult? LookupRefusal(
        PeerRegistry peers,
        string operation,
        string userId,
        string requesterUserId,
        TrackerRequestAuthentication? authentication,
        out string networkId,
        out string requesterId)
    {
        // requesterId stays empty unless Refusal fills it with the requester's network id; an
        // invalid requester gets 400.
        requesterId = string.Empty;
        networkId = TrackerAccountRegistry.NetworkId(userId) ?? string.Empty;
        if (networkId.Length == 0)
            return Results.BadRequest();
        return string.IsNullOrWhiteSpace(requesterUserId)
            ? null
            : Refusal(peers, operation, requesterUserId, authentication, out requesterId);
    }

    // Punch and relay need the target online (else 404) and not blocking the requester (else 403).
    private static IResult? TargetRefusal(PeerRegistry peers, string requesterId, string targetUserId, out string targetId)
    {
        targetId = TrackerAccountRegistry.NetworkId(targetUserId) ?? string.Empty;
        if (targetId.Length == 0)
            return Results.BadRequest();
        // A Blocked hint from Lookup becomes 403, and null, for a missing or expired set, becomes
        // 404.
        PeerCandidateSet? target = peers.Lookup(targetId, requesterId);
        return target is null ? Results.NotFound()
            : target.Reachability == PeerReachabilityHint.Blocked ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : null;
    }
}
