namespace Meltenex.Protocol;

/// <summary>
/// Credentials used to locate a peer by user ID and password.
/// </summary>
/// <param name="UserId">
/// The addressed user whose public identity is requested.
/// </param>
/// <param name="Password">
/// The password authorizing lookup of that user identity.
/// </param>
/// <param name="RequesterUserId">
/// The optional user requesting the lookup.
/// </param>
/// <param name="Authentication">
/// This field carries tracker request proof when the carrier requires authenticated lookups.
/// </param>
public sealed record PeerIdentityLookup(
    string UserId,
    string Password,
    string RequesterUserId = "",
    TrackerRequestAuthentication? Authentication = null);

/// <summary>
/// Public identity material resolved for a previously addressed peer.
/// </summary>
/// <param name="UserId">
/// The user ID represented by the public identity result.
/// </param>
/// <param name="SigningPublicKey">
/// This field is the base64 public key used to verify identity signatures.
/// </param>
/// <param name="KeyAgreementPublicKey">
/// This field is the base64 public key used for encrypted message agreement.
/// </param>
/// <param name="PinnedAt">
/// The timestamp when the caller is intended to pin this public identity.
/// </param>
public sealed record PeerPublicIdentity(
    string UserId,
    string SigningPublicKey,
    string KeyAgreementPublicKey,
    DateTimeOffset PinnedAt);

/// <summary>
/// Helpers for the signed public-key identity payload used after Meltenex 7 DHT lookup.
/// </summary>
public static class PeerIdentityProof
{
    /// <summary>
    /// Creates the stable byte payload covered by a public identity signature.
    /// </summary>
    /// <param name="userId">The addressed user's ID; only its first nine characters are signed.</param>
    /// <param name="signingPublicKey">The base64 signing public key.</param>
    /// <param name="keyAgreementPublicKey">The base64 key-agreement public key.</param>
    /// <returns>The UTF-8 bytes to sign or verify.</returns>
    public static byte[] CreatePayload(string userId, string signingPublicKey, string keyAgreementPublicKey)
    {
        // This uses the same trim-and-first-nine rule as the departure and presence payloads, so "
        // AB12CD34EF56" is signed as "AB12CD34E".
        string normalized = userId.Trim();
        string nineCharacterId = normalized.Length >= 9 ? normalized[..9] : normalized;
        // Keys go in as Base64 text, whose alphabet has no '|', so the separators around them stay
        // unambiguous. The tag keeps this payload distinct from departure and presence signatures.
        string text = $"Meltenex7-identity-v1|{nineCharacterId}|{signingPublicKey}|{keyAgreementPublicKey}";

        // Signer and verifier must build this same string, so any change to its text or order
        // invalidates every signature made before it.
        return System.Text.Encoding.UTF8.GetBytes(text);
    }
}
