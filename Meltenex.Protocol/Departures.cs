using System.Security.Cryptography;
using System.Text;

namespace Meltenex.Protocol;

/// <summary>
/// Signed notice that a user ID has left the aggregate and should not be seeded from stale saved profiles.
/// </summary>
public sealed record PeerDepartureAnnouncement(
    /// <summary>
    /// The globally unique announcement ID used for replay suppression.
    /// </summary>
    string EventId,

    /// <summary>
    /// The user ID that is no longer online or usable for relocation until it rejoins.
    /// </summary>
    string UserId,

    /// <summary>
    /// The UTC Unix timestamp when the announcement was created.
    /// </summary>
    long CreatedAtUnixSeconds,

    /// <summary>
    /// The Base64 ECDSA P-256 signature over this announcement's canonical payload.
    /// </summary>
    string Signature);

/// <summary>
/// Canonical payload for signed user departure announcements.
/// </summary>
public static class PeerDepartureAnnouncementProof
{
    /// <summary>
    /// Creates the exact UTF-8 payload covered by a departure announcement signature.
    /// </summary>
    public static byte[] CreatePayload(PeerDepartureAnnouncement announcement)
    {
        // The leading tag keeps a departure signature from verifying as an identity or presence
        // payload. Field order is part of the signed format.
        string[] fields =
        [
            "Meltenex7-departure-v1",
            announcement.EventId,
            NormalizeUserId(announcement.UserId),
            announcement.CreatedAtUnixSeconds.ToString()
        ];

        return Encoding.UTF8.GetBytes(string.Join('|', fields));
    }

    /// <summary>
    /// Verifies a departure announcement with the ECDSA P-256 public key that signed it.
    /// </summary>
    public static bool Verify(PeerDepartureAnnouncement announcement, string signingPublicKey)
    {
        try
        {
            using ECDsa signer = ECDsa.Create();
            signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(signingPublicKey), out _);

            // VerifyData defaults to the IEEE P1363 layout, so a P-256 signature must be the
            // 64-byte r||s form, not DER.
            return signer.VerifyData(
                CreatePayload(announcement),
                Convert.FromBase64String(announcement.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Malformed Base64, an unreadable key or a null key all end here as false rather than
            // an exception.
            return false;
        }
    }

    /// <summary>
    /// This must match the signer's trim-and-cut exactly. " AB12CD34EF56 " becomes "AB12CD34E", and
    /// shorter IDs pass through unchanged.
    /// </summary>
    private static string NormalizeUserId(string userId)
    {
        string normalized = userId.Trim();
        return normalized.Length >= 9 ? normalized[..9] : normalized;
    }
}
