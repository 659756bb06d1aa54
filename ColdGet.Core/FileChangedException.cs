namespace ColdGet.Core;

/// <summary>Validators on a response did not match the values captured from
/// the first one.</summary>
public sealed class FileChangedException : Exception
{
    /// <summary>
    /// Carries only a message, so a caller handles a changed file by type, not by any captured
    /// validator.
    /// </summary>
    public FileChangedException(string message) : base(message) { }
}
