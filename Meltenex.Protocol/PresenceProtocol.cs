/*
 * Builds and parses two legacy text formats. PresenceMessage renders ten fields as a prefix, four
 * fixed characters and tagged segments of the form ":X value X;". ToWireText passes that plain
 * text through LegacyCodec, and TryParseWireText decodes it with LegacyCodec before
 * TryParsePlainText reads it back. TrackerResponseParser reads a tracker join reply: it walks "=!"
 * markers to build peers, then takes community fields from tags that may be spelled several ways.
 * Both parsers return empty strings for absent tags rather than failing.
 */
namespace Meltenex.Protocol;

public sealed record PresenceMessage(
    string Prefix,
    char NetworkKind,
    char Status,
    string IconHex,
    string Message,
    string UserId,
    string Shares,
    string ConnectionLabel,
    string Nickname,
    string Role)
{
    public bool IsRequest => Prefix == "MELTENEX";
    public bool IsResponse => Prefix == "MEDVEE";

    /// <summary>
    /// Segment C is written only when Shares is non-empty, so output from CreateRequest or
    /// CreateResponse never contains it. Example: CreateRequest with userId " abcdefghijk ", isWan
    /// true and iconHex "5" gives "MELTENEXWA05:A…A;:BabcdefghiB;:D…D;:E…E;:F…F;".
    /// </summary>
    public string ToPlainText()
    {
        return Prefix +
            NetworkKind +
            Status +
            NormalizeIconHex(IconHex) +
            ":A" + Message + "A;" +
            ":B" + UserId + "B;" +
            (string.IsNullOrEmpty(Shares) ? string.Empty : ":C" + Shares + "C;") +
            ":D" + ConnectionLabel + "D;" +
            ":E" + Nickname + "E;" +
            ":F" + Role + "F;";
    }

    public string ToWireText()
    {
        return LegacyCodec.EncodeWireText(ToPlainText());
    }

    /// <summary>
    /// Requests and responses differ only in their prefix. The user id is trimmed and cut to nine
    /// characters, and Shares is left empty.
    /// </summary>
    public static PresenceMessage CreateRequest(
        string userId,
        string nickname,
        string message,
        string connectionLabel,
        bool isWan,
        char status = 'A',
        string iconHex = "00",
        string role = "")
    {
        return new PresenceMessage(
            "MELTENEX",
            isWan ? 'W' : 'L',
            status,
            NormalizeIconHex(iconHex),
            message,
            ShortUserId(userId),
            string.Empty,
            connectionLabel,
            nickname,
            role);
    }

    public static PresenceMessage CreateResponse(
        string userId,
        string nickname,
        string message,
        string connectionLabel,
        bool isWan,
        char status = 'A',
        string iconHex = "00",
        string role = "")
    {
        return new PresenceMessage(
            "MEDVEE",
            isWan ? 'W' : 'L',
            status,
            NormalizeIconHex(iconHex),
            message,
            ShortUserId(userId),
            string.Empty,
            connectionLabel,
            nickname,
            role);
    }

    public static bool TryParseWireText(string wireText, out PresenceMessage? message)
    {
        return TryParsePlainText(LegacyCodec.DecodeWireText(wireText), out message);
    }

    public static bool TryParsePlainText(string plainText, out PresenceMessage? message)
    {
        message = null;
        // Requests carry the eight-character "MELTENEX" and responses the six-character "MEDVEE";
        // the network kind, status and two icon characters follow whichever prefix it is.
        string? prefix = plainText.StartsWith("MELTENEX", StringComparison.Ordinal) ? "MELTENEX"
            : plainText.StartsWith("MEDVEE", StringComparison.Ordinal) ? "MEDVEE"
            : null;
        // The four characters after the prefix must exist. For example, "MEDVEEL" (seven
        // characters) is rejected, but "MEDVEELA0" is accepted.
        if (prefix is null || plainText.Length < prefix.Length + 4)
        {
            return false;
        }

        int fieldsStart = prefix.Length;
        message = new PresenceMessage(
            prefix,
            plainText[fieldsStart],
            plainText[fieldsStart + 1],
            plainText.Substring(fieldsStart + 2, 2),
            ExtractTaggedValue(plainText, 'A'),
            ExtractTaggedValue(plainText, 'B'),
            ExtractTaggedValue(plainText, 'C'),
            ExtractTaggedValue(plainText, 'D'),
            ExtractTaggedValue(plainText, 'E'),
            ExtractTaggedValue(plainText, 'F'));
        return true;
    }

    /// <summary>
    /// Finds the first ":X" opener and the first "X;" after it, so the closer cannot overlap the
    /// opener. A missing opener or closer yields an empty string, not a failure.
    /// </summary>
    private static string ExtractTaggedValue(string value, char tag)
    {
        string start = ":" + tag;
        string end = tag + ";";
        int startIndex = value.IndexOf(start, StringComparison.Ordinal);
        if (startIndex < 0)
        {
            return string.Empty;
        }

        startIndex += start.Length;
        int endIndex = value.IndexOf(end, startIndex, StringComparison.Ordinal);
        return endIndex < 0 ? string.Empty : value[startIndex..endIndex];
    }

    private static string ShortUserId(string userId)
    {
        string trimmed = userId.Trim();
        // Nine characters matches the fixed user-id width that ParsePeerRows reads before each
        // "=!" marker.
        return trimmed.Length <= 9 ? trimmed : trimmed[..9];
    }

    private static string NormalizeIconHex(string iconHex)
    {
        string trimmed = iconHex.Trim();
        // Pads or cuts to exactly two characters: "" becomes "00", "5" becomes "05", "ABC" becomes
        // "AB". Hex digits are not checked.
        return trimmed.Length switch
        {
            0 => "00",
            1 => "0" + trimmed,
            _ => trimmed[..2],
        };
    }
}

