/*
 * Builds and checks identifiers made of a nine-character network id, a hyphen and a cleaned
 * nickname. Create fills the network id with random letters and digits plus a hex checksum.
 * IsValidNetworkId recomputes that checksum, so an id returned by Create always passes IsValid.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace Meltenex.Protocol;

public static class MeltenexId
{
    private const int MaxNicknameLength = 14;

    public static bool IsValid(string value)
    {
        // The minimum of 10 allows an empty suffix after the hyphen. The maximum of 24 fits nine
        // characters, the hyphen and the 14-character nickname cap.
        if (string.IsNullOrEmpty(value) || value.Length > 24 || value.Length < 10)
            return false;

        return value[9] == '-' && IsValidNetworkId(value[..9]);
    }

    public static bool IsValidNetworkId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length != 9 || !IsUpperAscii(value[0]) || !IsUpperAscii(value[1]))
            return false;
        if (!IsHex(value[2]) || !IsHex(value[3]) || !char.IsDigit(value[6]) || !char.IsDigit(value[8]))
            return false;

        // Positions 4, 5 and 7 are never checked. For example, "0C" is 12, which matches the
        // digits 3 and 9 at positions 6 and 8.
        int checksum = Convert.ToInt32(value.Substring(2, 2), 16);
        int digitSum = value[6] - '0' + (value[8] - '0');
        return digitSum == checksum;
    }

    public static string Create(string nickname)
    {
        string safe = SanitizeNickname(nickname);
        if (string.IsNullOrWhiteSpace(safe)) throw new ArgumentException("Nickname is required.", nameof(nickname));

        Span<byte> bytes = stackalloc byte[6];
        RandomNumberGenerator.Fill(bytes);
        char p0 = (char)('A' + bytes[0] % 26);
        char p1 = (char)('A' + bytes[1] % 26);
        int a = bytes[2] % 10, b = bytes[3] % 10;
        int sum = a + b;
        int n0 = bytes[4] % 10, n1 = bytes[5] % 10;
        // The digits a and b land at positions 6 and 8, and their sum, at most 18, is written as
        // two hex digits at positions 2 and 3. n1 fills both positions 5 and 7.
        return string.Create(CultureInfo.InvariantCulture, $"{p0}{p1}{sum:X2}{n0}{n1}{a}{n1}{b}-{safe}");
    }

    public static string SanitizeNickname(string nickname) =>
        new([.. nickname.Trim().Where(value => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' || value is '-' or '_').Take(MaxNicknameLength)]);

    private static bool IsUpperAscii(char value) => value is >= 'A' and <= 'Z';
    private static bool IsHex(char value) => value is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';
}
