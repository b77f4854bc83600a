using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static ValneRix.Agent.Tests.MeshTestServer;

namespace ValneRix.Agent.Tests;

/// <summary>
/// A technician's tunnel end to end: MeshCentral's relay, the agent, the stream process it starts
/// (ValneRixTray.exe under mono) and the trays told through the pipe.
/// </summary>
public class TunnelJobTests
{
    /// <summary>
    /// Writes v big-endian in the given number of bytes. For example, Be(4242, 4) is 00 00 10 92.
    /// </summary>
    private static byte[] Be(ulong v, int bytes) => Enumerable.Range(0, bytes).Select(i => (byte)(v >> (8 * (bytes - 1 - i)))).ToArray();
    private static byte[] Frame(int cmd, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        // The header is a 2-byte cmd and a 2-byte total length that includes these 4 bytes. A
        // 6-byte body gives length 10.
        return Be((ulong)cmd, 2).Concat(Be((ulong)(4 + body.Length) & 0xFFFF, 2)).Concat(body).ToArray();
    }
    /// <summary>
    /// The 8-byte header is cmd 27, the value 8, then the 4-byte inner length. This is why f[8..]
    /// is the inner frame.
    /// </summary>
    private static byte[] Wrap27(byte[] inner) => Be(27, 2).Concat(Be(8, 2)).Concat(Be((ulong)inner.Length, 4)).Concat(inner).ToArray();
    /// <summary>
    /// The header is 2 + 2 + 4 (tid) + 1 (file) + 8 (offset) + 4 (length) = 21 bytes, the value
    /// written in the second field.
    /// </summary>
    private static byte[] Chunk(uint tid, byte file, long offset, byte[] data) =>
        Be(111, 2).Concat(Be(21, 2)).Concat(Be(tid, 4)).Append(file).Concat(Be((ulong)offset, 8)).Concat(Be((ulong)data.Length, 4)).Concat(data).ToArray();
    /// <summary>
    /// The frame is 4 + 4 + 6 = 14 bytes: tid, file index, then five zero bytes.
    /// </summary>
    private static byte[] End(uint tid, byte file) => Frame(113, Be(tid, 4), new byte[] { file, 0, 0, 0, 0, 0 });
    /// <summary>
    /// A 2-byte length followed by the UTF-8 bytes.
    /// </summary>
    private static byte[] Name(string name) { var b = Encoding.UTF8.GetBytes(name); return Be((ulong)b.Length, 2).Concat(b).ToArray(); }
    private static int Cmd(byte[] f) => (f[0] << 8) | f[1];
    /// <summary>
    /// The tid comes right after the cmd and length, in bytes 4–7.
    /// </summary>
    private static uint Tid(byte[] f) => (uint)((f[4] << 24) | (f[5] << 16) | (f[6] << 8) | f[7]);

