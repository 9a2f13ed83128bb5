using System.Security.Cryptography;

namespace RalveFen.DziennikPokladowy.Local;

internal static class RecorderSecrets
{
    /// <summary>
    /// Overwrites a buffer that held a secret, in a way the compiler cannot drop as a dead store.
    /// </summary>
    internal static void Clear(byte[] secret) => CryptographicOperations.ZeroMemory(secret);
}
