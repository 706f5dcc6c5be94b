/*
 * Unit tests for the Meltenex.Protocol text formats. Each test builds a wire string with a type's
 * builder or ToWireText and parses it back with the matching TryParse or Parse method. It then
 * compares the result with the input and feeds hand-made or altered strings to show which ones are
 * refused. The tests share only the two constants below and start no server.
 */
using Meltenex.Protocol;

namespace Meltenex.Tests;

public class ProtocolTests
{
    /// <summary>
    /// A full user id: a nine-character network part, a hyphen, then the nickname. Most parsers
    /// below hand back only the network part "AB0500203".
    /// </summary>
    private const string UserId = "AB0500203-alice";
    /// <summary>
    /// Sixty-four lowercase hex digits, the length of a SHA-256 hex string. Several parsers return
    /// it in upper case, so those tests compare against Hash.ToUpperInvariant().
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void UserIdsAreCreatedValidAndChecked()
    {
        // The nickname is cleaned before it is joined: " Al ice!" loses its spaces and the
        // exclamation mark and ends the id as "-Alice".
        string created = MeltenexId.Create(" Al ice!");
        Assert.True(MeltenexId.IsValid(created));
        Assert.EndsWith("-Alice", created, StringComparison.Ordinal);
        // In "AB0500203" the digits at positions 6 and 8 are 2 and 3, whose sum 5 matches the pair
        // "05". In "AB0600203" the pair reads 06, so that id fails.
        Assert.True(MeltenexId.IsValidNetworkId("AB0500203"));
        // The hex pair must equal the sum of the digits at positions 6 and 8.
        Assert.False(MeltenexId.IsValidNetworkId("AB0600203"));
        // A lowercase first letter fails the check, so letter case matters.
        Assert.False(MeltenexId.IsValidNetworkId("aB0500203"));
        // Only a hyphen is accepted between the network part and the nickname.
        Assert.False(MeltenexId.IsValid("AB0500203_alice"));
        // A nickname made only of spaces and punctuation cleans down to nothing, and Create
        // throws.
        Assert.Throws<ArgumentException>(() => MeltenexId.Create(" !! "));
    }

    [Fact]
    public void LegacyCodecRoundTripsTextAndAddresses()
    {
        // Every char from 0 to 255 plus the euro sign, so both codecs must round-trip the whole
        // single-byte range and one char above it.
        string all = new([.. Enumerable.Range(0, 256).Select(value => (char)value), '\u20AC']);
        Assert.Equal(all, LegacyCodec.DecodeWireText(LegacyCodec.EncodeWireText(all)));
        Assert.Equal(all, LegacyCodec.DecodeAlternateWireText(LegacyCodec.EncodeAlternateWireText(all)));
        // Fixed expected outputs pin the exact encoding, not only that it reverses.
        Assert.Equal("\u00D7", LegacyCodec.EncodeWireText("A"));
        Assert.Equal("1F2", LegacyCodec.EncryptIpNumberText("192"));
        Assert.Equal("2130706433", LegacyCodec.IpAddressToIntegerText("127.0.0.1"));
        Assert.Equal("127.0.0.1", LegacyCodec.IntegerTextToIpAddress("2130706433"));
        // A negative number is not wrapped into an address; it comes back as 0.0.0.0.
        Assert.Equal("0.0.0.0", LegacyCodec.IntegerTextToIpAddress("-1"));
        // Only dotted IPv4 text converts; an IPv6 address throws.
        Assert.Throws<ArgumentException>(() => LegacyCodec.IpAddressToIntegerText("::1"));
    }

    [Fact]
    public void PresenceRequestsAndResponsesRoundTrip()
    {
        // One request and one response, so both the LAN and WAN flag and the optional icon, status
        // and role fields make the trip.
        foreach (PresenceMessage sent in new[]
        {
            PresenceMessage.CreateRequest(UserId, "Alice", "hi", "LAN", isWan: false, iconHex: "7"),
            PresenceMessage.CreateResponse(UserId, "Alice", "hi", "WAN", isWan: true, status: 'B', role: "admin"),
        })
        {
            Assert.True(PresenceMessage.TryParseWireText(sent.ToWireText(), out PresenceMessage? parsed));
            Assert.Equal(sent, parsed);
            // The user id comes back as its network part only, and IsRequest survives the trip.
            Assert.Equal(("AB0500203", sent.IsRequest), (parsed!.UserId, parsed.IsRequest));
        }

        Assert.False(PresenceMessage.TryParsePlainText("MELTENEXWA", out _));
        Assert.False(PresenceMessage.TryParsePlainText("MEDVIEWA00:AxA;", out _));
    }

