using System.Net.Http.Headers;

namespace ColdGet.Core;

/// <summary>
/// The one request path shared by downloads and the probe, so both send the same headers and
/// agree on what a failure means.
/// </summary>
public static class Http
{
    /// <summary>A GET of the journal's address for the inclusive byte range from..to.</summary>
    public static HttpRequestMessage BuildRequest(DownloadJournal journal, EngineOptions options, long from, long to)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, journal.Url);
        req.Headers.Range = new RangeHeaderValue(from, to);
        // Added without validation: the values come from the browser as it sent them.
        if (!string.IsNullOrEmpty(journal.Referrer)) req.Headers.TryAddWithoutValidation("Referer", journal.Referrer);
        if (!string.IsNullOrEmpty(journal.Cookie)) req.Headers.TryAddWithoutValidation("Cookie", journal.Cookie);
        if (!string.IsNullOrEmpty(journal.UserAgent)) req.Headers.TryAddWithoutValidation("User-Agent", journal.UserAgent);
        return req;
    }

    /// <summary>
    /// Returns once the response headers are in, leaving the body unread. Headers that miss
    /// <paramref name="headersTimeout"/> throw <see cref="TimeoutException"/>; the caller's own
    /// cancellation still surfaces as <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request,
        TimeSpan headersTimeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(headersTimeout);
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"No response headers within {headersTimeout.TotalSeconds:0.#} s", ex);
        }
    }

    /// <summary>Turns any failure of a request into a download error.</summary>
    public static DownloadException Classify(Exception ex) => ex switch
    {
        DownloadException de => de,
        // HttpClient's own Timeout surfaces as a cancellation, so it counts as a timeout too.
        TimeoutException or OperationCanceledException => new DownloadException(DownloadErrorKind.Timeout, ex.Message, null, ex),
        HttpRequestException { StatusCode: { } code } => DownloadException.FromStatus(code),
        _ => new DownloadException(DownloadErrorKind.Network, ex.Message, null, ex),
    };
}
