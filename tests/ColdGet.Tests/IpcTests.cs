using System.IO.Pipes;
using ColdGet.Core;

namespace ColdGet.Tests;

public class IpcTests
{
    private static Task<IpcReply> Handler(IpcRequest r) => r.Type == "boom"
        ? throw new InvalidOperationException("kaput")
        : Task.FromResult(new IpcReply { Ok = true, Detail = r.Type });

    [Fact]
    public async Task SendAsync_GetsTheHandlersReplyWithTheRequestId()
    {
        var name = "cg-test-" + Guid.NewGuid().ToString("N");
        using var server = new IpcServer(Handler, name);
        server.Start();
        var reply = await Ipc.SendAsync(new IpcRequest { Id = "r1", Type = "play" },
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), name);
        Assert.NotNull(reply);
        Assert.Equal(("r1", true, "play"), (reply.Id, reply.Ok, reply.Detail));
    }

    [Fact]
    public async Task Server_AnswersFailuresAndBadLinesAndKeepsTheConnection()
    {
        var name = "cg-test-" + Guid.NewGuid().ToString("N");
        using var server = new IpcServer(Handler, name);
        server.Start();
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };

        async Task<IpcReply> Exchange(string line)
        {
            await writer.WriteLineAsync(line);
            return System.Text.Json.JsonSerializer.Deserialize(await reader.ReadLineAsync() ?? "null", IpcJson.Default.IpcReply)!;
        }

        var failed = await Exchange("""{"id":"a","type":"boom"}""");
        Assert.Equal((false, "error: kaput"), (failed.Ok, failed.Reason));
        var bad = await Exchange("not json");
        Assert.Equal((false, "bad-request"), (bad.Ok, bad.Reason));
        var next = await Exchange("""{"id":"b","type":"download"}""");
        Assert.Equal(("b", true, "download"), (next.Id, next.Ok, next.Detail));
    }

    [Fact]
    public async Task SendAsync_ReturnsNullWhenNobodyListens()
    {
        var reply = await Ipc.SendAsync(new IpcRequest { Type = "ping" }, TimeSpan.FromMilliseconds(300),
            TimeSpan.FromSeconds(1), "cg-test-" + Guid.NewGuid().ToString("N"));
        Assert.Null(reply);
    }

    [Fact]
    public void MayStartApp_PingNeverCaptureBySettingAnythingElseAlways()
    {
        Assert.False(IpcRules.MayStartApp(new IpcRequest { Type = "ping" }, true));
        var captured = new IpcRequest { Type = "download", Source = "capture" };
        Assert.True(IpcRules.MayStartApp(captured, true));
        Assert.False(IpcRules.MayStartApp(captured, false));
        Assert.True(IpcRules.MayStartApp(new IpcRequest { Type = "download", Source = "menu" }, false));
        Assert.True(IpcRules.MayStartApp(new IpcRequest { Type = "Ping" }, false));
    }
}