    [Fact]
    public void LegacyTrackerJoinResponseGivesPeersAndCommunity()
    {
        string wanPayload = LegacyCodec.EncodeDecoratedHex(LegacyCodec.EncryptIpNumberText("2130706434"));
        string response = TrackerResponseParser.PeerListStart
            + "AB0500203=!12130706433\u00C3\u00B2"
            + "CD0700304=!0" + wanPayload + "\u00C3\u00B2"
            + TrackerResponseParser.PeerListEnd
            + "\u00B0ACommunity\u00B0BAbout\u00B0CAB0500203\u00B0DCD0700304\u00B0E"
            + "\u00B0RBe kind\u00B0S\u00B0V7.1\u00B0Whttp://home.example\u00B0X";

        TrackerJoinResponse joined = TrackerResponseParser.ParseJoinResponse(response);

        Assert.Equal(
            [new TrackerPeer("AB0500203", true, "127.0.0.1"), new TrackerPeer("CD0700304", false, "127.0.0.2")],
            joined.Peers);
        Assert.Equal(new CommunityInfo("Community", "About", "AB0500203", "CD0700304", "Be kind", "7.1", "http://home.example"), joined.Community);
        // Text without the list markers gives an empty list, not an error.
        Assert.Empty(TrackerResponseParser.ParsePeers("no peers"));
    }

    [Fact]
    public void ChatMessagesParseBackAsBuilt()
    {
        // The sender name is trimmed, and the CRLF inside the body survives.
        Assert.True(ChatWireMessage.TryParse(ChatWireMessage.BuildMessage(" Bob ", "line one\r\nline two"), out ChatWireMessage message));
        Assert.Equal(new ChatWireMessage(ChatWireMessageKind.Message, "", "Bob", "line one\r\nline two"), message);

        // A "|" in the token survives, and the full user id is cut to its network part.
        Assert.True(ChatWireMessage.TryParse(ChatWireMessage.BuildHandshake(UserId, "to|ken"), out ChatWireMessage handshake));
        Assert.Equal(new ChatWireMessage(ChatWireMessageKind.Handshake, "AB0500203", "", "", "to|ken"), handshake);
        // Text after the typing marker is ignored; the kind is still Typing.
        Assert.True(ChatWireMessage.TryParse(ChatWireMessage.BuildTyping() + "x", out ChatWireMessage typing));
        Assert.Equal(ChatWireMessageKind.Typing, typing.Kind);
        Assert.True(ChatWireMessage.TryParse(ChatWireMessage.BuildClose(), out ChatWireMessage closed));
        Assert.Equal(ChatWireMessageKind.Closed, closed.Kind);
        // TryParse returns false yet still fills the out value: kind Unknown, with the whole input
        // kept as the last field.
        Assert.False(ChatWireMessage.TryParse("ZATYBob no separator$", out ChatWireMessage unknown));
        Assert.Equal(new ChatWireMessage(ChatWireMessageKind.Unknown, "", "", "ZATYBob no separator$"), unknown);
    }

    [Fact]
    public void ExploreRequestsAndListingsRoundTrip()
    {
        Assert.True(ExploreProtocol.TryParseRequest(ExploreProtocol.BuildRequest(UserId, 10, "a/b"), out ExploreRequest request));
        Assert.Equal(new ExploreRequest("AB0500203", 10, "a/b"), request);
        // A request built with no root or path parses as a root listing.
        Assert.True(ExploreProtocol.TryParseRequest(ExploreProtocol.BuildRequest(UserId), out ExploreRequest roots));
        Assert.True(roots.IsRootListing);
        // The network-id check applies here too, so "AB0600203" is refused.
        Assert.False(ExploreProtocol.TryParseRequest(ExploreProtocol.BuildRequest("AB0600203"), out _));

        ExploreRootEntry[] shared = [new(1, "Music", false), new(2, "Private", true)];
        string rootsText = ExploreProtocol.BuildRootsResponse(UserId, shared);
        Assert.EndsWith(ExploreProtocol.EndRootMarker, rootsText, StringComparison.Ordinal);
        Assert.Equal(shared, ExploreProtocol.ParseRootsResponse(rootsText));

        // Entries go in unsorted, and one file name contains "<|>".
        string listing = ExploreProtocol.BuildDirectoryResponse(UserId, [new("b.txt", 5, false), new("Zed", 0, true), new("a<|>.txt", 7, false), new("al", 0, true)]);
        // Directories come first, then files, each group ordered ignoring case, which is why "al"
        // sorts ahead of "Zed".
        Assert.Equal(
            [new ExploreDirectoryEntry("al", 0, true), new("Zed", 0, true), new("a<|>.txt", 7, false), new("b.txt", 5, false)],
            ExploreProtocol.ParseDirectoryResponse(listing));
        // A line with no size reads as size 0, the line with size -1 is dropped, and "::end"
        // closes the listing.
        Assert.Equal([new ExploreDirectoryEntry("x", 0, false)], ExploreProtocol.ParseDirectoryResponse("<f>x\r\n<f>y<|>-1\r\n::end"));

        // The path holds both "|" and "/", and the root, offset and hash come back unchanged.
        Assert.True(ExploreProtocol.TryParseReverseDownloadRequest(
            ExploreProtocol.BuildReverseDownloadRequest(UserId, 3, "a|b/c", 42, Hash), out string user, out int root, out string path, out long offset, out string sha));
        Assert.Equal(("AB0500203", 3, "a|b/c", 42L, Hash), (user, root, path, offset, sha));
        // This hand-made request, whose last field reads "not base64!", is refused.
        Assert.False(ExploreProtocol.TryParseReverseDownloadRequest("<M7FD>AB0500203|3|0|not base64!", out _, out _, out _, out _, out _));
        Assert.True(ExploreProtocol.TryParseReverseReady(ExploreProtocol.BuildReverseReady(UserId, "t"), out string readyUser, out _));
        Assert.Equal("AB0500203", readyUser);
    }

