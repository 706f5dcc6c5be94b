/*
 * Checks the protocol's proof helpers directly, with no tracker. It tests which fields each signed
 * payload covers, that user ids are trimmed and cut to the nine-character network id, and that
 * malformed or stale input verifies false instead of throwing. Alice carries surrounding spaces
 * and a suffix, which the payloads drop.
 */
using System.Text;
using Meltenex.Protocol;
using static Meltenex.Tests.TestKeys;

namespace Meltenex.Tests;

public class ProofTests
{
    private const string Alice = " AB0500203-alice ";
    private const string Bob = "CD0700304-bob";

    [Fact]
    public void IdentityPayloadSignsTheNetworkIdAndBothKeys()
    {
        // The payload joins a fixed label, the network id and both keys with '|'; the spaces and
        // the suffix are gone from Alice's id.
        Assert.Equal(
            "Meltenex7-identity-v1|AB0500203|sign|agree",
            Encoding.UTF8.GetString(PeerIdentityProof.CreatePayload(Alice, "sign", "agree")));
    }

    [Fact]
    public void DepartureAnnouncementsVerifyOnlyAsSigned()
    {
        var (key, publicKey) = Create();
        var unsigned = new PeerDepartureAnnouncement("event-1", Alice, Now, string.Empty);
        var signed = unsigned with { Signature = Sign(key, PeerDepartureAnnouncementProof.CreatePayload(unsigned)) };

        Assert.True(PeerDepartureAnnouncementProof.Verify(signed, publicKey));
        // Only the network id is signed, so a different suffix still verifies.
        Assert.True(PeerDepartureAnnouncementProof.Verify(signed with { UserId = "AB0500203-other" }, publicKey));
        // The event id is covered, so changing it fails.
        Assert.False(PeerDepartureAnnouncementProof.Verify(signed with { EventId = "event-2" }, publicKey));
        Assert.False(PeerDepartureAnnouncementProof.Verify(signed, Create().PublicKey));
        // A string that is no key gives false rather than an exception.
        Assert.False(PeerDepartureAnnouncementProof.Verify(signed, "not a key"));
    }

    [Fact]
    public void PresenceAnnouncementsCoverProfileButNotHops()
    {
        var (key, publicKey) = Create();
        var unsigned = new PeerPresenceAnnouncement("event-1", Alice, "Alice", new UserInfoWireProfile(Message: "hi"), 'A', Now, 3, string.Empty);
        var signed = unsigned with { Signature = Sign(key, PeerPresenceAnnouncementProof.CreatePayload(unsigned)) };

        Assert.True(PeerPresenceAnnouncementProof.Verify(signed, publicKey));
        // The hop count is not in the payload, so it can change without breaking the signature.
        Assert.True(PeerPresenceAnnouncementProof.Verify(signed with { HopsRemaining = 2 }, publicKey));
        Assert.False(PeerPresenceAnnouncementProof.Verify(signed with { Profile = new UserInfoWireProfile(Message: "bye") }, publicKey));
        // A signature that is not Base64 gives false.
        Assert.False(PeerPresenceAnnouncementProof.Verify(signed with { Signature = "%%" }, publicKey));
    }

    [Fact]
    public void TrackerRequestProofsHoldForTheirOperationUserAndTime()
    {
        var (key, publicKey) = Create();
        // This is signed for "Lookup ", yet it verifies for "lookup", and Alice's full id matches
        // the bare AB0500203.
        TrackerRequestAuthentication authentication = Authenticate(key, "Lookup ", Alice);

        Assert.True(TrackerRequestProof.Verify("lookup", "AB0500203", authentication, publicKey));
        Assert.False(TrackerRequestProof.Verify("roster", Alice, authentication, publicKey));
        Assert.False(TrackerRequestProof.Verify("lookup", Bob, authentication, publicKey));
        Assert.False(TrackerRequestProof.Verify("lookup", Alice, null, publicKey));
        // The nonce is signed, so replacing it, here with a 65-character one, fails.
        Assert.False(TrackerRequestProof.Verify("lookup", Alice, authentication with { Nonce = new string('n', 65) }, publicKey));

        // A proof signed 121 seconds before Now is too old for the default window but falls within
        // a three-minute one.
        long stale = Now - 121;
        var old = new TrackerRequestAuthentication(stale, "n", Sign(key, TrackerRequestProof.CreatePayload("lookup", Alice, stale, "n")));
        Assert.False(TrackerRequestProof.Verify("lookup", Alice, old, publicKey));
        Assert.True(TrackerRequestProof.Verify("lookup", Alice, old, publicKey, TimeSpan.FromMinutes(3)));
    }

    [Fact]
    public void RendezvousRequestsVerifyAsRequestsAndInstructions()
    {
        var (key, publicKey) = Create();
        long now = Now;
        var request = new PeerPunchRequest(Alice, Bob, "pw", "req-1", PeerRendezvousPurpose.Chat, "token", now,
            Sign(key, PeerRendezvousProof.CreatePayload(Alice, Bob, "req-1", PeerRendezvousPurpose.Chat, "token", now)));

        Assert.True(PeerRendezvousProof.Verify(request, publicKey));
        // The same signature verifies the instruction the tracker queues from this request, since
        // the instruction carries the signed fields.
        Assert.True(PeerRendezvousProof.Verify(
            new PeerPunchInstruction("req-1", Alice, DateTimeOffset.UtcNow, PeerRendezvousPurpose.Chat, Bob, "token", now, request.Signature),
            publicKey));
        Assert.False(PeerRendezvousProof.Verify(request with { Purpose = PeerRendezvousPurpose.Relay }, publicKey));
        // Changing the signing time fails.
        Assert.False(PeerRendezvousProof.Verify(request with { SignedAtUnixSeconds = now - 121 }, publicKey));
    }

    [Fact]
    public void RendezvousResponsesVerifyOnlyForTheirRequester()
    {
        var (key, publicKey) = Create();
        long now = Now;
        string signature = Sign(key, PeerRendezvousResponseProof.CreatePayload(Bob, Alice, "req-1", PeerRendezvousOutcome.Declined, now));
        var response = new PeerRendezvousResponse(Bob, Alice, "req-1", "pw", PeerRendezvousOutcome.Declined, now, signature);
        var result = new PeerRendezvousResult(Bob, "req-1", PeerRendezvousOutcome.Declined, DateTimeOffset.UtcNow, now, signature);

        Assert.True(PeerRendezvousResponseProof.Verify(response, publicKey));
        // The result is checked against the requester's network id, which the result does not
        // carry; another requester fails.
        Assert.True(PeerRendezvousResponseProof.Verify(result, "AB0500203", publicKey));
        Assert.False(PeerRendezvousResponseProof.Verify(result, "EF0900405", publicKey));
        // The outcome is signed, so changing it fails.
        Assert.False(PeerRendezvousResponseProof.Verify(response with { Outcome = PeerRendezvousOutcome.Failed }, publicKey));
        // A request signature over the same fields never verifies as a response.
        string requestSignature = Sign(key, PeerRendezvousProof.CreatePayload(Bob, Alice, "req-1", PeerRendezvousPurpose.UdpPunch, "", now));
        Assert.False(PeerRendezvousResponseProof.Verify(response with { Signature = requestSignature }, publicKey));
    }
}
