/*
 * Defines the signed reply to a rendezvous request, the records used to poll for and deliver it,
 * and the proof that signs and checks that reply. The payload follows the request proof's pattern
 * but uses its own version tag. It holds the responder and requester ids, normalized the same way,
 * followed by the request id, the outcome name and the signing time. Password, Authentication and
 * CreatedAt never enter the signed bytes. Verification rejects signing times more than 120 seconds
 * from the current UTC time and returns false for unreadable keys or signatures.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltenex.Protocol;

public sealed record PeerRendezvousResponse(
    string ResponderUserId,
    string RequesterUserId,
    string RequestId,
    string Password,
    PeerRendezvousOutcome Outcome,
    long SignedAtUnixSeconds,
    string Signature);

public sealed record PeerRendezvousResponsePoll(
    string UserId,
    string Password,
    TrackerRequestAuthentication? Authentication = null);

/// <summary>
/// Carries no requester id, so verifying it needs the requester to be supplied separately.
/// </summary>
public sealed record PeerRendezvousResult(
    string ResponderUserId,
    string RequestId,
    PeerRendezvousOutcome Outcome,
    DateTimeOffset CreatedAt,
    long SignedAtUnixSeconds,
    string Signature);

public static class PeerRendezvousResponseProof
{
    public static byte[] CreatePayload(
        string responder,
        string requester,
        string requestId,
        PeerRendezvousOutcome outcome,
        long signedAt)
    {
        string[] fields =
        [
            "Meltenex7-rendezvous-response-v1",
            Normalize(responder),
            Normalize(requester),
            requestId,
            outcome.ToString(),
            signedAt.ToString()
        ];

        // The version tag differs from the request proof's at its first distinct character, so
        // these bytes never equal a request payload, and a request signature cannot verify as a
        // response.
        return Encoding.UTF8.GetBytes(string.Join('|', fields));
    }

    public static bool Verify(
        PeerRendezvousResponse response,
        string publicKey)
    {
        return Verify(
            response.ResponderUserId,
            response.RequesterUserId,
            response.RequestId,
            response.Outcome,
            response.SignedAtUnixSeconds,
            response.Signature,
            publicKey);
    }

    public static bool Verify(
        PeerRendezvousResult result,
        string requesterUserId,
        string publicKey)
    {
        // If the caller passes a requester id other than the one that was signed, comparing only
        // the normalized form, the check fails.
        return Verify(
            result.ResponderUserId,
            requesterUserId,
            result.RequestId,
            result.Outcome,
            result.SignedAtUnixSeconds,
            result.Signature,
            publicKey);
    }

    private static bool Verify(
        string responder,
        string requester,
        string requestId,
        PeerRendezvousOutcome outcome,
        long signedAt,
        string signature,
        string publicKey)
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With signedAt 1000, any now from 880 to 1120 is accepted.
            if (Math.Abs(now - signedAt) > 120)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(
                CreatePayload(responder, requester, requestId, outcome, signedAt),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException)
        {
            // A null key or signature raises ArgumentNullException, a subclass of
            // ArgumentException, so it also returns false here.
            return false;
        }
    }

    private static string Normalize(string userId)
    {
        string trimmed = userId.Trim();
        // Example: "  responder1 " is trimmed to "responder1" and then cut to "responder".
        return trimmed.Length < 9
            ? trimmed
            : trimmed[..9];
    }
}
