// Stand-in for the ColdGet app, which is not in this repository. It holds the instance mutex the
// bridge probes, serves the pipe with Core's IpcServer, probes the link of a download and writes
// its journal. It writes nothing to stdout: a started app inherits the bridge's, the browser's
// channel.
using ColdGet.Core;

namespace ColdGet.Stub;

public static class Program
{
    public static async Task Main()
    {
        using var instance = new Mutex(true, @"Local\ColdGet.Instance." + Environment.UserName.Replace('\\', '_'));
        using var http = new HttpClient();
        var options = new EngineOptions();
        var store = new JournalStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ColdGet"));
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3);

        async Task<IpcReply> Handle(IpcRequest req)
        {
            if (req.Type == "ping") return new IpcReply { Ok = true, Version = version };
            if (string.IsNullOrEmpty(req.Url)) return new IpcReply { Ok = true, Accepted = false };
            var probe = await Probe.RunAsync(http, options, req.Url, req.Referrer, req.Cookie, req.UserAgent,
                CancellationToken.None).ConfigureAwait(false);
            if (!probe.Ok) return new IpcReply { Ok = true, Accepted = false, Reason = probe.ErrorDetail };
            store.Save(new DownloadJournal
            {
                Url = probe.FinalUrl, FileName = probe.FileName, Folder = downloads, TotalSize = probe.Size,
                ResumeSupported = probe.ResumeSupported, ContentType = probe.ContentType,
                Referrer = req.Referrer, Cookie = req.Cookie, UserAgent = req.UserAgent,
                PageUrl = req.PageUrl, PageHashes = req.Hashes?.ToList(),
            });
            return new IpcReply { Ok = true, Accepted = true, Detail = probe.FileName };
        }

        using var server = new IpcServer(Handle);
        server.Start();
        // Runs until it is ended; --tray is taken and ignored.
        await Task.Delay(Timeout.Infinite).ConfigureAwait(false);
    }
}
