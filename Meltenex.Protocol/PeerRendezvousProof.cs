/*
 * Builds and checks ECDSA signatures over a rendezvous request. CreatePayload joins a version tag,
 * the trimmed and nine-character-truncated requester and target ids, the request id, the purpose
 * name, the token and the signing time into one UTF-8 string. The public Verify overloads take
 * those fields from a PeerPunchRequest or a PeerPunchInstruction, rebuild the payload and check
 * the signature with SHA-256 against a base64 SubjectPublicKeyInfo key. A signing time more than
 * 120 seconds from now, or a malformed key or signature, yields false instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltenex.Protocol;

/// <summary>
/// Canonical ECDSA proof for direct-peer rendezvous.
/// Fields are joined unescaped with U+007C.
/// </summary>
public static class PeerRendezvousProof
{
    /// <summary>
    /// Builds the canonical proof bytes.
    /// </summary>
    public static byte[] CreatePayload(
        string requesterUserId,
        string targetUserId,
        string requestId,
        PeerRendezvousPurpose purpose,
        string token,
        long signedAtUnixSeconds)
    {
        // Field order is part of the signed format, and only the two user ids are normalized, so
        // the request id and token must match byte for byte.
        string[] fields =
        [
            "Meltenex7-rendezvous-v1",
            Normalize(requesterUserId),
            Normalize(targetUserId),
            requestId,
            purpose.ToString(),
            token,
            signedAtUnixSeconds.ToString()
        ];

        return Encoding.UTF8.GetBytes(string.Join('|', fields));
    }

    public static bool Verify(
        PeerPunchRequest request,
        string signingPublicKey)
    {
        // The request's UserId fills the requester slot, so a request and an instruction carrying
        // the same values verify against the same payload.
        return Verify(
            request.UserId,
            request.TargetUserId,
            request.RequestId,
            request.Purpose,
            request.Token,
            request.SignedAtUnixSeconds,
            request.Signature,
            signingPublicKey);
    }

    public static bool Verify(
        PeerPunchInstruction instruction,
        string signingPublicKey)
    {
        return Verify(
            instruction.RequesterUserId,
            instruction.TargetUserId,
            instruction.RequestId,
            instruction.Purpose,
            instruction.Token,
            instruction.SignedAtUnixSeconds,
            instruction.Signature,
            signingPublicKey);
    }

    private static bool Verify(
        string requester,
        string target,
        string requestId,
        PeerRendezvousPurpose purpose,
        string token,
        long signedAt,
        string signature,
        string publicKey)
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The window is symmetric: with signedAt 1000, any now from 880 to 1120 passes, and
            // 1121 fails.
            if (Math.Abs(now - signedAt) > 120)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publicKey),
                out _);
            return ecdsa.VerifyData(
                CreatePayload(requester, target, requestId, purpose, token, signedAt),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException)
        {
            // A null key or signature makes FromBase64String throw ArgumentNullException, which is
            // an ArgumentException, so it ends here too.
            return false;
        }
    }

    private static string Normalize(string userId)
    {
        string trimmed = userId.Trim();
        // Ids that agree in their first nine characters after trimming give the same payload, so "
        // userabcde1" and "userabcde2 " both become "userabcde".
        return trimmed.Length < 9
            ? trimmed
            : trimmed[..9];
    }
}
