namespace ColdGet.Core;

/// <summary>The server answered a range request without honoring the range.</summary>
public sealed class RangeNotHonoredException : Exception
{
    /// <summary>
    /// Signals that a ranged fetch cannot go on from its offset, since the server sent data outside
    /// the requested range.
    /// </summary>
    public RangeNotHonoredException() : base("Server ignored the byte range") { }
}
