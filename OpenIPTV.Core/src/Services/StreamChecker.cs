using System.Net.Sockets;
using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;

/// <summary>
/// Probes streams: HTTP(S) by a GET that reads the headers only; any other scheme (RTMP, RTSP, …)
/// by a TCP connect to its host and port, which shows reachability, not that the stream plays.
/// </summary>
public sealed class StreamChecker : IDisposable
{
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    public StreamChecker(bool verifyTls, TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler();
        if (!verifyTls) handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        // The per-probe timeout below is the one that counts.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _timeout = timeout;
    }

    /// <summary>Probes the stream; nothing is written to it.</summary>
    public async Task<(Availability Status, string Message)> ProbeAsync(StreamInfo s, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        try
        {
            if (!Uri.TryCreate(s.Url.Trim(), UriKind.Absolute, out var uri)) return (Availability.Inactive, "invalid URL");
            if (s.IsHttp)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                if (!string.IsNullOrEmpty(s.Referrer)) req.Headers.TryAddWithoutValidation("Referer", s.Referrer);
                if (!string.IsNullOrEmpty(s.UserAgent)) req.Headers.TryAddWithoutValidation("User-Agent", s.UserAgent);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                var status = $"HTTP {(int)resp.StatusCode}";
                return (resp.IsSuccessStatusCode ? Availability.Active : Availability.Inactive, status);
            }
            var port = uri.Port > 0 ? uri.Port : DefaultPort(uri.Scheme);
            if (port <= 0) return (Availability.Inactive, $"no port known for {uri.Scheme}");
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.Host, port, cts.Token);
            return (Availability.Active, $"{uri.Scheme.ToUpperInvariant()} port {port} reachable");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (Availability.Inactive, "timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A stream that cannot be probed at all (network error, malformed host, …) counts as
            // down; it must not end the other probes of the run.
            return (Availability.Inactive, "network error: " + (ex.InnerException ?? ex).Message);
        }
    }

    /// <summary>Writes a probe result onto the stream; the caller holds the catalog lock.</summary>
    public static void Apply(StreamInfo s, (Availability Status, string Message) result, DateTime now)
    {
        s.Status = result.Status;
        s.LastStatus = result.Message;
        s.LastChecked = now;
        s.FailCount = result.Status == Availability.Active ? 0 : s.FailCount + 1;
    }

    private static int DefaultPort(string scheme) => scheme.ToLowerInvariant() switch
    {
        "rtmp" or "rtmpe" => 1935,
        "rtmps" => 443,
        "rtsp" => 554,
        "mms" => 1755,
        _ => -1,
    };

    public void Dispose() => _http.Dispose();
}
