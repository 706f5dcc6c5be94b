/*
 * Defines the text protocol for browsing a peer's shared roots and folders and fetching files from
 * them. A browse request names a user id, a root and a relative path. The answer is either a root
 * list or a directory listing: CRLF-separated lines that begin with an "<ix>" header and end with
 * an end marker. The Parse methods drop the header, the markers, and blank or unrecognised lines.
 * Separate frames support a reverse connection: a ready frame with a token, fixed keep-alive
 * strings, and a download request carrying root, offset, Base64 path and an optional expected
 * hash.
 */
using System.Globalization;

namespace Meltenex.Protocol;

/// <summary>
/// Directories parsed from a listing always get Size 0; only file lines carry a size.
/// </summary>
public sealed record ExploreDirectoryEntry(string Name, long Size, bool IsDirectory);

public static class ExploreProtocol
{
    /// <summary>
    /// These limits bound an incoming request path and each parsed entry name. Longer input is
    /// refused or the line is skipped.
    /// </summary>
    private const int MaximumRelativePathLength = 4096;
    private const int MaximumEntryNameLength = 4096;
    private const string ReverseKeepAliveRequest = "<RKA>";
    private const string ReverseKeepAliveResponse = "<RKP>";
    private const string ReverseReadyPrefix = "<M7ER>";
    private const string ReverseDownloadPrefix = "<M7FD>";
    /// <summary>
    /// EndMarker closes a directory listing and EndRootMarker closes a root list; Lines filters out
    /// both.
    /// </summary>
    public const string EndMarker = "::end";
    public const string EndRootMarker = "::end;";

    /// <summary>
    /// Layout is 9-character id, "X?", two hex digits for the root, then the path; e.g. root 10
    /// gives "...X?0A". A rootId outside 0-255 has no two-digit form and is refused.
    /// </summary>
    public static string BuildRequest(
        string userId,
        int rootId = 0,
        string relativePath = "")
        => MeltenexIdPart(userId) + "X?" + RootHex(rootId)
           + relativePath;

    /// <summary>
    /// For example, "123456789X?0Adocs" yields id "123456789", root 10 and path "docs". Length 13
    /// is the bare header with an empty path, and the id must also pass IsValidNetworkId.
    /// </summary>
    public static bool TryParseRequest(string requestText, out ExploreRequest request)
    {
        request = null!;
        if (requestText.Length < 13 || requestText.Length > 9 + 4 + MaximumRelativePathLength
            || requestText[9] != 'X' || requestText[10] != '?'
            || !MeltenexId.IsValidNetworkId(requestText[..9])
            || !int.TryParse(
                requestText.Substring(11, 2),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var rootId))
        {
            return false;
        }

        request = new ExploreRequest(
            requestText[..9],
            rootId,
            requestText.Length > 13 ? requestText[13..] : string.Empty);
        return true;
    }

    public static string BuildRootsResponse(string localUserId, IEnumerable<ExploreRootEntry> roots)
    {
        // The header line names the answering user, and both parsers skip it.
        var lines = new List<string> { "<ix>" + MeltenexIdPart(localUserId) + "</ix>" };
        foreach (var root in roots)
        {
            // A public root 1 named "Music" is written as "<R>?01Music"; "<P>?" marks a private
            // root.
            lines.Add((root.IsPrivate ? "<P>?" : "<R>?")
                      + RootHex(root.Id)
                      + root.Name);
        }

        return string.Join("\r\n", lines) + "\r\n" + EndRootMarker;
    }

    public static string BuildDirectoryResponse(
        string localUserId,
        IEnumerable<ExploreDirectoryEntry> entries)
    {
        var lines = new List<string> { "<ix>" + MeltenexIdPart(localUserId) + "</ix>" };
        // Directories are listed before files, and each group is sorted by name with ordinal,
        // case-insensitive comparison.
        foreach (var directory in entries.Where(item => item.IsDirectory)
                     .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            lines.Add("<d>" + directory.Name);
        }

        foreach (var file in entries.Where(item => !item.IsDirectory)
                     .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Each file line is written as, for example, "<f>a.txt<|>42".
            lines.Add("<f>" + file.Name + "<|>"
                      + file.Size.ToString(CultureInfo.InvariantCulture));
        }

        return string.Join("\r\n", lines) + "\r\n" + EndMarker;
    }

    public static IReadOnlyList<ExploreRootEntry> ParseRootsResponse(string response)
    {
        var roots = new List<ExploreRootEntry>();
        foreach (var line in Lines(response))
        {
            var isPrivate = line.StartsWith("<P>?", StringComparison.Ordinal);
            if (!isPrivate && !line.StartsWith("<R>?", StringComparison.Ordinal))
            {
                continue;
            }

            // A length over 6 requires a non-empty name after the four-character tag and the two
            // hex digits.
            if (line.Length > 6
                && line.Length <= 6 + MaximumEntryNameLength
                && int.TryParse(
                    line.AsSpan(4, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out var rootId))
            {
                roots.Add(new ExploreRootEntry(rootId, line[6..], isPrivate));
            }
        }

        return roots;
    }

    public static IReadOnlyList<ExploreDirectoryEntry> ParseDirectoryResponse(string response)
    {
        var entries = new List<ExploreDirectoryEntry>();
        foreach (var line in Lines(response))
        {
            if (line.StartsWith("<d>", StringComparison.Ordinal))
            {
                var name = line[3..];
                if (name.Length > 0 && name.Length <= MaximumEntryNameLength)
                {
                    entries.Add(new ExploreDirectoryEntry(name, 0, true));
                }

                continue;
            }

            if (!line.StartsWith("<f>", StringComparison.Ordinal))
            {
                continue;
            }

            var value = line[3..];
            // LastIndexOf is used so that a name containing "<|>" keeps everything before the
            // final separator. A file line with no separator gets size 0.
            var separator = value.LastIndexOf("<|>", StringComparison.Ordinal);
            if ((separator < 0 ? value : value[..separator]) is { Length: > 0 } fileName
                && fileName.Length <= MaximumEntryNameLength
                && (separator < 0
                    || (long.TryParse(value[(separator + 3)..], NumberStyles.None,
                           CultureInfo.InvariantCulture, out var size) && size >= 0)))
            {
                entries.Add(new ExploreDirectoryEntry(
                    fileName,
                    separator < 0 ? 0 : long.Parse(value[(separator + 3)..],
                        CultureInfo.InvariantCulture),
                    false));
            }
        }

        return entries;
    }

    /// <summary>
    /// Turning CRLF into LF lets a bare LF split lines as well. Entries are trimmed, empty ones
    /// dropped, and the header and end markers removed, so the parsers see only body lines.
    /// </summary>
    private static IEnumerable<string> Lines(string response)
        => response.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line is not EndMarker and not EndRootMarker
                           && !line.StartsWith("<ix>", StringComparison.Ordinal));

