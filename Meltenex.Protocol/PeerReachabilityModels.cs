/*
 * Holds the request and response records exchanged with the tracker, plus a helper that builds and
 * checks signed proofs for tracker requests. A client signs a payload built from the operation,
 * the user id, a Unix timestamp and a nonce. The tracker rebuilds the same bytes with
 * CreatePayload and checks them against a base64 public key. Both sides must build the payload the
 * same way, or verification fails.
 */
namespace Meltenex.Protocol;

using System.Security.Cryptography;
using System.Text;

public sealed record PeerBlockRegistration(
    string UserId,
    string Password,
    IReadOnlyList<string> BlockedUserIds,
    TrackerRequestAuthentication? Authentication = null);

public sealed record TrackerRequestAuthentication(
    long SignedAtUnixSeconds,
    string Nonce,
    string Signature);

public static class TrackerRequestProof
{
    /// <summary>
    /// The fields are joined with '|'. For example, operation " Block ", user "abcdefghijk", time
    /// 100 and nonce "n" give "Meltenex7-tracker-request-v1|block|abcdefghi|100|n".
    /// </summary>
    public static byte[] CreatePayload(
        string operation,
        string userId,
        long signedAtUnixSeconds,
        string nonce) =>
        Encoding.UTF8.GetBytes(string.Join(
            '|',
            "Meltenex7-tracker-request-v1",
            operation.Trim().ToLowerInvariant(),
            Normalize(userId),
            signedAtUnixSeconds,
            nonce));

    public static bool Verify(
        string operation,
        string userId,
        TrackerRequestAuthentication? authentication,
        string signingPublicKey,
        TimeSpan? maximumAge = null)
    {
        // A missing proof, an empty signature, or a nonce that is blank or longer than 64
        // characters is rejected before any crypto work.
        if (authentication is null
            || string.IsNullOrWhiteSpace(authentication.Nonce)
            || authentication.Nonce.Length > 64
            || string.IsNullOrWhiteSpace(authentication.Signature))
        {
            return false;
        }
        // Math.Abs lets the timestamp be early or late. With the default of 120 seconds, a proof
        // signed 130 seconds ago fails.
        var age = maximumAge ?? TimeSpan.FromMinutes(2);
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                     - authentication.SignedAtUnixSeconds)
            > age.TotalSeconds)
        {
            return false;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key must be base64 SubjectPublicKeyInfo. Bad base64 or a bad key throws, and the
            // filter below turns that into false.
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(signingPublicKey),
                out _);
            // This VerifyData overload expects the signature in IEEE P1363 fixed-field form.
            return ecdsa.VerifyData(
                CreatePayload(operation, userId,
                    authentication.SignedAtUnixSeconds,
                    authentication.Nonce),
                Convert.FromBase64String(authentication.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (
            e is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    private static string Normalize(string userId)
    {
        var trimmed = userId.Trim();
        // Only the first nine characters count, so user ids that share those nine characters
        // produce the same payload.
        return trimmed.Length <= 9 ? trimmed : trimmed[..9];
    }
}

public sealed record PeerCandidateSet(
    string UserId,
    DateTimeOffset LastSeen,
    IReadOnlyList<PeerConnectionCandidate> Candidates,
    string Nickname = "",
    UserInfoWireProfile? Profile = null,
    char Status = 'A',
    PeerReachabilityHint Reachability = PeerReachabilityHint.Unknown,
    bool RelayAvailable = false);

public sealed record PeerRelayRequest(
    string UserId,
    string TargetUserId,
    string Password,
    TrackerRequestAuthentication? Authentication = null);
