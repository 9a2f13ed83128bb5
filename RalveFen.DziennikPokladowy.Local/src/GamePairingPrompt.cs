/*
 * Immutable value pairing a verification code with the moment it expires.
 */
namespace RalveFen.DziennikPokladowy.Local;

public sealed record GamePairingPrompt(string VerificationCode, DateTimeOffset ExpiresAt);
