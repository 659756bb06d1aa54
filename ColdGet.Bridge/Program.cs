/*
 * Relays length-prefixed JSON requests from standard input to a running ColdGet instance through
 * Ipc, and writes each reply back to standard output until input ends. For each request,
 * HandleAsync first checks for a live instance, using the pipe variable or the per-user mutex, and
 * tries IPC. If that fails, an environment or registry setting decides whether the app may be
 * started. A ping never starts it; other requests must pass IpcRules.MayStartApp. FindApp then
 * locates the executable, starts it with --tray, and retries the request for up to 15 seconds.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ColdGet.Core;
using Microsoft.Win32;

namespace ColdGet.Bridge;

/// <summary>
/// Native messaging host (Chrome/Edge).
///  - Chrome launches: chrome-extension://… coldget-bridge.exe
///  - We must relay to a running app, or when allowed start ColdGet.exe and retry IPC.
/// </summary>
public static class Program
{
    /// <summary>
    /// Passing -1 to AllowSetForegroundWindow lets any process, including the app about to be
    /// started, take the foreground.
    /// </summary>
    private const int ASFW_ANY = -1;
    /// <summary>
    /// Caps outgoing reply bodies only; incoming messages may be up to 64 times this size (64 MiB).
    /// </summary>
    private const int MaxMessage = 1024 * 1024; // 1 MiB

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>Main process-boundary: args → ColdGet.Bridge (async).</summary>
    public static async Task<int> Main(string[] args)
    {
        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();
        for (; ; )
        {
            var json = await ReadMessageAsync(stdin).ConfigureAwait(false);
            // A null result covers both end of input and a rejected length prefix, so either one
            // ends the host with exit code 0.
            if (json is null) return 0;
            string? id = null;
            IpcReply reply;
            try
            {
                // A JsonException becomes bad-request; any other failure, including one from
                // HandleAsync, is reported with its message.
                var req = JsonSerializer.Deserialize(json, IpcJson.Default.IpcRequest);
                id = req?.Id;
                reply = req is null ? new IpcReply { Ok = false, Reason = "bad-request" } : await HandleAsync(req).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                reply = new IpcReply { Ok = false, Reason = "bad-request" };
            }
            catch (Exception ex)
            {
                reply = new IpcReply { Ok = false, Reason = "error: " + ex.Message };
            }
            // An id already set on the reply is kept; otherwise the request's id is copied, and it
            // stays null if deserialization threw.
            reply.Id ??= id;
            await WriteMessageAsync(stdout, JsonSerializer.Serialize(reply, IpcJson.Default.IpcReply)).ConfigureAwait(false);
        }
    }

    private static async Task<IpcReply> HandleAsync(IpcRequest req)
    {
        // Download and play get 40 seconds for a reply; every other type gets 5.
        var replyTimeout = req.Type is "download" or "play"
            ? TimeSpan.FromSeconds(40)
            : TimeSpan.FromSeconds(5); // queue-write is immediate; status/ping immediate

        // Let the app take the foreground when it comes up
        if (req.Type is not "ping") AllowSetForegroundWindow(ASFW_ANY);

        // IPC is skipped when no instance is detected, so a missing listener costs no wait; a null
        // result means no reply was obtained.
        var live = AppMayBeRunning()
            ? await Ipc.SendAsync(req, TimeSpan.FromMilliseconds(600), replyTimeout).ConfigureAwait(false)
            : null;
        if (live is not null) return live;

        // Not running — callback verify (status) and idle pages must not start ColdGet.
        var launchAllowed = LaunchForDownloadsAllowed();

        // A ping reports Ok even when the app is not running; "not-running" versus "closed" tells
        // the caller whether a launch would be allowed.
        if (req.Type is "ping")
            return new IpcReply
            {
                Ok = true,
                Reason = launchAllowed ? "not-running" : "closed",
                Version = typeof(Program).Assembly.GetName().Version?.ToString(3)
            };

        if (!IpcRules.MayStartApp(req, launchAllowed))
            return new IpcReply { Ok = true, Accepted = false, Reason = "not-running" };

        // Setting COLDGET_NO_LAUNCH to 1 blocks the start even after the rules allowed it, and the
        // reply reports failure.
        if (Environment.GetEnvironmentVariable("COLDGET_NO_LAUNCH") == "1")
            return new IpcReply { Ok = false, Reason = "not-running" };

        var app = FindApp();
        if (app is null) return new IpcReply { Ok = false, Reason = "not-installed" };

        try
        {
            Process.Start(new ProcessStartInfo(app, "--tray") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            return new IpcReply { Ok = false, Reason = $"start-failed: {ex.Message}" };
        }

        // Wait for the listener to come up.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Each retry allows 700 ms to connect and then waits 300 ms, so the 15-second window gives
        // roughly fifteen attempts when every send times out.
        while (DateTime.UtcNow < deadline)
        {
            var retried = await Ipc.SendAsync(req, TimeSpan.FromMilliseconds(700), replyTimeout).ConfigureAwait(false);
            if (retried is not null) return retried;
            await Task.Delay(300).ConfigureAwait(false);
        }
        return new IpcReply { Ok = false, Reason = "not-running" };
    }

    // ---- probe (never starts the app) -------------------------------------

    private static bool AppMayBeRunning()
    {
        // A non-empty COLDGET_PIPE counts as running, so IPC is always attempted.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COLDGET_PIPE"))) return true;
        try
        {
            var name = @"Local\ColdGet.Instance." + Environment.UserName.Replace('\\', '_');
            if (Mutex.TryOpenExisting(name, out var m)) { m.Dispose(); return true; }
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { return true; }
    }

    /// <summary>Prefs mirror: HKCU LaunchForDownloads (1/0).</summary>
    private static bool LaunchForDownloadsAllowed()
    {
        var env = Environment.GetEnvironmentVariable("COLDGET_LAUNCH");
        // An environment override takes priority: "1" allows a launch, and any other non-empty
        // value forbids it.
        if (!string.IsNullOrEmpty(env)) return env == "1";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\AlteTix\ColdGet");
            // Only an integer value counts, and only if it is nonzero; a missing key, a string
            // value or a read error all mean no launch.
            return key?.GetValue(IpcRules.LaunchValue) is int v && v != 0;
        }
        catch { return false; }
    }

    private static string? FindApp()
    {
        // An executable beside the bridge wins; the AppPath registry value is used only when that
        // file is absent.
        var local = Path.Combine(AppContext.BaseDirectory, "ColdGet.exe");
        if (File.Exists(local)) return local;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\AlteTix\ColdGet");
            if (key?.GetValue("AppPath") is string path && File.Exists(path)) return path;
        }
        catch { }
        return null;
    }

    /// <summary>Read one length-prefixed JSON message; null at end of input.</summary>
    public static async Task<string?> ReadMessageAsync(Stream s)
    {
        byte[] lenBuf = new byte[4];
        if (!await ReadExactAsync(s, lenBuf).ConfigureAwait(false)) return null;
        int len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // A length of zero, a negative length, or one over 64 MiB is treated as end of input.
        if (len <= 0 || len > 64 * MaxMessage) return null; // sanity
        var buf = new byte[len];
        if (!await ReadExactAsync(s, buf).ConfigureAwait(false)) return null;
        return Encoding.UTF8.GetString(buf);
    }

    /// <summary>Write one length-prefixed JSON message.</summary>
    public static async Task WriteMessageAsync(Stream s, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        if (body.Length > MaxMessage)
            body = Encoding.UTF8.GetBytes("{\"ok\":false,\"reason\":\"too-large\"}");
        var len = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(len, body.Length);
        await s.WriteAsync(len).ConfigureAwait(false);
        await s.WriteAsync(body).ConfigureAwait(false);
        await s.FlushAsync().ConfigureAwait(false);
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf)
    {
        int read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read)).ConfigureAwait(false);
            // A read returning zero bytes means the stream closed, so a partly read message is
            // discarded.
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }
}
