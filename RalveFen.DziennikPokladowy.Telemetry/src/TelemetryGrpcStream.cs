/*
 * Runs a gRPC server-streaming call over HTTP/2 to a local telemetry service and exposes the
 * response body as an async sequence of TelemetryFrame values. Each frame is a 5-byte prefix
 * (compression flag, big-endian length) then the message, decoded by TelemetryWire.Read, with both
 * buffers reused across frames.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
namespace RalveFen.DziennikPokladowy.Telemetry;
internal static class TelemetryGrpcStream
{
    private static readonly Uri Address = new("http://127.0.0.1:2942/sc.game.telemetry.v1.GameTelemetryService/TelemetryStream");
    internal const string Endpoint = "127.0.0.1:2942", ReadMethod = "sc.game.telemetry.v1.GameTelemetryService/TelemetryStream";
    internal const int MaximumMessageBytes = 65536;
    /// <summary>
    /// The infinite timeout lets the long-lived stream end only through the token, and
    /// MaxResponseHeadersLength counts kilobytes.
    /// </summary>
    internal static HttpClient CreateClient() => new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(2), MaxResponseHeadersLength = 16 }) { Timeout = Timeout.InfiniteTimeSpan };
    internal static async IAsyncEnumerable<TelemetryFrame> ReadAsync(HttpClient client, [EnumeratorCancellation] CancellationToken ct)
    {
        // Five zero bytes form one uncompressed frame of length zero, so this sends an empty
        // request message; the exact version policy forbids falling back to HTTP/1.1.
        using var request = new HttpRequestMessage(HttpMethod.Post, Address){Version=HttpVersion.Version20,VersionPolicy=HttpVersionPolicy.RequestVersionExact,Content=new ByteArrayContent(new byte[5])};
        request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/grpc");
        request.Headers.TE.Add(new TransferCodingWithQualityHeaderValue("trailers"));
        // ResponseHeadersRead returns before the body ends, so frames can be read as they arrive.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
        if(response.StatusCode!=HttpStatusCode.OK||response.Content.Headers.ContentType?.MediaType is not ("application/grpc" or "application/grpc+proto"))throw new InvalidDataException("Nieprawidłowa odpowiedź strumienia telemetrii.");
        await using var stream=await response.Content.ReadAsStreamAsync(ct);
        var header=new byte[5];
        var message=new byte[MaximumMessageBytes];
        while(true)
        {
            var first=await stream.ReadAsync(header.AsMemory(0,1),ct);
            // A read count of zero means the body ended. Otherwise the flag must be 0
            // (uncompressed), and a length such as 70000 exceeds 65536 and throws.
            if(first!=0){await stream.ReadExactlyAsync(header.AsMemory(1),ct);var length=BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));if(header[0]!=0||length>MaximumMessageBytes)throw new InvalidDataException("Nieobsługiwane kodowanie lub rozmiar ramki telemetrii.");await stream.ReadExactlyAsync(message.AsMemory(0,(int)length),ct);yield return TelemetryWire.Read(message.AsSpan(0,(int)length));continue;}
            // Trailers exist only once the body is fully read, and headers are also checked for a
            // trailers-only reply; success needs exactly one value "0".
            if((response.TrailingHeaders.TryGetValues("grpc-status",out var status)||response.Headers.TryGetValues("grpc-status",out status))&&status.SequenceEqual(new[]{"0"}))yield break;
            throw new InvalidDataException("Strumień telemetrii nie zwrócił potwierdzenia zakończenia.");
        }
    }
}
