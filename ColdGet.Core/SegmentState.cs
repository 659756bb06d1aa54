namespace ColdGet.Core;

/// <summary>Byte range of one segment and how far it has been written.</summary>
public sealed class SegmentState
{
    public long Start { get; set; }
    public long End { get; set; }
    /// <summary>
    /// Position runs from Start toward End; the remaining bytes of a segment are End minus
    /// Position.
    /// </summary>
    public long Position { get; set; }

    /// <summary>
    /// Needed by System.Text.Json when segments are read back from the journal.
    /// </summary>
    public SegmentState() { }
}