public sealed record TrackerPeer(string UserId, bool IsNat, string IpAddress);

public sealed record CommunityInfo(
    string Name,
    string Description,
    string AdministratorId,
    string ModeratorId,
    string Rules,
    string Version,
    string HomePage);

public sealed record TrackerJoinResponse(
    IReadOnlyList<TrackerPeer> Peers,
    CommunityInfo Community);

public static class TrackerResponseParser
{
    public const string PeerListStart = "Ã¯Ã§Â¤Ã²";
    public const string PeerListEnd = "C66FÂ¤F8";
    private const string MojibakePeerRowSeparator = "Ã²";
    private const string RawPeerRowSeparator = "ò";

    /// <summary>
    /// ToArray forces the deferred peer iterator to run immediately. The seven community fields are
    /// then read from the whole response, each one ending where the next letter's tag begins.
    /// </summary>
    public static TrackerJoinResponse ParseJoinResponse(string response)
    {
        ArgumentNullException.ThrowIfNull(response);

        TrackerPeer[] peers = ParsePeers(response).ToArray();
        CommunityInfo community = new(
            ExtractTaggedValue(response, 'A', 'B'),
            ExtractTaggedValue(response, 'B', 'C'),
            ExtractTaggedValue(response, 'C', 'D'),
            ExtractTaggedValue(response, 'D', 'E'),
            ExtractTaggedValue(response, 'R', 'S'),
            ExtractTaggedValue(response, 'V', 'W'),
            ExtractTaggedValue(response, 'W', 'X'));
        return new TrackerJoinResponse(peers, community);
    }

    public static IEnumerable<TrackerPeer> ParsePeers(string response)
    {
        // Because this is an iterator method, the null check runs on the first MoveNext and not
        // when the method is called.
        ArgumentNullException.ThrowIfNull(response);

        foreach (TrackerPeer peer in ParsePeerRows(response))
        {
            yield return peer;
        }
    }

