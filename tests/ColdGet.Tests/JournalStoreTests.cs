using System.Text.Json;
using ColdGet.Core;

namespace ColdGet.Tests;

public class JournalStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cg-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Save_LoadAll_Delete_RoundTrip()
    {
        var store = new JournalStore(_dir);
        var journal = new DownloadJournal
        {
            Url = "http://127.0.0.1/f.zip", FileName = "f.zip", Folder = "/tmp", TotalSize = 300,
            Status = DownloadStatus.Downloading, Kind = DownloadKind.Hls, Error = DownloadErrorKind.Timeout,
            Scan = ScanResult.Clean, PageHashes = ["sha256:ab", "md5:cd"], Sha256 = "ab",
            Segments = [new SegmentState { Start = 0, End = 149, Position = 20 }, new SegmentState { Start = 150, End = 299, Position = 150 }],
        };
        store.Save(journal);

        var loaded = Assert.Single(store.LoadAll());
        Assert.Equal(JsonSerializer.Serialize(journal, JournalJson.Default.DownloadJournal),
            JsonSerializer.Serialize(loaded, JournalJson.Default.DownloadJournal));
        store.Delete(journal.Id);
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void LoadAll_SkipsCorruptAndUrlLessJournals()
    {
        var store = new JournalStore(_dir);
        var good = new DownloadJournal { Url = "http://127.0.0.1/a" };
        store.Save(good);
        store.Save(new DownloadJournal { FileName = "no-url" });
        File.WriteAllText(Path.Combine(store.Folder, Guid.NewGuid().ToString("N") + ".json"), "{ not json");

        Assert.Equal(good.Id, Assert.Single(store.LoadAll()).Id);
    }
}
