/*
 * Builds and parses a tagged download request carrying a user id, root, path, byte offset and
 * optional SHA-256. TryParse reads the id and root at fixed positions, then finds the other fields
 * by their tags.
 */
using System.Globalization;

namespace Meltenex.Protocol;

public sealed record FileDownloadRequest(
    string UserId,
    int RootId,
    string RelativePath,
    long Offset,
    string ExpectedSha256 = "")
{
    /// <summary>
    /// The id is cut to at most 9 characters, yet TryParse needs exactly 9, since it expects '&gt;'
    /// at index 10; a blank hash leaves out the H tag.
    /// </summary>
    public string ToWireText() =>
        $"<{MeltenexIdPart(UserId)}><DWL>?{ExploreProtocol.RootHex(RootId)}<F>{RelativePath}</F><Z>{Offset.ToString(CultureInfo.InvariantCulture)}</Z>" +
        (string.IsNullOrWhiteSpace(ExpectedSha256) ? string.Empty : $"<H>{ExpectedSha256}</H>");

    public static bool TryParse(string wireText, out FileDownloadRequest? request)
    {
        request = null;
        // A length of 19 guarantees that indices 17 and 18 exist for the two root hex digits read
        // next.
        if (wireText.Length < 19 || wireText[0] != '<' || wireText[10] != '>' ||
            !wireText.AsSpan(11).StartsWith("<DWL>?", StringComparison.Ordinal))
        {
            return false;
        }

        if (!int.TryParse(wireText[17..19], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var root))
        {
            return false;
        }

        var filePrefix = wireText.IndexOf("<F>", StringComparison.Ordinal);
        var fileEnd = wireText.IndexOf("</F>", StringComparison.Ordinal);
        var offsetPrefix = wireText.IndexOf("<Z>", StringComparison.Ordinal);
        var offsetEnd = wireText.IndexOf("</Z>", StringComparison.Ordinal);
        var shaPrefix = wireText.IndexOf("<H>", StringComparison.Ordinal);
        var shaEnd = wireText.IndexOf("</H>", StringComparison.Ordinal);
        // NumberStyles.None admits digits only, so a signed, spaced or empty offset fails.
        if (filePrefix < 0 || fileEnd <= filePrefix || offsetPrefix < 0 || offsetEnd <= offsetPrefix ||
            !long.TryParse(
                wireText[(offsetPrefix + 3)..offsetEnd],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var offset)
            || offset < 0)
        {
            return false;
        }

        // A missing or unclosed H tag yields an empty hash, which is accepted; otherwise it must
        // be 64 hex digits and is stored upper-cased.
        var sha = shaPrefix >= 0 && shaEnd > shaPrefix ? wireText[(shaPrefix + 3)..shaEnd] : string.Empty;
        if (sha.Length > 0 && !FileTransferMetadata.IsSha256(sha))
        {
            return false;
        }

        request = new FileDownloadRequest(
            wireText.Substring(1, 9),
            root,
            wireText[(filePrefix + 3)..fileEnd],
            offset,
            sha.ToUpperInvariant());
        return true;
    }

    private static string MeltenexIdPart(string userId)
    {
        var trimmed = userId.Trim();
        return trimmed.Length >= 9 ? trimmed[..9] : trimmed;
    }
}
