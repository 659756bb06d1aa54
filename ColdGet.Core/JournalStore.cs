using System.Text.Json;
using System.Text.Json.Serialization;

namespace ColdGet.Core;

/// <summary>
/// One small JSON file per download under the data folder's downloads subfolder.
/// </summary>
public sealed class JournalStore
{
    internal static JsonSerializerOptions Json => JournalJson.Default.Options;

    public JournalStore(string dataFolder)
    {
        Folder = Path.Combine(dataFolder, "downloads");
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private string PathOf(Guid id) => Path.Combine(Folder, id.ToString("N") + ".json");

    public void Save(DownloadJournal journal)
        => SaveText(journal.Id, JsonSerializer.Serialize(journal, JournalJson.Default.DownloadJournal));

    internal void SaveText(Guid id, string json)
    {
        var path = PathOf(id);
        var tmp = path + ".tmp";
        // Writing to a temp file and then moving it over the target means a crash mid-write never
        // leaves a truncated journal under the .json name.
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete(Guid id)
    {
        // Any failure to delete is ignored.
        try { File.Delete(PathOf(id)); } catch { /* already gone */ }
    }

    public List<DownloadJournal> LoadAll()
    {
        var list = new List<DownloadJournal>();
        foreach (var f in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try
            {
                // A file that fails to read or parse is skipped, so one bad journal doesn't block
                // loading the rest.
                var j = JsonSerializer.Deserialize(File.ReadAllText(f), JournalJson.Default.DownloadJournal);
                // Journals with no Url are dropped.
                if (j is not null && !string.IsNullOrEmpty(j.Url))
                    list.Add(j);
            }
            catch { /* corrupt journal file — skip it */ }
        }
        return list;
    }
}

/// <summary>
/// The journal file form. Enums stay numbers, which is why their members must keep their order.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DownloadJournal))]
public partial class JournalJson : JsonSerializerContext { }
