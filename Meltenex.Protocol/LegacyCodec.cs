/*
 * Reversible text transforms for the legacy wire format: two character-code remappings over codes
 * up to 255, a digit-to-letter swap for IP numbers, a hex-digit substitution with decorated
 * characters, and IPv4 to and from its 32-bit decimal form. Each transform is paired with a method
 * that reverses it.
 */
using System.Globalization;
using System.Net;

namespace Meltenex.Protocol;

public static class LegacyCodec
{
    private const string HexLetters = "ABCDEF";
    private const string HighDigits = "456789";
    private const string HexDigits = "0123456789ABCDEF";
    private const string DecoratedHexDigits = "ü¢¸¾ÿÞæð¿¥žåßñÐö";

    public static string EncodeWireText(string value) => Transform(value, true);

    public static string DecodeWireText(string value) => Transform(value, false);

    public static string EncodeAlternateWireText(string value) => TransformAlternate(value, true);

    public static string DecodeAlternateWireText(string value) => TransformAlternate(value, false);

    public static string EncryptIpNumberText(string value)
    {
        var result = value;
        for (var i = 0; i < HexLetters.Length; i++)
        {
            // Maps digits 4–9 to A–F one at a time, so "3232235777" becomes "323223BDDD"; the
            // reverse restores the original only when it had no A–F letters.
            result = result.Replace(HighDigits[i], HexLetters[i]);
        }

        return result;
    }

    public static string DecryptIpNumberText(string value)
    {
        var result = value;
        for (var i = 0; i < HexLetters.Length; i++)
        {
            result = result.Replace(HexLetters[i], HighDigits[i]);
        }

        return result;
    }

    public static string EncodeDecoratedHex(string value)
    {
        var result = value;
        for (var i = 0; i < HexDigits.Length; i++)
        {
            // Only upper-case hex digits are replaced; lower-case a–f pass through unchanged.
            result = result.Replace(HexDigits[i], DecoratedHexDigits[i]);
        }

        return result;
    }

    public static string DecodeDecoratedHex(string value)
    {
        var result = value;
        for (var i = 0; i < HexDigits.Length; i++)
        {
            result = result.Replace(DecoratedHexDigits[i], HexDigits[i]);
        }

        return result;
    }

    public static string IpAddressToIntegerText(string ipAddress)
    {
        var address = IPAddress.Parse(ipAddress);
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            throw new ArgumentException("Only IPv4 addresses are supported.", nameof(ipAddress));
        }

        var value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static string IntegerTextToIpAddress(string value)
    {
        if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return "0.0.0.0";
        }

        return FormattableString.Invariant($"{number >> 24 & 0xff}.{number >> 16 & 0xff}.{number >> 8 & 0xff}.{number & 0xff}");
    }

    private static string Transform(string value, bool encode)
    {
        // Codes 1–250 move in blocks of 25 to other blocks in that range; the decode branch
        // reverses each move, and 0 and 251–255 stay as they are.
        return TransformBytes(value, p => encode
            ? p <= 175 ? p <= 75 ? p <= 25 ? p >= 1 ? p + 175 : p : p <= 50 ? p + 200 : p + 150 : p <= 125 ? p <= 100 ? p + 75 : p + 25 : p <= 150 ? p - 25 : p - 75 : p <= 225 ? p <= 200 ? p - 175 : p - 150 : p <= 250 ? p - 200 : p
            : p >= 176 ? p >= 226 ? p <= 250 ? p - 200 : p : p <= 200 ? p - 175 : p - 150 : p >= 76 ? p >= 126 ? p >= 151 ? p - 75 : p - 25 : p >= 101 ? p + 25 : p + 75 : p <= 25 ? p >= 1 ? p + 175 : p : p >= 51 ? p + 150 : p + 200);
    }

    private static string TransformAlternate(string value, bool encode)
    {
        // Same block scheme with different targets, so text encoded here must be decoded by the
        // alternate pair.
        return TransformBytes(value, p => encode
            ? p <= 175 ? p <= 75 ? p <= 25 ? p >= 1 ? p + 200 : p : p <= 50 ? p + 100 : p + 125 : p <= 125 ? p <= 100 ? p + 150 : p + 50 : p <= 150 ? p - 100 : p - 50 : p <= 225 ? p <= 200 ? p - 125 : p - 200 : p <= 250 ? p - 150 : p
            : p >= 76 ? p >= 176 ? p >= 226 ? p <= 250 ? p - 150 : p : p >= 201 ? p - 200 : p - 125 : p >= 126 ? p >= 151 ? p - 50 : p - 100 : p >= 101 ? p + 50 : p + 150 : p >= 26 ? p >= 51 ? p + 125 : p + 100 : p >= 1 ? p + 200 : p);
    }

    private static string TransformBytes(string value, Func<int, int> transform)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Characters above 255 are copied unchanged; transformed codes stay at or below 250.
            if (c <= 255)
            {
                chars[i] = (char)transform(c);
            }
        }

        return new string(chars);
    }
}
