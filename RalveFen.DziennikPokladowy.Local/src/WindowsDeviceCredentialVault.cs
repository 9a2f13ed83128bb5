using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

// dpapi binds the local protection to the interactive windows account; tokens never reach the filesystem in clear text.
[SupportedOSPlatform("windows")]
internal sealed class WindowsDeviceCredentialVault(string directory) : IDeviceCredentialVault
{
    /// <summary>
    /// 16384 bytes bounds both the stored file and any DPAPI output.
    /// </summary>
    private const int MaximumBlob = 16 * 1024;
    private const int CryptProtectUiForbidden = 1;
    [DllImport("crypt32.dll")] private static extern bool CryptProtectData(ref Blob input,
        nint description, ref Blob entropy, nint reserved, nint prompt, int flags,
        out Blob output);
    [DllImport("crypt32.dll")] private static extern bool CryptUnprotectData(ref Blob input,
        nint description, ref Blob entropy, nint reserved, nint prompt, int flags,
        out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

    // let dpapi return only a value protected for this windows account and machine.
    private string Slot(byte[] entropy) => Path.Combine(
        WindowsRecorderFiles.PrivateDirectory(directory).FullName,
        Convert.ToHexString(entropy) + ".dpapi");

    // this slot stores access-token authority and never reaches diagnostics, logs, or ipc.
    public async Task<GameStoredLink?> ReadAsync(string origin, CancellationToken ct)
    {
        // SHA-256 gives 32 bytes, so each origin gets its own 64-hex-character slot name, and the
        // same bytes act as DPAPI entropy, so one origin's slot cannot be decrypted under another.
        var entropy = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
        var file = Slot(entropy);
        WindowsRecorderFiles.RejectReparsePoints(file);
        // a genuinely missing protected slot is the normal signed-out or cleared state.
        if (!File.Exists(file)) return null;
        byte[] stored;
        using var input = RecorderFiles.OpenPrivate(file,
            FileMode.Open, FileAccess.Read, FileShare.Read);
        // an empty or oversized file is rejected before any buffer is allocated.
        if (input.Length <= 0 || input.Length > MaximumBlob)
            throw new CryptographicException();
        stored = new byte[input.Length];
        await input.ReadExactlyAsync(stored, ct);

        // a DPAPI refusal, such as a different account or entropy, surfaces as
        // GameCredentialStoreUnavailableException.
        var plain = Transform(stored, entropy, encrypt: false);
        try
        {
            return JsonSerializer.Deserialize<GameStoredLink>(
                plain, JsonSerializerOptions.Web);
        }
        finally
        {
            // plaintext JSON is cleared whether or not deserialization succeeds.
            RecorderSecrets.Clear(plain);
        }
    }

    // publish the encrypted claim only after the ciphertext is fully written and flushed.
    public async Task SaveAsync(string origin, GameStoredLink link, CancellationToken ct)
    {
        var entropy = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
        var target = Slot(entropy);
        var stage = target + ".stage";
        var plain = JsonSerializer.SerializeToUtf8Bytes(link, JsonSerializerOptions.Web);
        try
        {
            byte[] stored = Transform(plain, entropy, encrypt: true);
            WindowsRecorderFiles.RejectReparsePoints(stage);
            // remove a crash leftover first; the final move below is the commit point.
            if (File.Exists(stage)) File.Delete(stage);
            try
            {
                using (var output = RecorderFiles.OpenPrivate(stage,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await output.WriteAsync(stored, ct);
                    output.Flush(true);
                }
                WindowsRecorderFiles.RejectReparsePoints(target);
                File.Move(stage, target, true);
            }
            finally
            {
                // after a successful move the stage name is gone; this only removes a partial
                // write.
                if (File.Exists(stage)) File.Delete(stage);
            }
        }
        finally
        {
            // the serialized link is zeroed even when encryption or the write fails.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    // clearing is local to this device and leaves no token material in the log file.
    public Task<bool> ClearAsync(string origin, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var entropy = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
        var file = Slot(entropy);
        WindowsRecorderFiles.RejectReparsePoints(file);
        var existed = File.Exists(file);
        // deleting a missing file does not throw, so clearing an absent slot just returns false.
        File.Delete(file);
        // an interrupted stage file is removed as well.
        File.Delete(file + ".stage");
        return Task.FromResult(existed);
    }

    // declare the entropy as an input buffer so implementations cannot write through its pointer.
    private static byte[] Transform(byte[] input, byte[] entropy, bool encrypt)
    {
        // both buffers stay pinned so their addresses remain valid during the native call.
        var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        try
        {
            var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            try
            {
                Blob inputBlob = new()
                {
                    Size = input.Length,
                    Bytes = inputHandle.AddrOfPinnedObject()
                };
                Blob entropyBlob = new()
                {
                    Size = entropy.Length,
                    Bytes = entropyHandle.AddrOfPinnedObject()
                };
                var ok = encrypt
                    ? CryptProtectData(ref inputBlob, 0, ref entropyBlob, 0, 0,
                        CryptProtectUiForbidden, out var output)
                    : CryptUnprotectData(ref inputBlob, 0, ref entropyBlob, 0, 0,
                        CryptProtectUiForbidden, out output);
                if (!ok) throw new GameCredentialStoreUnavailableException();
                try
                {
                    // output is bounded in both directions, so an oversized result never gets a
                    // managed copy.
                    if (output.Size is <= 0 or > MaximumBlob)
                        throw new GameCredentialStoreUnavailableException();
                    var result = new byte[output.Size];
                    Marshal.Copy(output.Bytes, result, 0, result.Length);
                    return result;
                }
                finally
                {
                    // clear sensitive native token bytes before returning their owning allocation.
                    if (!encrypt)
                        for (var byteIndex = 0; byteIndex < output.Size; byteIndex++)
                            Marshal.WriteByte(output.Bytes, byteIndex, 0);
                    // DPAPI allocates the output buffer, and it is released only after it has been
                    // copied and, when decrypting, zeroed.
                    LocalFree(output.Bytes);
                }
            }
            finally
            {
                entropyHandle.Free();
            }
        }
        finally
        {
            inputHandle.Free();
        }
    }
    // layout matches DATA_BLOB, whose two fields are a byte count and its pointer.
    // CryptProtectUiForbidden prevents DPAPI from attempting any user prompt from this hidden process.
    [StructLayout(LayoutKind.Sequential)] private struct Blob
    {
        /// <summary>
        /// field order must stay count then pointer to match DATA_BLOB.
        /// </summary>
        internal int Size;
        internal nint Bytes;
    }
}
