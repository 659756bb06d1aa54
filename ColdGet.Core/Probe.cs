namespace ColdGet.Core;

/// <summary>
/// Size is -1 when unknown and 0 after a 416; StatusCode is null only when the address was rejected
/// before sending or the failure carried no status.
/// </summary>
public sealed record ProbeResult(bool Ok, string FinalUrl, string FileName, long Size, bool ResumeSupported,
    string? ContentType, DownloadErrorKind Error, int? StatusCode, string? ErrorDetail)
{
    /// <summary>
    /// A missing ContentType counts as not a web page.
    /// </summary>
    public bool IsWebPage => ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ?? false;
}

// Answers two questions about a link in one request: what kind of link is this, and what would it be
// named and how big is it. A one-byte ranged GET follows the same redirects a download would, without
// moving any bytes that matter.
public static class Probe
{
    public static Task<ProbeResult> RunAsync(HttpClient http, EngineOptions options,
        string url, string? referrer, string? cookie, CancellationToken ct) =>
        RunAsync(http, options, url, referrer, cookie, null, ct);

    public static async Task<ProbeResult> RunAsync(HttpClient http, EngineOptions options,
        string url, string? referrer, string? cookie, string? userAgent, CancellationToken ct)
    {
        // Only absolute http and https addresses are sent; anything else fails without touching
        // the network.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return new ProbeResult(false, url, "", -1, false, null, DownloadErrorKind.HttpError, null, "Not a web address");

        // A throwaway journal so the probe builds its request through the same path, with the same
        // headers, as a real download.
        var journal = new DownloadJournal { Url = url, Referrer = referrer, Cookie = cookie, UserAgent = userAgent };
        try
        {
            // A 206 (or a 416) proves the server honoured the Range header; a plain 200 takes its
            // size from ContentLength.
            using var req = Http.BuildRequest(journal, options, 0, 0);
            using var resp = await Http.SendAsync(http, req, options.HeadersTimeout, ct).ConfigureAwait(false);
            // After redirects the request message holds the address actually answered; the
            // original is the fallback.
            var final = resp.RequestMessage?.RequestUri ?? uri;

            // 416: the server refused the range; the link is reported as reachable with no known size.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                return new ProbeResult(true, final.ToString(),
                    FileNames.FromResponse(final, resp.Content.Headers), 0, false,
                    resp.Content.Headers.ContentType?.MediaType, DownloadErrorKind.None, 416, null);
            if (!resp.IsSuccessStatusCode)
            {
                // The shared status map decides, so the probe and a download agree on the same status.
                var error = DownloadException.FromStatus(resp.StatusCode);
                return new ProbeResult(false, final.ToString(), "", -1, false, null, error.Kind, (int)resp.StatusCode, error.Message);
            }

            var resume = false;
            long size = -1;
            if (resp.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                // The whole-file length lives in Content-Range ("bytes 0-0/1234567") on a 206, not in
                // ContentLength, and resuming is only trusted when that header is present.
                var cr = resp.Content.Headers.ContentRange;
                if (cr is not null) { resume = true; size = cr.Length ?? -1; }
                else size = resp.Content.Headers.ContentLength ?? -1;
            }
            else size = resp.Content.Headers.ContentLength ?? -1;

            var name = FileNames.FromResponse(final, resp.Content.Headers);
            return new ProbeResult(true, final.ToString(), name, size, resume,
                resp.Content.Headers.ContentType?.MediaType, DownloadErrorKind.None, (int)resp.StatusCode, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            var de = Http.Classify(ex);
            // Failures report the address as given, since no final address was learned.
            return new ProbeResult(false, url, "", -1, false, null, de.Kind, de.StatusCode, de.Message);
        }
    }
}
