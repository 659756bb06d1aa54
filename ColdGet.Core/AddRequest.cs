namespace ColdGet.Core;

/// <summary>Values an add dialog (manual or captured) produces for insertion.</summary>
public sealed class AddRequest
{
    /// <summary>
    /// Required because the download cannot exist without a source; all other values may be left
    /// unset.
    /// </summary>
    public required string Url { get; init; }

    /// <summary>Target directory.</summary>
    public string? Folder { get; init; }

    /// <summary>File name; null when none was supplied.</summary>
    public string? FileName { get; init; }

    public string? Referrer { get; init; }
    public string? Cookie { get; init; }
    public string? UserAgent { get; init; }

    /// <summary>Connection cap for the download.</summary>
    public int MaxConnections { get; init; }

    /// <summary>Speed cap in KB/s.</summary>
    public int SpeedLimitKBps { get; init; }

    /// <summary>Kind of download.</summary>
    public DownloadKind Kind { get; init; }

    /// <summary>Page the file was saved from.</summary>
    public string? PageUrl { get; init; }

    /// <summary>Hashes the resolving page declared for its selected file.</summary>
    public IReadOnlyList<string>? PageHashes { get; init; }

    /// <summary>Audio companion of a video-only adaptive item.</summary>
    public string? AudioUrl { get; init; }
}
