/*
 * Encodes an offer to send one file straight to a peer, plus two short frames used with it: a
 * reverse-ready frame naming a sender id and token, and a permission reply carrying an offset.
 * ToWireText and TryParse work as a pair over a layout of a 9-character id, the nickname, ';',
 * then bracketed file name, size and optional SHA-256 fields. Parsing returns false instead of
 * throwing on malformed text and stores the hash in upper case.
 */
using System.Globalization;

namespace Meltenex.Protocol;

public sealed record DirectFileSendRequest(
    string UserId,
    string Nickname,
    string FileName,
    long Size,
    string Sha256 = "")
{
    private const string ReverseReadyPrefix = "<M7DR>";

    /// <summary>
    /// The builder writes whatever id length MeltenexIdPart leaves, but TryParseReverseReady
    /// accepts only an id of exactly 9 characters and a non-blank token.
    /// </summary>
    public static string BuildReverseReady(string userId, string token)
        => ReverseReadyPrefix + MeltenexIdPart(userId) + "|" + token;

    public static bool TryParseReverseReady(
        string value,
        out string userId,
        out string token)
    {
        userId = string.Empty;
        token = string.Empty;
        if (!value.StartsWith(ReverseReadyPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Splitting at the first '|' only lets the token contain '|'.
        var parts = value[ReverseReadyPrefix.Length..].Split('|', 2);
        if (parts.Length != 2 || parts[0].Length != 9
            || string.IsNullOrWhiteSpace(parts[1]))
        {
            return false;
        }

        userId = parts[0];
        token = parts[1];
        return true;
    }

    /// <summary>
    /// For id "123456789", nickname "Bo", file "a.txt", size 42 and no hash this gives
    /// "123456789Bo;[f:a.txt:f][z:42:z]". Invariant culture keeps the size as plain digits.
    /// </summary>
    public string ToWireText()
        => MeltenexIdPart(UserId) + Nickname.Trim() + ";[f:" + FileName + ":f][z:"
           + Size.ToString(CultureInfo.InvariantCulture) + ":z]"
           + (string.IsNullOrWhiteSpace(Sha256) ? string.Empty : "[h:" + Sha256 + ":h]");

    public static bool TryParse(string wireText, out DirectFileSendRequest? request)
    {
        request = null;
        // Each marker is found by its first occurrence anywhere in the text, so the order of the
        // bracketed fields is not checked.
        var separator = wireText.IndexOf(';');
        var nameStart = wireText.IndexOf("[f:", StringComparison.Ordinal);
        var nameEnd = wireText.IndexOf(":f]", StringComparison.Ordinal);
        var sizeStart = wireText.IndexOf("[z:", StringComparison.Ordinal);
        var sizeEnd = wireText.IndexOf(":z]", StringComparison.Ordinal);
        var hashStart = wireText.IndexOf("[h:", StringComparison.Ordinal);
        var hashEnd = wireText.IndexOf(":h]", StringComparison.Ordinal);
        // The ';' must sit at index 9 or later so that the first 9 characters can be read as the
        // id. NumberStyles.None admits only digits, so a sign, spaces or group separators make the
        // size fail.
        if (wireText.Length < 9 + 1 || separator < 9
            || nameStart < 0 || nameEnd <= nameStart || sizeStart < 0
            || sizeEnd <= sizeStart
            || !long.TryParse(
                wireText[(sizeStart + 3)..sizeEnd],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var size) || size < 0)
        {
            return false;
        }

        // A missing or misordered hash marker yields an empty hash, but a hash that is present
        // must pass IsSha256.
        var hash = hashStart < 0 || hashEnd <= hashStart
            ? string.Empty
            : wireText[(hashStart + 3)..hashEnd];
        if (hash.Length > 0 && !FileTransferMetadata.IsSha256(hash))
        {
            return false;
        }

        var userId = wireText[..9];
        var nickname = wireText[9..separator];
        var fileName = wireText[(nameStart + 3)..nameEnd];
        request = new DirectFileSendRequest(
            userId,
            nickname,
            fileName,
            size,
            hash.ToUpperInvariant());
        return true;
    }

    /// <summary>
    /// "X8" pads to at least eight hex digits, so offset 4096 becomes "PRM:OK:00001000".
    /// </summary>
    public static string BuildPermissionAccepted(long offset)
        => "PRM:OK:" + offset.ToString("X8", CultureInfo.InvariantCulture);

    public static bool TryParsePermissionAccepted(string wireText, out long offset)
    {
        offset = 0;
        // The offset is read as hex from everything after the 7-character "PRM:OK:" prefix.
        return wireText.StartsWith("PRM:OK:", StringComparison.Ordinal)
               && long.TryParse(
                   wireText[7..],
                   NumberStyles.HexNumber,
                   CultureInfo.InvariantCulture,
                   out offset);
    }

    private static string MeltenexIdPart(string userId)
    {
        var value = userId.Trim();
        return value.Length < 9 ? value : value[..9];
    }
}
