using System.Net;

namespace ColdGet.Core;

/// <summary>
/// A download failure carrying enough structure for the UI to show something specific instead of a raw
/// exception, and enough for a caller to decide whether retrying is sane.
/// Network drops and server hiccups are <see cref="IsTransient"/> (worth another attempt); a 404 is not.
/// </summary>
public class DownloadException : Exception
{
    public DownloadException(DownloadErrorKind kind, string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Decides IsTransient: only Network, Timeout and ServerError are retryable.
    /// </summary>
    public DownloadErrorKind Kind { get; }

    /// <summary>The HTTP status when the failure came from the server, otherwise null.</summary>
    public int? StatusCode { get; }

    /// <summary>True when automatically retrying has a realistic chance of succeeding.</summary>
    public bool IsTransient => Kind is DownloadErrorKind.Network or DownloadErrorKind.Timeout
                                       or DownloadErrorKind.ServerError;

    /// <summary>Maps an unsuccessful HTTP status onto a download error.</summary>
    public static DownloadException FromStatus(HttpStatusCode code)
    {
        // 408 and 429 count as ServerError so IsTransient reports them as retryable; any other
        // status below 500 that is not matched falls to HttpError, which is not transient.
        var kind = (int)code switch
        {
            404 or 410          => DownloadErrorKind.NotFound,
            401 or 403          => DownloadErrorKind.AccessDenied,
            408 or 429          => DownloadErrorKind.ServerError,
            >= 500              => DownloadErrorKind.ServerError,
            _                   => DownloadErrorKind.HttpError,
        };
        // The message shows both the number and the enum name, e.g. 404 gives "Server answered 404
        // NotFound"; a code with no named member prints the number twice.
        return new DownloadException(kind, $"Server answered {(int)code} {code}", (int)code);
    }
}
