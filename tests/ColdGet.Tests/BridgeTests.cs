using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using ColdGet.Bridge;
using ColdGet.Core;

namespace ColdGet.Tests;

public class FramingTests
{
    [Fact]
    public async Task Message_RoundTripsThroughTheFrame()
    {
        var s = new MemoryStream();
        await Program.WriteMessageAsync(s, """{"id":"é"}""");
        Assert.Equal(4 + 11, s.Length);
        s.Position = 0;
        Assert.Equal("""{"id":"é"}""", await Program.ReadMessageAsync(s));
        Assert.Null(await Program.ReadMessageAsync(s));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(64 * 1024 * 1024 + 1, 10)]
    [InlineData(10, 3)]
    public async Task BadLengthOrCutShortInput_EndsTheSession(int length, int bodyBytes)
    {
        var bytes = new byte[4 + bodyBytes];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
        Assert.Null(await Program.ReadMessageAsync(new MemoryStream(bytes)));
    }

    [Fact]
    public async Task ReplyOverOneMiB_IsWrittenAsTooLarge()
    {
        var s = new MemoryStream();
        await Program.WriteMessageAsync(s, new string('x', 1024 * 1024 + 1));
        s.Position = 0;
        Assert.Equal("""{"ok":false,"reason":"too-large"}""", await Program.ReadMessageAsync(s));
    }
}

/// <summary>The built bridge as a process, from this folder, where no ColdGet.exe stands.</summary>
public class BridgeProcessTests
{
    private readonly string _pipe = "cg-test-" + Guid.NewGuid().ToString("N");

    private async Task<List<IpcReply>> Talk(string launch, string? noLaunch, params string[] messages)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "coldget-bridge"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        psi.Environment["COLDGET_PIPE"] = _pipe;
        psi.Environment["COLDGET_LAUNCH"] = launch;
        psi.Environment["COLDGET_NO_LAUNCH"] = noLaunch;
        using var bridge = Process.Start(psi)!;
        var replies = new List<IpcReply>();
        foreach (var m in messages)
        {
            await Program.WriteMessageAsync(bridge.StandardInput.BaseStream, m);
            var json = await Program.ReadMessageAsync(bridge.StandardOutput.BaseStream);
            replies.Add(JsonSerializer.Deserialize(json!, IpcJson.Default.IpcReply)!);
        }
        bridge.StandardInput.Close();
        await bridge.WaitForExitAsync();
        Assert.Equal(0, bridge.ExitCode);
        return replies;
    }

    [Fact]
    public async Task Relay_TheAppsRepliesComeBackWithTheirIds()
    {
        using var app = new IpcServer(r => Task.FromResult(new IpcReply { Ok = true, Accepted = true, Detail = "app:" + r.Type }), _pipe);
        app.Start();
        var replies = await Talk("0", null,
            """{"id":"d1","type":"download","url":"http://127.0.0.1/f.zip","source":"capture"}""",
            """{"id":"p1","type":"ping"}""");
        Assert.Equal([("d1", "app:download"), ("p1", "app:ping")], replies.Select(r => (r.Id, r.Detail)));
    }

    [Fact]
    public async Task NothingListening_LaunchingOff()
    {
        var replies = await Talk("0", null,
            """{"id":"p","type":"ping"}""",
            """{"id":"c","type":"download","source":"capture","url":"http://127.0.0.1/f"}""",
            "{ not json",
            """{"id":"n","type":"ping"}""");
        Assert.Equal(
            [("p", true, false, "closed"), ("c", true, false, "not-running"), (null, false, false, "bad-request"), ("n", true, false, "closed")],
            replies.Select(r => (r.Id, r.Ok, r.Accepted, r.Reason)));
        Assert.NotNull(replies[0].Version);
    }

    [Fact]
    public async Task NothingListening_LaunchingAllowed()
    {
        var replies = await Talk("1", null,
            """{"id":"p","type":"ping"}""",
            """{"id":"d","type":"download","source":"capture","url":"http://127.0.0.1/f"}""");
        Assert.Equal([("p", true, "not-running"), ("d", false, "not-installed")], replies.Select(r => (r.Id, r.Ok, r.Reason)));

        var blocked = await Talk("1", "1", """{"id":"d","type":"download","url":"http://127.0.0.1/f"}""");
        Assert.Equal((false, "not-running"), (blocked[0].Ok, blocked[0].Reason));
    }
}
