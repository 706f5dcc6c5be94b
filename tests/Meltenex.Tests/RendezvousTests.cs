/*
 * Integration tests of the tracker's rendezvous endpoints, each run against its own TestTracker.
 * Peers register candidates and may pin a P-256 key. They then post punch, relay and response
 * requests, which the tracker queues for the other peer to collect by polling. Signed requests
 * carry a signature over a payload from the proof helpers, so the posted fields must match the
 * signed ones. A poll returns queued items once, so a repeat poll comes back empty.
 */
using System.Net;
using System.Security.Cryptography;
using Meltenex.Protocol;
using static Meltenex.Tests.TestKeys;
using static Meltenex.Tests.TestTracker;

namespace Meltenex.Tests;

public class RendezvousTests
{
    /// <summary>
    /// Builds Alice's punch to the target, signed with the given key. Any key other than the one
    /// pinned for Alice yields a punch the tracker refuses.
    /// </summary>
    private static PeerPunchRequest SignedPunch(ECDsa key, string target = Bob)
    {
        // Now reads the clock on every use, so it is read once. The request's timestamp and the
        // signed payload must hold the same second, or the signature would not verify.
        long now = Now;
        return new PeerPunchRequest(Alice, target, Password, "req-1", PeerRendezvousPurpose.Chat, "tok", now,
            Sign(key, PeerRendezvousProof.CreatePayload(Alice, target, "req-1", PeerRendezvousPurpose.Chat, "tok", now)));
    }