    [Fact]
    public void FileDownloadRequestsRoundTrip()
    {
        var sent = new FileDownloadRequest(UserId, 5, "a/b", 4096, Hash);
        Assert.True(FileDownloadRequest.TryParse(sent.ToWireText(), out FileDownloadRequest? parsed));
        // Only the user id (cut to its network part) and the hash (upper-cased) differ from what
        // was sent.
        Assert.Equal(sent with { UserId = "AB0500203", ExpectedSha256 = Hash.ToUpperInvariant() }, parsed);
        // A three-character hash is refused.
        Assert.False(FileDownloadRequest.TryParse((sent with { ExpectedSha256 = "abc" }).ToWireText(), out _));
        // The wire text is edited directly so that the value after <Z> becomes -1, and the request
        // is then refused.
        Assert.False(FileDownloadRequest.TryParse(sent.ToWireText().Replace("<Z>4096", "<Z>-1", StringComparison.Ordinal), out _));
        // A root has two hex digits on the wire, so one above 255 is refused, not read back as another.
        Assert.Throws<ArgumentOutOfRangeException>(() => (sent with { RootId = 0x100 }).ToWireText());
    }

    [Fact]
    public void DirectFileSendRequestsRoundTrip()
    {
        var sent = new DirectFileSendRequest(UserId, "Alice", "song.mp3", 1234, Hash);
        Assert.True(DirectFileSendRequest.TryParse(sent.ToWireText(), out DirectFileSendRequest? parsed));
        Assert.Equal(sent with { UserId = "AB0500203", Sha256 = Hash.ToUpperInvariant() }, parsed);
        // A user id of "short" makes the request unparseable.
        Assert.False(DirectFileSendRequest.TryParse(new DirectFileSendRequest("short", "A", "f", 1).ToWireText(), out _));

        // 4096 is 0x1000, written as eight hex digits.
        Assert.Equal("PRM:OK:00001000", DirectFileSendRequest.BuildPermissionAccepted(4096));
        Assert.True(DirectFileSendRequest.TryParsePermissionAccepted("PRM:OK:00001000", out long offset));
        Assert.Equal(4096, offset);
        Assert.True(DirectFileSendRequest.TryParseReverseReady(DirectFileSendRequest.BuildReverseReady(UserId, "tok"), out string user, out string token));
        Assert.Equal(("AB0500203", "tok"), (user, token));
        // The ready message is refused when it is built from an id without a valid network part.
        Assert.False(DirectFileSendRequest.TryParseReverseReady(DirectFileSendRequest.BuildReverseReady("short", "tok"), out _, out _));
    }

    [Fact]
    public void FileTransferMetadataRoundTripsWithinItsBounds()
    {
        var sent = new FileTransferMetadata(1000, 400, Hash);
        Assert.True(FileTransferMetadata.TryParse(sent.ToWireText(), out FileTransferMetadata? parsed));
        Assert.Equal(sent with { Sha256 = Hash.ToUpperInvariant() }, parsed);
        // With a first number of 10, the second number passes at -2 and fails at -3 and at 11. A
        // fifth field also makes the text fail.
        Assert.True(FileTransferMetadata.TryParse($"M7META|10|-2|{Hash}", out _));
        Assert.False(FileTransferMetadata.TryParse($"M7META|10|-3|{Hash}", out _));
        Assert.False(FileTransferMetadata.TryParse($"M7META|10|11|{Hash}", out _));
        Assert.False(FileTransferMetadata.TryParse($"M7META|10|1|{Hash}|x", out _));
    }

    [Fact]
    public void UserInfoRequestsAndProfilesRoundTrip()
    {
        Assert.True(UserInfoProtocol.TryParseRequest(UserInfoProtocol.BuildRequest(UserId), out string requested));
        Assert.Equal("AB0500203", requested);
        // A request built from "short" does not parse.
        Assert.False(UserInfoProtocol.TryParseRequest(UserInfoProtocol.BuildRequest("short"), out _));

        var profile = new UserInfoWireProfile("AB0500203", "Alice", "hi", "LAN", "http://a.example", "music", "DE", "de,en", "a@example.org", "admin");
        Assert.Equal(profile, UserInfoProtocol.ParseResponse(UserInfoProtocol.BuildResponse(profile)));
        // A response with only the <A> line fills Nickname and leaves every other field at its
        // default.
        Assert.Equal(new UserInfoWireProfile(Nickname: "Bob"), UserInfoProtocol.ParseResponse("<A>Bob\r\n::end"));
    }
}
