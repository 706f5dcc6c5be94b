using System.Security.Cryptography;
using System.Text;

namespace Meltenex.Protocol;

/// <summary>
/// Signed public status broadcast published after transport lookup succeeds.
/// </summary>
public sealed record PeerPresenceAnnouncement(
    /// <summary>
    /// The globally unique announcement ID used for deduplication across direct publish and reflects.
    /// </summary>
    string EventId,

    /// <summary>
    /// The user ID whose public nickname and status are being announced.
    /// </summary>
    string SubjectUserId,

    /// <summary>
    /// The non-secret nickname displayed alongside the user ID.
    /// </summary>
    string Nickname,

    /// <summary>
    /// Public profile fields already signed as part of the peer identity record.
    /// </summary>
    UserInfoWireProfile Profile,

    /// <summary>
    /// The public user status symbol.
    /// </summary>
    char Status,

    /// <summary>
    /// The UTC Unix timestamp when the matching peer identity record was signed.
    /// </summary>
    long CreatedAtUnixSeconds,

    /// <summary>
    /// The number of further reflects allowed for this announcement; not covered by the signature.
    /// </summary>
    int HopsRemaining,

    /// <summary>
    /// The Base64 ECDSA P-256 signature over this announcement's canonical payload.
    /// </summary>
    string Signature);

/// <summary>
/// Canonical payload and verification helpers for public peer status broadcasts.
/// </summary>
public static class PeerPresenceAnnouncementProof
{
    /// <summary>
    /// Creates the exact UTF-8 payload covered by a status announcement signature.
    /// </summary>
    /// <param name="announcement">The unsigned announcement fields to encode.</param>
    /// <returns>The bytes signed by the subject identity signing key.</returns>
    public static byte[] CreatePayload(PeerPresenceAnnouncement announcement)
    {
        // HopsRemaining is left out of the payload so relays can lower it while reflecting without
        // breaking the signature.
        UserInfoWireProfile profile = announcement.Profile;
        // Every free-text field is Base64-wrapped so that a '|' typed into a nickname or profile
        // field cannot shift field boundaries. Field count and order are part of the signed
        // format.
        string[] fields =
        [
            "Meltenex7-presence-v1",
            announcement.EventId,
            NormalizeUserId(announcement.SubjectUserId),
            Base64(announcement.Nickname),
            Base64(profile.Message),
            Base64(profile.ConnectionLabel),
            Base64(profile.Website),
            Base64(profile.Interests),
            Base64(profile.Country),
            Base64(profile.Languages),
            Base64(profile.Email),
            Base64(profile.Role),
            announcement.Status.ToString(),
            announcement.CreatedAtUnixSeconds.ToString()
        ];

        return Encoding.UTF8.GetBytes(string.Join('|', fields));
    }

    /// <summary>
    /// Verifies a status announcement with the ECDSA P-256 public key that signed it.
    /// </summary>
    /// <param name="announcement">The announcement to verify.</param>
    /// <param name="signingPublicKey">The Base64 DER SPKI P-256 public key.</param>
    /// <returns><see langword="true"/> when the signature is valid; otherwise <see langword="false"/>.</returns>
    public static bool Verify(PeerPresenceAnnouncement announcement, string signingPublicKey)
    {
        try
        {
            using ECDsa signer = ECDsa.Create();
            signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(signingPublicKey), out _);

            // As with departures, the signature must be the fixed-length r||s form, because
            // VerifyData defaults to IEEE P1363.
            return signer.VerifyData(
                CreatePayload(announcement),
                Convert.FromBase64String(announcement.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Bad Base64 in the key or signature, an unreadable SPKI key, or a null key yields
            // false rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// This is the same trim-and-first-nine rule as the identity and departure payloads, so
    /// "AB12CD34EF56" is signed as "AB12CD34E".
    /// </summary>
    private static string NormalizeUserId(string userId)
    {
        string normalized = userId.Trim();
        return normalized.Length >= 9 ? normalized[..9] : normalized;
    }

    /// <summary>
    /// A null value encodes the same as an empty string, so the two cannot be told apart once
    /// signed.
    /// </summary>
    internal static string Base64(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
}
