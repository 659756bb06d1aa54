namespace ColdGet.Core;

/// <summary>Settings the transfer engine reads for each request.</summary>
public sealed class EngineOptions
{
    /// <summary>
    /// How long a request may wait for the response headers; the body may take longer, since only
    /// a server that never starts answering is given up on.
    /// </summary>
    public TimeSpan HeadersTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