    [Fact]
    public async Task PunchRequestsReachTheTargetThroughPollOnce()
    {
        using var tracker = new TestTracker();
        ECDsa key = await tracker.Pin(Alice);
        await tracker.Register(Bob);
        PeerPunchRequest punch = SignedPunch(key);

        // 202 Accepted means the punch is queued, not yet delivered.
        Assert.Equal(HttpStatusCode.Accepted, (await tracker.Post("/api/rendezvous/punch", punch)).StatusCode);
        // CreatedAt is set by the tracker, so the expected value copies it from the reply.
        var instruction = Assert.Single(await tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Bob, Password)));
        Assert.Equal(new PeerPunchInstruction("req-1", Alice, instruction.CreatedAt, PeerRendezvousPurpose.Chat, Bob, "tok", punch.SignedAtUnixSeconds, punch.Signature), instruction);
        Assert.Empty(await tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Bob, Password)));

        // Departing drops what was queued for the user.
        await tracker.Post("/api/rendezvous/punch", punch);
        // Bob registers again before polling, so the empty result comes from the departure, not
        // from Bob being offline.
        await tracker.Post("/api/peers/depart", new PeerCandidateDeparture(Bob, Password));
        await tracker.Register(Bob);
        Assert.Empty(await tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Bob, Password)));
    }

    [Fact]
    public async Task PunchesAreRefusedWhenBadlySignedBlockedOrOffline()
    {
        using var tracker = new TestTracker();
        ECDsa key = await tracker.Pin(Alice);
        await tracker.Register(Bob);

        // A freshly created key is not the one pinned for Alice, so the punch gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/rendezvous/punch", SignedPunch(Create().Key))).StatusCode);
        // Carol never registered, so the target is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await tracker.Post("/api/rendezvous/punch", SignedPunch(key, Carol))).StatusCode);
        // Once Bob blocks Alice, her correctly signed punch and her relay request to him both get
        // 403.
        await tracker.Post("/api/peers/blocks", new PeerBlockRegistration(Bob, Password, [Alice]));
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/rendezvous/punch", SignedPunch(key))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/rendezvous/relay", new PeerRelayRequest(Alice, Bob, Password, Authenticate(key, "relay", Alice)))).StatusCode);
    }

    [Fact]
    public async Task APollWaitsForAnInstructionQueuedMeanwhile()
    {
        using var tracker = new TestTracker();
        await tracker.Register(Bob);
        // A long poll allowed up to 20 seconds; 300 ms later it must still be pending.
        Task<PeerPunchInstruction[]> poll = tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Bob, Password, WaitSeconds: 20));
        await Task.Delay(300);
        Assert.False(poll.IsCompleted);

        // This punch is unsigned, and no key is pinned for Alice here. It is still delivered and
        // wakes the waiting poll.
        await tracker.Post("/api/rendezvous/punch", new PeerPunchRequest(Alice, Bob, Password, "req-2"));
        Assert.Equal("req-2", Assert.Single(await poll.WaitAsync(TimeSpan.FromSeconds(10))).RequestId);
    }

    [Fact]
    public async Task ResponsesComeBackToTheRequesterOnce()
    {
        using var tracker = new TestTracker();
        ECDsa key = await tracker.Pin(Bob);
        // Read once, for the same reason as in SignedPunch.
        long now = Now;
        var response = new PeerRendezvousResponse(Bob, Alice, "req-1", Password, PeerRendezvousOutcome.Declined, now,
            Sign(key, PeerRendezvousResponseProof.CreatePayload(Bob, Alice, "req-1", PeerRendezvousOutcome.Declined, now)));

        // Changing Outcome after signing breaks the signature, so the tracker answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/rendezvous/respond", response with { Outcome = PeerRendezvousOutcome.Failed })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await tracker.Post("/api/rendezvous/respond", response)).StatusCode);
        // The signed time and the signature pass through to Alice; only CreatedAt is set by the
        // tracker.
        var result = Assert.Single(await tracker.Post<PeerRendezvousResult[]>("/api/rendezvous/responses", new PeerRendezvousResponsePoll(Alice, Password)));
        Assert.Equal(new PeerRendezvousResult(Bob, "req-1", PeerRendezvousOutcome.Declined, result.CreatedAt, now, response.Signature), result);
        Assert.Empty(await tracker.Post<PeerRendezvousResult[]>("/api/rendezvous/responses", new PeerRendezvousResponsePoll(Alice, Password)));
    }

    [Fact]
    public async Task RelayRequestsGiveAllThreePeersTheirInstructions()
    {
        using var tracker = new TestTracker();
        // Alice offers relaying and Bob does not, so until Carol registers no peer other than the
        // requester can relay.
        await tracker.Register(Alice, relay: true);
        await tracker.Register(Bob);
        // The requester itself is no relay for its own request.
        Assert.Equal(HttpStatusCode.NotFound, (await tracker.Post("/api/rendezvous/relay", new PeerRelayRequest(Alice, Bob, Password))).StatusCode);

        // Of Carol's two candidates, the one with last value 20 (port 5000) is chosen over the one
        // with 1 (port 5001).
        await tracker.Post<PeerCandidateSet>("/api/peers/register", new PeerCandidateRegistration(Carol, Password,
            [new("low", PeerTransportProtocol.Tcp, "127.0.0.1", 5001, PeerCandidateType.Host, 1), new("high", PeerTransportProtocol.Tcp, "127.0.0.1", 5000, PeerCandidateType.Host, 20)],
            RelayAvailable: true));
        var instruction = await tracker.Post<PeerRelayInstruction>("/api/rendezvous/relay", new PeerRelayRequest(Alice, Bob, Password));
        Assert.Equal((Alice, Bob, Carol, "127.0.0.1", 5000, PeerRelayRole.Participant),
            (instruction.PeerAUserId, instruction.PeerBUserId, instruction.RelayUserId, instruction.RelayAddress, instruction.RelayPort, instruction.Role));

        // Bob receives a punch of purpose Relay whose request id is the relay session id and which
        // carries the same instruction.
        var target = Assert.Single(await tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Bob, Password)));
        Assert.Equal(new PeerPunchInstruction(instruction.SessionId, Alice, target.CreatedAt, PeerRendezvousPurpose.Relay, Bob, Relay: instruction), target);
        var relay = Assert.Single(await tracker.Post<PeerPunchInstruction[]>("/api/rendezvous/poll", new PeerPunchPoll(Carol, Password)));
        // Carol's copy differs from the requester's only in Role.
        Assert.Equal(instruction with { Role = PeerRelayRole.Relay }, relay.Relay);
    }
}
