namespace ColdGet.Core;

/// <summary>Read-only view of one segment.</summary>
public readonly record struct SegmentView(long Start, long End, long Position, bool Active);

/// <summary>Immutable view of a download for drawing from another thread.</summary>
public sealed record DownloadSnapshot(
    DownloadStatus Status,
    long Downloaded,
    long TotalSize,
    double BytesPerSecond,
    int Connections,
    bool ResumeSupported,
    SegmentView[] Segments,
    DownloadErrorKind Error,
    int? ErrorStatusCode,
    string? ErrorDetail)
{
    /// <summary>Denominator for the progress bar; defaults to TotalSize.</summary>
    public long MapTotal { get; init; } = TotalSize;

    /// <summary>Completed fraction; -1 when unknown.</summary>
    public double Fraction { get; init; } = -1;

    /// <summary>True while TotalSize is an estimate.</summary>
    public bool SizeIsEstimate { get; init; }

    public DownloadKind Kind { get; init; }
    public bool Converting { get; init; }
}
