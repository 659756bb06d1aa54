using System.Text.Json.Serialization;

namespace ColdGet.Core;

public sealed class IpcRequest
{
    public string Id { get; set; } = "";

    public string Type { get; set; } = "";

    public string? Url { get; set; }

    public string? Referrer { get; set; }

    public string? Cookie { get; set; }

    public string? UserAgent { get; set; }

    public string? FileName { get; set; }

    /// <summary>
    /// -1 means the size is unknown.
    /// </summary>
    public long FileSize { get; set; } = -1;

    public string? Mime { get; set; }

    public string? Kind { get; set; }

    public string? PageUrl { get; set; }

    public string? PageTitle { get; set; }

    public string[]? Hashes { get; set; }

    public IpcLink[]? Links { get; set; }

    /// <summary>
    /// Copied as received; nothing in this code reads it.
    /// </summary>
    public bool Auto { get; set; }

    public bool Freed { get; set; }

    public string? Source { get; set; }
}

public sealed class IpcLink
{
    public string Url { get; set; } = "";

    public string? Text { get; set; }

    public string? Cookie { get; set; }
}

public sealed class IpcReply
{
    public string? Id { get; set; }

    public bool Ok { get; set; }

    public bool Accepted { get; set; }

    public string? Reason { get; set; }

    public string? Version { get; set; }

    public string? Detail { get; set; }

    /// <summary>
    /// Null leaves the capture setting unstated, distinct from false.
    /// </summary>
    public bool? Capture { get; set; }
}

// The one rule for whether a helper message may start the app: a ping never does, a captured
// download only when launching for downloads is allowed, everything else does.
public static class IpcRules
{
    /// <summary>
    /// The name of the setting that controls launching for captured downloads.
    /// </summary>
    public const string LaunchValue = "LaunchForDownloads";

    public static bool MayStartApp(IpcRequest r, bool launchForDownloadsAllowed)
    {
        // Type and Source match exactly and case-sensitively, so an unknown or miscased type falls
        // to the last arm and starts the app.
        return r.Type switch
        {
            "ping" => false,                                    // status check: nobody is waiting on the screen
            "download" when r.Source == "capture" => launchForDownloadsAllowed,  // only when the setting allows it
            _ => true,
        };
    }
}

/// <summary>
/// The wire form of both messages: camelCase names, and nulls left out so an unset value stays
/// unstated.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(IpcRequest))]
[JsonSerializable(typeof(IpcReply))]
public partial class IpcJson : JsonSerializerContext { }
