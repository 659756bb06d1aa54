using System.Net.Http.Headers;

namespace ColdGet.Core;

/// <summary>Picks the name a download is saved under.</summary>
public static class FileNames
{
    /// <summary>Used when neither the headers nor the address give a usable name.</summary>
    private const string Fallback = "download";

    /// <summary>
    /// The Content-Disposition name (filename* before filename), else the last segment of the
    /// final address, unescaped. Only the last path part is kept, since the name is combined with
    /// the download folder.
    /// </summary>
    public static string FromResponse(Uri finalUri, HttpContentHeaders headers)
    {
        var cd = headers.ContentDisposition;
        // FileName keeps the quotes of a quoted value; FileNameStar is already decoded.
        var name = cd?.FileNameStar ?? cd?.FileName?.Trim('"');
        if (string.IsNullOrWhiteSpace(name))
            name = Uri.UnescapeDataString(finalUri.AbsolutePath);
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..].Trim();
        return name is "" or "." or ".." ? Fallback : name;
    }
}
