using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.SignalR;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Listens on the site's status channel for as long as ct runs. Each pass waits on the channel
/// while the device stays linked; an unlinked device, a closed channel or an unreachable site
/// is tried again after a short pause.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public static class DeviceStatusWatcher
{
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Update requests go to requestUpdate. A revocation is recorded and handed to onRevoked once
    /// per installation.
    /// </summary>
    public static async Task WatchAsync(
        Uri address,
        Action<Guid> requestUpdate,
        Func<CancellationToken, Task> onRevoked,
        CancellationToken ct,
        GameRememberedDevice device,
        Action<Guid>? recordRevoked = null)
    {
        Guid? notified = null;
        try
        {
            while (true)
            {
                try
                {
                    if (await device.ObserveRevocationAsync(notified, requestUpdate, ct) is { } revoked)
                    {
                        notified = revoked;
                        recordRevoked?.Invoke(revoked);
                        await onRevoked(ct);
                    }
                }
                catch (Exception error) when (!ct.IsCancellationRequested && error is IOException
                    or HttpRequestException or HubException or WebSocketException or TimeoutException
                    or OperationCanceledException or InvalidOperationException)
                {
                }
                await Task.Delay(Retry, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