    [Fact]
    public async Task Tunnel_starts_the_stream_that_carries_files_both_ways_and_the_trays_are_told()
    {
        WriteConfig("{}");
        var transfers = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC")!, "SIT_Transfer");
        Directory.CreateDirectory(transfers);
        var published = Path.Combine(transfers, "clipboard-files.txt");
        // Starts the list empty, so the later write counts as a change.
        File.WriteAllText(published, "");
        await using var worker = await RunningWorker.StartAsync();
        await using var user = await MeshUser.ConnectAsync();
        using var tray = new NamedPipeClientStream(".", "ValneRix.TrayBus", PipeDirection.In);
        using var tech = new ClientWebSocket();
        var node = await user.WaitOnlineAsync(Get("MESH_GROUP"), Environment.MachineName);
        await tray.ConnectAsync(10000);
        var trayLines = new StreamReader(tray);

        // The technician's side of the relay (as the web page opens it), then the tunnel request.
        await user.SendAsync(new JsonObject { ["action"] = "authcookie" });
        var rcookie = (string)(await user.WaitForAsync(m => (string?)m["action"] == "authcookie"))!["rcookie"]!;
        // A new relay id each run, so this end cannot pair with a previous run's socket.
        var relayId = "vx" + Guid.NewGuid().ToString("N");
        MeshUser.SignIn(tech);
        await tech.ConnectAsync(new Uri($"wss://localhost:4430/meshrelay.ashx?id={relayId}&p=5"), CancellationToken.None);
        var nodeId = (string)node!["_id"]!;
        await user.SendAsync(new JsonObject
        {
            ["action"] = "msg", ["type"] = "tunnel", ["nodeid"] = nodeId,
            ["value"] = $"*/meshrelay.ashx?id={relayId}&p=5&nodeid={Uri.EscapeDataString(nodeId)}&rauth={Uri.EscapeDataString(rcookie)}",
        });

        var frames = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        var paired = new TaskCompletionSource();
        _ = Task.Run(async () =>
        {
            var buf = new byte[1 << 20];
            while (tech.State == WebSocketState.Open)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = await tech.ReceiveAsync(buf, CancellationToken.None); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                // The relay's text message marks the pairing. Binary messages are queued as
                // frames.
                if (r.MessageType == WebSocketMessageType.Text) paired.TrySetResult();
                else if (r.MessageType == WebSocketMessageType.Binary) await frames.Writer.WriteAsync(ms.ToArray());
            }
        });
        await paired.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The trays hear "connected" only after the pairing.
        Assert.Equal("{\"event\":\"connected\"}", await trayLines.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        async Task<byte[]> Next(Func<byte[], bool> match)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true) { var f = await frames.Reader.ReadAsync(cts.Token); if (match(f)) return f; }
        }
        Task Send(byte[] f) => tech.SendAsync(f, WebSocketMessageType.Binary, true, CancellationToken.None);

        // Technician → device: two files, chunks bare and wrapped in cmd 27.
        var a = new byte[8 * 1000]; var b = new byte[500];
        Random.Shared.NextBytes(a); Random.Shared.NextBytes(b);
        // Cmd 107: tid, direction 1, two files, then for each file a name and an 8-byte size.
        await Send(Frame(107, Be(4242, 4), new byte[] { 1, 2 }, Name("a.bin"), Be((ulong)a.Length, 8), Name("b.txt"), Be((ulong)b.Length, 8)));
        for (int i = 0; i < 8; i++)
        {
            var chunk = Chunk(4242, 0, i * 1000, a[(i * 1000)..((i + 1) * 1000)]);
            // Alternates bare and cmd-27-wrapped chunks, and the agent must take both.
            await Send(i % 2 == 0 ? chunk : Wrap27(chunk));
        }
        await Send(End(4242, 0));
        await Send(Wrap27(Chunk(4242, 1, 0, b)));
        await Send(End(4242, 1));
        var ack = await Next(f => Cmd(f) == 112);
        Assert.Equal(4242u, Tid(ack));
        // Bytes 9–16 hold a big-endian 8000, the size of a.bin. Reverse assumes a little-endian
        // host.
        Assert.Equal(8000ul, BitConverter.ToUInt64(ack[9..17].Reverse().ToArray()));
        var dir = Path.Combine(transfers, "4242");
        // b.txt is written asynchronously, so this waits for its full 500 bytes.
        Assert.True(await Eventually(() => Task.FromResult(File.Exists(Path.Combine(dir, "b.txt")) && new FileInfo(Path.Combine(dir, "b.txt")).Length == 500), 10));
        Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "b.txt")));

        // A change of the published clipboard list is announced (cmd 115); then the technician
        // downloads the file (cmd 107, direction 2).
        var report = Path.Combine(Path.GetTempPath(), "informe.pdf");
        var reportBytes = new byte[300_000];
        Random.Shared.NextBytes(reportBytes);
        File.WriteAllBytes(report, reportBytes);
        File.WriteAllText(published, report + "\n");
        var notice = await Next(f => Cmd(f) == 115);
        Assert.Equal(1, notice[4]);
        // The name length is at bytes 6–7 and the name starts at byte 8.
        Assert.Equal("informe.pdf", Encoding.UTF8.GetString(notice, 8, (notice[6] << 8) | notice[7]));

        // Direction 2, one file, and a name with no size.
        await Send(Frame(107, Be(77, 4), new byte[] { 2, 1 }, Name("informe.pdf")));
        var received = new MemoryStream();
        while (true)
        {
            // Unwraps cmd 27 before reading the tid, so only frames for transfer 77 are taken.
            var f = await Next(f => Tid(f.Length > 8 && Cmd(f) == 27 ? f[8..] : f) == 77);
            // Byte 9, right after the file index in the end frame, must be 0.
            if (Cmd(f) == 113) { Assert.Equal(0, f[9]); break; }
            Assert.Equal(27, Cmd(f));
            Assert.Equal(111, Cmd(f[8..]));
            // The data follows the 8-byte wrap and the 21-byte chunk header. The 300,000 bytes
            // arrive in several chunks.
            received.Write(f, 8 + 21, f.Length - 8 - 21);
        }
        Assert.Equal(reportBytes, received.ToArray());

        // The technician leaves: the stream ends and the trays are told.
        await tech.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        // Closing the technician's side must end the stream and tell the trays.
        Assert.Equal("{\"event\":\"tech_disconnected\"}", await trayLines.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)));
    }
}

public class TrayWatchdogTests
{
    /// <summary>
    /// Disposes the Process objects it only counted.
    /// </summary>
    private static int Trays() { var p = System.Diagnostics.Process.GetProcessesByName("ValneRixTray"); foreach (var x in p) x.Dispose(); return p.Length; }
    private static void KillTrays() { foreach (var p in System.Diagnostics.Process.GetProcessesByName("ValneRixTray")) { p.Kill(); p.WaitForExit(); } }

    [Fact]
    public async Task Watchdog_starts_the_tray_when_none_runs_and_no_second_one()
    {
        // Starts with no tray running, and the finally block leaves none for later tests.
        KillTrays();
        try
        {
            await using var worker = await RunningWorker.StartAsync();
            // Gives the watchdog up to 50 s to start the first tray.
            Assert.True(await Eventually(() => Task.FromResult(Trays() == 1), 50));
            await Task.Delay(TimeSpan.FromSeconds(35));   // the watchdog's next look, 30 s later
            Assert.Equal(1, Trays());
        }
        finally
        {
            KillTrays();
        }
    }
}
