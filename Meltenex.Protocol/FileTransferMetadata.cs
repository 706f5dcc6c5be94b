/*
 * Formats and parses a pipe-separated transfer header: the literal M7META, total bytes, remaining
 * bytes and a SHA-256 hex string, for example "M7META|100|40|" followed by 64 hex digits.
 */
using System.Globalization;

namespace Meltenex.Protocol;

public sealed record FileTransferMetadata(
    long TotalBytes,
    long RemainingBytes,
    string Sha256)
{
    private const string Prefix = "M7META|";

    public string ToWireText() =>
        string.Join(
            '|',
            "M7META",
            TotalBytes.ToString(CultureInfo.InvariantCulture),
            RemainingBytes.ToString(CultureInfo.InvariantCulture),
            Sha256);

    public static bool TryParse(string value, out FileTransferMetadata? metadata)
    {
        metadata = null;
        if (!value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Splitting into at most 4 fields keeps any extra '|' in the hash field, where IsSha256
        // then rejects it.
        var fields = value.Split('|', 4);
        if (fields.Length != 4 ||
            !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var total) ||
            !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var remaining) ||
            total < 0 ||
            remaining < -2 ||
            remaining > total ||
            !IsSha256(fields[3]))
        {
            return false;
        }

        metadata = new FileTransferMetadata(total, remaining, fields[3].ToUpperInvariant());
        return true;
    }

    public static bool IsSha256(string value) =>
        value.Length is 64 && value.All(Uri.IsHexDigit);
}