    /// <summary>
    /// Each row is a nine-character user id, "=!", a one-character NAT flag ('1' means NAT), then a
    /// payload. The loop needs nine characters before the marker and at least one after the flag,
    /// and it ends when no further marker exists.
    /// </summary>
    public static IEnumerable<TrackerPeer> ParsePeerRows(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        int peerIndex = payload.IndexOf("=!", StringComparison.Ordinal);
        while (peerIndex >= 9 && payload.Length > peerIndex + 3)
        {
            string userId = payload.Substring(peerIndex - 9, 9);
            bool isNat = payload[peerIndex + 2] == '1';
            int payloadStart = peerIndex + 3;
            int nextMarker = payload.IndexOf("=!", payloadStart, StringComparison.Ordinal);
            // The payload stops nine characters before the next marker, where the next user id
            // starts. Example: markers at 20 and 50 give user id 11..19, flag at 22 and payload
            // 23..40. The last row instead ends at the peer-list terminator, the community tag, or
            // the end of the string.
            int payloadEnd = nextMarker >= 9 ? nextMarker - 9 : FindPeerPayloadEnd(payload, payloadStart);
            string rawPayload = TrimPeerRowSeparator(payload[payloadStart..payloadEnd]);
            // A NAT payload is already number text. Any other payload is decoded from decorated
            // hex and decrypted before conversion to an address.
            string numberText = isNat
                ? rawPayload
                : LegacyCodec.DecryptIpNumberText(LegacyCodec.DecodeDecoratedHex(rawPayload));
            string ipAddress = LegacyCodec.IntegerTextToIpAddress(numberText);

            yield return new TrackerPeer(userId, isNat, ipAddress);
            peerIndex = nextMarker;
        }
    }

    private static int FindPeerPayloadEnd(string payload, int start)
    {
        // The "C66F" terminator text is preferred. If it is absent, the payload runs to the first
        // community A tag, or to the end of the string.
        int peerListEnd = payload.IndexOf("C66F", start, StringComparison.Ordinal);
        if (peerListEnd >= 0)
        {
            return peerListEnd;
        }

        (int communityStart, _) = IndexOfLegacyTag(payload, 'A', start);
        return communityStart < 0 ? payload.Length : communityStart;
    }

    /// <summary>
    /// Only trailing separators are removed, in both spellings. Repeated copies are stripped by the
    /// loops.
    /// </summary>
    private static string TrimPeerRowSeparator(string value)
    {
        string trimmed = value.Trim();
        while (trimmed.EndsWith(MojibakePeerRowSeparator, StringComparison.Ordinal))
        {
            trimmed = trimmed[..^MojibakePeerRowSeparator.Length];
        }

        while (trimmed.EndsWith(RawPeerRowSeparator, StringComparison.Ordinal))
        {
            trimmed = trimmed[..^RawPeerRowSeparator.Length];
        }

        return trimmed;
    }

    private static string ExtractTaggedValue(string value, char startTag, char endTag)
    {
        (int startIndex, int startLength) = IndexOfLegacyTag(value, startTag, 0);
        if (startIndex < 0)
        {
            return string.Empty;
        }

        startIndex += startLength;
        (int endIndex, _) = IndexOfLegacyTag(value, endTag, startIndex);
        return endIndex < 0 ? string.Empty : value[startIndex..endIndex];
    }

    /// <summary>
    /// Spellings are tried in the fixed order from LegacyTagCandidates. The first spelling found
    /// anywhere after startIndex wins, even when a later spelling occurs earlier in the text. The
    /// returned length lets callers skip past whichever spelling matched.
    /// </summary>
    private static (int Index, int Length) IndexOfLegacyTag(string value, char tag, int startIndex)
    {
        foreach (string candidate in LegacyTagCandidates(tag))
        {
            int index = value.IndexOf(candidate, startIndex, StringComparison.Ordinal);
            if (index >= 0)
            {
                return (index, candidate.Length);
            }
        }

        return (-1, 0);
    }

    private static string[] LegacyTagCandidates(char tag)
    {
        return [
            "Â°" + tag,
            "°" + tag,
            "Ã\u0082Â°" + tag,
        ];
    }
}
