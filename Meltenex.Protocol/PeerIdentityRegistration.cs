/*
 * Record grouping a user id, password, signing and key-agreement public keys, and a proof string.
 */
namespace Meltenex.Protocol;

public sealed record PeerIdentityRegistration(
    string UserId,
    string Password,
    string SigningPublicKey,
    string KeyAgreementPublicKey,
    string Proof);
