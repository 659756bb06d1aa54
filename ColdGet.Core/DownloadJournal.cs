namespace ColdGet.Core;

/// <summary>
/// On-disk state of one download, sufficient to reconstruct the entry after
/// a crash or restart.
/// </summary>
public sealed class DownloadJournal
{
    /// <summary>
    /// Identity is fixed at construction; a deserialized journal overwrites this freshly generated
    /// value with the stored one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Folder { get; set; } = "";

    public DownloadKind Kind { get; set; }

    /// <summary>Page the request came from.</summary>
    public string? PageUrl { get; set; }

    /// <summary>Hashes the resolving page declared for the file.</summary>
    public List<string>? PageHashes { get; set; }

    /// <summary>Audio companion of a video-only adaptive item.</summary>
    public string? AudioUrl { get; set; }

    public string? Referrer { get; set; }

    /// <summary>Browser Cookie header for links that require the browser
    /// session.</summary>
    public string? Cookie { get; set; }

    public string? UserAgent { get; set; }

    /// <summary>
    /// -1 marks an unknown size, so callers must test for a negative value before computing a
    /// fraction.
    /// </summary>
    public long TotalSize { get; set; } = -1;

    /// <summary>True while TotalSize is an estimate.</summary>
    public bool SizeIsEstimate { get; set; }

    /// <summary>HLS playlist details.</summary>
    public int HlsSegmentCount { get; set; }
    public int HlsVideoCount { get; set; }
    public bool HlsFmp4 { get; set; }
    public bool ResumeSupported { get; set; }

    /// <summary>Validator captured from the first response; see
    /// <see cref="FileChangedException"/>.</summary>
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public string? ContentType { get; set; }

    /// <summary>Connection cap for this download.</summary>
    public int MaxConnections { get; set; }
    public int SpeedLimitKBps { get; set; }

    /// <summary>
    /// Each segment tracks its own write position, so a resume restarts every range where it
    /// stopped rather than from zero.
    /// </summary>
    public List<SegmentState> Segments { get; set; } = new();

    /// <summary>
    /// A new journal starts paused, so loading one never begins a transfer by itself.
    /// </summary>
    public DownloadStatus Status { get; set; } = DownloadStatus.Paused;

    /// <summary>Bytes downloaded so far.</summary>
    public long Downloaded { get; set; }

    public DownloadErrorKind Error { get; set; }
    public int? ErrorStatusCode { get; set; }
    public string? ErrorDetail { get; set; }

    /// <summary>Position in the queue.</summary>
    public long QueueOrder { get; set; }

    /// <summary>Time the download was added, in UTC.</summary>
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Completion timestamp, in UTC.</summary>
    public DateTime? CompletedUtc { get; set; }

    public string? Sha256 { get; set; }
    public bool HashVerified { get; set; }
    public ScanResult Scan { get; set; }
    public ExtractResult Extract { get; set; }
    public string? ExtractedTo { get; set; }

    /// <summary>
    /// Partial data lives beside the final file under a suffixed name and becomes FinalPath only
    /// after completion.
    /// </summary>
    public string PartPath => Path.Combine(Folder, FileName + ".cgpart");
    /// <summary>
    /// Per-range pieces are kept in a sibling directory named after the file.
    /// </summary>
    public string PartsDir => Path.Combine(Folder, FileName + ".cgparts");
    public string FinalPath => Path.Combine(Folder, FileName);

    /// <summary>
    /// A public parameterless constructor lets System.Text.Json rebuild the journal from disk.
    /// </summary>
    public DownloadJournal() { }
}
