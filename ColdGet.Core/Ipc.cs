using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ColdGet.Core;

/// <summary>
/// The named-pipe wire protocol between the browser extension and the app.
/// One JSON object per line, request answered by exactly one reply line.
/// </summary>
public static class Ipc
{
    /// <summary>The active pipe name. Normally <c>ColdGet.&lt;USERNAME&gt;</c>;
    /// the <c>COLDGET_PIPE</c> environment variable overrides it wholesale
    /// (tests use a unique per-run pipe). Read once per pipe creation/connect,
    /// so the override affects that pipe instance only.</summary>
    public static string PipeName =>
        Environment.GetEnvironmentVariable("COLDGET_PIPE") is { Length: > 0 } p
            ? p
            : "ColdGet." + Environment.UserName.Replace('\\', '_');

    /// <summary>
    /// Client side, run by the native host process. Returns null when the
    /// app isn't running (connect failed or timed out).
    /// </summary>
    public static async Task<IpcReply?> SendAsync(IpcRequest request,
        TimeSpan connectTimeout, TimeSpan replyTimeout, string? pipeName = null,
        CancellationToken ct = default)
    {
        // CurrentUserOnly makes the client accept only a pipe created by the same user, so another
        // account cannot pose as the app.
        using var pipe = new NamedPipeClientStream(".", pipeName ?? PipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(connectTimeout);
            await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or TimeoutException or IOException)
        {
            // The linked token also fires on the connect timeout. Only cancellation by the caller
            // propagates; a timeout or a missing server returns null.
            if (ct.IsCancellationRequested) throw;
            return null;
        }

        // One budget covers both the write and the read, so a server that accepts but never
        // answers cannot hang the caller.
        using var replyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        replyCts.CancelAfter(replyTimeout);
        var line = JsonSerializer.Serialize(request, IpcJson.Default.IpcRequest);
        // No BOM is written. The server reads with BOM detection off, so a BOM would reach the
        // JSON parser as a stray character.
        await new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true }
            .WriteLineAsync(line.AsMemory(), replyCts.Token).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        var reply = await reader.ReadLineAsync(replyCts.Token).ConfigureAwait(false);
        // Null means the server closed the pipe without replying.
        return reply is null ? null : JsonSerializer.Deserialize(reply, IpcJson.Default.IpcReply);
    }
}

/// <summary>
/// Server side, run by the app: one loop accepting pipe connections and
/// handing each one to the registered handler.
/// </summary>
public sealed class IpcServer : IDisposable
{
    private readonly Func<IpcRequest, Task<IpcReply>> _handler;
    private readonly string _name;
    private readonly CancellationTokenSource _cts = new();

    public IpcServer(Func<IpcRequest, Task<IpcReply>> handler, string? pipeName = null)
    {
        _handler = handler;
        _name = pipeName ?? Ipc.PipeName;
    }

    public void Start() => _ = Task.Run(AcceptLoop);

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // MaxAllowedServerInstances lets a fresh instance listen while earlier connections
                // are still being served.
                pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                var connected = pipe;
                // Clearing the local keeps the catch blocks from disposing a pipe that Serve now
                // owns.
                pipe = null; // ownership passes to Serve below
                _ = Task.Run(() => Serve(connected));
            }
            catch (OperationCanceledException) { pipe?.Dispose(); return; }
            catch
            {
                pipe?.Dispose();
                // Backs off 500 ms after a failed create or wait so repeated errors don't spin.
                // Cancellation during the delay ends the loop.
                try { await Task.Delay(TimeSpan.FromMilliseconds(500), _cts.Token).ConfigureAwait(false); }
                catch { return; }
            }
        }
    }

    private async Task Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
                // One AutoFlush writer per connection, shared by every reply.
                var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                while (!_cts.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                    // End of stream means the client closed; the session ends.
                    if (line is null) break;
                    IpcReply reply;
                    try
                    {
                        var req = JsonSerializer.Deserialize(line, IpcJson.Default.IpcRequest);
                        // A request line holding the JSON literal null deserializes to null and
                        // gets bad-request.
                        reply = req is null ? new IpcReply { Ok = false, Reason = "bad-request" }
                            : await _handler(req).ConfigureAwait(false);
                        // Echoes the request Id when the handler set none; a null request leaves
                        // it null.
                        reply.Id ??= req?.Id;
                    }
                    catch (JsonException)
                    {
                        reply = new IpcReply { Ok = false, Reason = "bad-request" };
                    }
                    catch (Exception e)
                    {
                        // Handler failures become a reply, so the connection stays usable.
                        reply = new IpcReply { Ok = false, Reason = "error: " + e.Message };
                    }
                    var payload = JsonSerializer.Serialize(reply, IpcJson.Default.IpcReply);
                    await writer.WriteLineAsync(payload.AsMemory(), _cts.Token).ConfigureAwait(false);
                }
            }
            catch { /* client vanished mid-exchange */ }
        }
    }

    /// <summary>
    /// This only cancels the shared token; the accept loop and every Serve loop stop, and each
    /// disposes its own pipe.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
