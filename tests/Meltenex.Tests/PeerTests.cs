/*
 * Drives the tracker through its HTTP routes to check registration, lookup, rosters, expiry,
 * blocks, identity pinning and per-request proofs. Each test builds a TestTracker, passing tracker
 * settings as name and value pairs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Meltenex.Protocol;
using Meltenex.Tracker;
using static Meltenex.Tests.TestTracker;

namespace Meltenex.Tests;

public class PeerTests
{
    [Fact]
    public async Task PeersFindEachOtherUntilTheyDepart()
    {
        using var tracker = new TestTracker(("DashboardPassword", "dash"));
        await tracker.Register(Alice);
        await tracker.Register(Bob, port: 4001);

        // Alice is looked up by the bare network id AB0500203, the key her set is stored under,
        // with Bob as the requester.
        var found = await tracker.Post<PeerCandidateSet>("/api/peers/lookup", new PeerCandidateLookup("AB0500203", Password, Bob));
        Assert.Equal((Alice, "alice", 4000), (found.UserId, found.Nickname, found.Candidates.Single().Port));
        var roster = await tracker.Post<PeerCandidateSet[]>("/api/peers/roster", new PeerCandidateRosterRequest(Bob, Password));
        // Bob's own set is left out of his roster.
        Assert.Equal([Alice], roster.Select(set => set.UserId));
        string page = await (await tracker.GetAsAdmin("/", "dash")).Content.ReadAsStringAsync();
        Assert.Contains("<dt>Online peers</dt><dd>2</dd>", page, StringComparison.Ordinal);
        Assert.Contains($"<td>{Bob}</td><td>bob</td><td>A</td>", page, StringComparison.Ordinal);

        Assert.Equal(HttpStatusCode.NoContent, (await tracker.Post("/api/peers/depart", new PeerCandidateDeparture(Alice, Password))).StatusCode);
        // After the departure Alice's set is gone, so an anonymous lookup answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await tracker.Post("/api/peers/lookup", new PeerCandidateLookup(Alice, Password))).StatusCode);
        // This id fails network id validation, so the route answers 400 before any lookup.
        Assert.Equal(HttpStatusCode.BadRequest, (await tracker.Post("/api/peers/lookup", new PeerCandidateLookup("AB0600203", Password))).StatusCode);
    }

    [Fact]
    public async Task ExpiredSetsAreOffline()
    {
        // A TTL of zero keeps a set live only while no time has passed since registration; the 20
        // ms delay puts it past that.
        using var tracker = new TestTracker(("PeerTtlSeconds", "0"), ("DashboardPassword", "dash"));
        await tracker.Register(Alice);
        await Task.Delay(20);

        Assert.Equal(HttpStatusCode.NotFound, (await tracker.Post("/api/peers/lookup", new PeerCandidateLookup(Alice, Password))).StatusCode);
        // Bob never registered, yet with no pinned identity his roster request is still served,
        // and the roster is empty.
        Assert.Empty(await tracker.Post<PeerCandidateSet[]>("/api/peers/roster", new PeerCandidateRosterRequest(Bob, Password)));
        var status = await (await tracker.GetAsAdmin("/api/status", "dash")).Content.ReadFromJsonAsync<TrackerStatusResponse>();
        Assert.Equal(0, status!.OnlinePeers);
    }

    [Fact]
    public async Task BlocksHideCandidatesAndLeaveTheBlockerOutOfTheRoster()
    {
        using var tracker = new TestTracker();
        await tracker.Register(Alice);
        await tracker.Register(Bob);
        await tracker.Register(Carol);
        // The block's suffix differs from Bob's, but only the first nine characters are kept, so
        // it still hits Bob.
        Assert.Equal(HttpStatusCode.NoContent, (await tracker.Post("/api/peers/blocks", new PeerBlockRegistration(Alice, Password, ["CD0700304-renamed"]))).StatusCode);

        var hidden = await tracker.Post<PeerCandidateSet>("/api/peers/lookup", new PeerCandidateLookup(Alice, Password, Bob));
        // Alice blocked Bob, so he gets her set stripped of candidates rather than a 404.
        Assert.Equal((PeerReachabilityHint.Blocked, 0), (hidden.Reachability, hidden.Candidates.Count));
        var seen = await tracker.Post<PeerCandidateSet>("/api/peers/lookup", new PeerCandidateLookup(Alice, Password, Carol));
        Assert.Single(seen.Candidates);
        Assert.Equal([Carol], (await tracker.Post<PeerCandidateSet[]>("/api/peers/roster", new PeerCandidateRosterRequest(Bob, Password))).Select(set => set.UserId));
        // Carol sees both, newest first, since Bob registered after Alice.
        Assert.Equal([Bob, Alice], (await tracker.Post<PeerCandidateSet[]>("/api/peers/roster", new PeerCandidateRosterRequest(Carol, Password))).Select(set => set.UserId));
    }

    [Fact]
    public async Task IdentitiesArePinnedOnceAndOnlyWithAValidProof()
    {
        using var tracker = new TestTracker();
        var (key, publicKey) = TestKeys.Create();
        var first = await tracker.Post<PeerPublicIdentity>("/api/identity/register", Identity(Alice, key, publicKey));
        // The delay would change PinnedAt if the second registration reset it, so the equality
        // below shows the first time is kept.
        await Task.Delay(20);
        var again = await tracker.Post<PeerPublicIdentity>("/api/identity/register", Identity(Alice, key, publicKey));
        Assert.Equal(first, again);
        Assert.Equal(again, await tracker.Post<PeerPublicIdentity>("/api/identity/lookup", new PeerIdentityLookup("AB0500203", Password)));

        var (otherKey, otherPublicKey) = TestKeys.Create();
        // The key and the public key come from different pairs, so the self-signed proof fails
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await tracker.Post("/api/identity/register", Identity(Bob, key, otherPublicKey))).StatusCode);
        // Changing the user id after signing breaks the proof, which covers the network id.
        Assert.Equal(HttpStatusCode.BadRequest, (await tracker.Post("/api/identity/register", Identity(Bob, otherKey, otherPublicKey) with { UserId = Carol })).StatusCode);
        // Alice already has a key pinned, so a valid proof with another key gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await tracker.Post("/api/identity/register", Identity(Alice, otherKey, otherPublicKey))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await tracker.Post("/api/identity/lookup", new PeerIdentityLookup(Bob, Password))).StatusCode);
    }

    [Fact]
    public async Task UsersWithAnIdentityMustProveEachRequest()
    {
        using var tracker = new TestTracker();
        ECDsa key = await tracker.Pin(Alice);
        var registration = new PeerCandidateRegistration(Alice, Password, []);

        // Once Alice has a pinned key, a request without authentication gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/peers/register", registration)).StatusCode);
        // A proof made for roster does not hold for register.
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/peers/register", registration with { Authentication = TestKeys.Authenticate(key, "roster", Alice) })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await tracker.Post("/api/peers/register", registration with { Authentication = TestKeys.Authenticate(key, "register", Alice) })).StatusCode);
        // Bob has no pinned identity, so he still registers without a proof.
        Assert.Equal(HttpStatusCode.OK, (await tracker.Post("/api/peers/register", registration with { UserId = Bob })).StatusCode);

        // The requester's proof is needed even to look up her own identity.
        Assert.Equal(HttpStatusCode.Forbidden, (await tracker.Post("/api/identity/lookup", new PeerIdentityLookup(Alice, Password, Alice))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await tracker.Post("/api/identity/lookup", new PeerIdentityLookup(Alice, Password, Alice, TestKeys.Authenticate(key, "identity-lookup", Alice)))).StatusCode);
        // With no requester the lookup is anonymous and needs no proof.
        Assert.Equal(HttpStatusCode.OK, (await tracker.Post("/api/peers/lookup", new PeerCandidateLookup(Alice, Password))).StatusCode);
    }
}