    /// <summary>
    /// Trims the id and keeps at most its first 9 characters; a shorter id is kept whole.
    /// </summary>
    private static string MeltenexIdPart(string userId)
    {
        var value = userId.Trim();
        return value.Length < 9 ? value : value[..9];
    }

    /// <summary>
    /// A root travels as two hex digits, so an id outside 0-255 is refused rather than written
    /// with more digits that a reader would take for another root.
    /// </summary>
    internal static string RootHex(int rootId) =>
        rootId is >= 0 and <= 255
            ? rootId.ToString("X2", CultureInfo.InvariantCulture)
            : throw new ArgumentOutOfRangeException(nameof(rootId), rootId, "A root id is one byte on the wire.");

    /// <summary>
    /// This frame has the same shape as the reverse-ready frame in DirectFileSendRequest, but its
    /// "&lt;M7ER&gt;" prefix keeps the two kinds from being confused.
    /// </summary>
    public static string BuildReverseReady(string userId, string token)
        => ReverseReadyPrefix + MeltenexIdPart(userId) + "|" + token;

    /// <summary>
    /// The keep-alive frames are fixed strings, and the Is checks compare them exactly and
    /// case-sensitively.
    /// </summary>
    public static string BuildReverseKeepAliveRequest() => ReverseKeepAliveRequest;
    public static string BuildReverseKeepAliveResponse() => ReverseKeepAliveResponse;

    public static bool IsReverseKeepAliveRequest(string value)
        => string.Equals(value, ReverseKeepAliveRequest, StringComparison.Ordinal);

    public static bool IsReverseKeepAliveResponse(string value)
        => string.Equals(value, ReverseKeepAliveResponse, StringComparison.Ordinal);

    public static bool TryParseReverseReady(
        string value,
        out string userId,
        out string token)
    {
        userId = string.Empty;
        token = string.Empty;
        // The rules match the file-send version: the id must be exactly 9 characters, the token
        // must be non-blank, and the token may contain '|'.
        if (!value.StartsWith(ReverseReadyPrefix, StringComparison.Ordinal)) return false;
        var parts = value[ReverseReadyPrefix.Length..].Split('|', 2);
        if (parts.Length != 2 || parts[0].Length != 9 || string.IsNullOrWhiteSpace(parts[1]))
            return false;
        userId = parts[0]; token = parts[1]; return true;
    }

    /// <summary>
    /// For id "123456789", root 3, path "a", offset 0 and no hash the frame is
    /// "&lt;M7FD&gt;123456789|3|0|YQ==|". Base64 keeps any '|' in the path from breaking the
    /// fields.
    /// </summary>
    public static string BuildReverseDownloadRequest(
        string userId,
        int rootId,
        string relativePath,
        long offset,
        string expectedSha256 = "")
        => ReverseDownloadPrefix + MeltenexIdPart(userId) + "|"
           + rootId.ToString(CultureInfo.InvariantCulture) + "|"
           + offset.ToString(CultureInfo.InvariantCulture) + "|"
           + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(relativePath))
           + "|" + expectedSha256;

    public static bool TryParseReverseDownloadRequest(
        string value,
        out string userId,
        out int rootId,
        out string relativePath,
        out long offset,
        out string expectedSha256)
    {
        userId = string.Empty;
        rootId = 0;
        relativePath = string.Empty;
        offset = 0;
        expectedSha256 = string.Empty;
        if (!value.StartsWith(ReverseDownloadPrefix, StringComparison.Ordinal)) return false;
        // A limit of 5 parts puts any further '|' into the hash part, which then fails the
        // IsSha256 check.
        var parts = value[ReverseDownloadPrefix.Length..].Split('|', 5);
        try
        {
            // Four parts, with no hash field at all, are also accepted. The root here is decimal
            // rather than the two hex digits of a browse request. NumberStyles.None rejects signs,
            // so a negative root or offset fails.
            if (parts.Length is not (4 or 5) || parts[0].Length != 9
                || !int.TryParse(parts[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out rootId)
                || !long.TryParse(parts[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out offset) || offset < 0) return false;
            userId = parts[0];
            relativePath = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
            expectedSha256 = parts.Length == 5 ? parts[4] : string.Empty;
            // An empty hash is allowed; any other value must pass IsSha256.
            return expectedSha256.Length == 0 || FileTransferMetadata.IsSha256(expectedSha256);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
