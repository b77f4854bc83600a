using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ValneRix.Agent;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValneRix.Agent.Tests;

/// <summary>The local MeshCentral that scripts/meshcentral.sh started (.run/mesh.env).</summary>
internal static class MeshTestServer
{
    /// <summary>
    /// The tests share one server, one DataDir and one pipe, which is why the assembly turns off
    /// parallel tests. This walks up from the build output to .run/mesh.env and splits each line at
    /// its first '=', so values may contain '='. Lines without '=' are skipped, and a duplicate key
    /// throws.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Settings = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, ".run", "mesh.env"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException(".run/mesh.env missing: run scripts/meshcentral.sh");
        return File.ReadAllLines(Path.Combine(dir.FullName, ".run", "mesh.env"))
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
    });

    /// <summary>
    /// A key missing from mesh.env throws KeyNotFoundException.
    /// </summary>
    public static string Get(string key) => Settings.Value[key];

    /// <summary>
    /// The worker under test uses this same folder for config.json, logs, flags and certificates.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Suport Remot Contoso");

    /// <summary>
    /// Builds .msh text. The two arguments replace the server address or ServerID from mesh.env.
    /// </summary>
    public static MeshConfig Config(string? server = null, string? serverId = null) => MeshConfig.Parse(
        $"MeshServer={server ?? Get("MESH_SERVER")}\nMeshID={Get("MESH_ID")}\nServerID={serverId ?? Get("SERVER_ID")}\n");

    /// <summary>
    /// Drops the agent's kept certificates, so the next start is a new node: MeshCentral holds a
    /// node that reconnects more than four times in two minutes.
    /// </summary>
    public static void NewDevice()
    {
        // Removes only the certificates. config.json and the logs stay.
        if (Directory.Exists(DataDir))
            foreach (var f in Directory.GetFiles(DataDir, "agent-*.pfx")) File.Delete(f);
    }

    /// <summary>A MeshAgent connected as a new device, and a user who sees it online in the group.</summary>
    public static async Task<(MeshAgent agent, MeshUser user, string nodeId)> ConnectAgentAsync(string label)
    {
        NewDevice();
        var agent = new MeshAgent(Config()) { HostLabel = label };
        await agent.ConnectAsync();
        var user = await MeshUser.ConnectAsync();
        var node = await user.WaitOnlineAsync(Get("MESH_GROUP"), label);
        // The caller owns both the agent and the user and must dispose them.
        return (agent, user, (string)node!["_id"]!);
    }

    public static void WriteConfig(string json)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "config.json"), json);
    }

    /// <summary>
    /// Checks every 300 ms until the deadline and returns false rather than throwing, so the
    /// caller's Assert reports the failure. Exceptions from the condition still propagate.
    /// </summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (await condition()) return true;
            await Task.Delay(300);
        }
        return false;
    }
}

/// <summary>A MeshCentral user on control.ashx, as the web site's pages talk to the server.</summary>
internal sealed class MeshUser : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly Channel<JsonObject> _inbox = Channel.CreateUnbounded<JsonObject>();

    /// <summary>Makes a socket log in as the MeshCentral user (x-meshauth header).</summary>
    public static void SignIn(ClientWebSocket ws)
    {
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        // The header is base64(user) + "," + base64(password).
        ws.Options.SetRequestHeader("x-meshauth",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(MeshTestServer.Get("MC_USER"))) + "," +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(MeshTestServer.Get("MC_PASS"))));
    }

    public static async Task<MeshUser> ConnectAsync()
    {
        var user = new MeshUser();
        SignIn(user._ws);
        await user._ws.ConnectAsync(new Uri("wss://localhost:4430/control.ashx"), CancellationToken.None);
        // Runs unawaited. Any socket error ends it silently, and later waits then time out.
        _ = user.ReceiveLoopAsync();
        return user;
    }

    private async Task ReceiveLoopAsync()
    {
        var buf = new byte[1 << 20];
        try
        {
            while (true)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                // Gathers fragments until EndOfMessage, so messages larger than the 1 MiB buffer
                // still arrive whole.
                do { r = await _ws.ReceiveAsync(buf, CancellationToken.None); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                // Messages that are not a JSON object are dropped.
                try { if (JsonNode.Parse(ms.ToArray()) is JsonObject o) await _inbox.Writer.WriteAsync(o); } catch { }
            }
        }
        catch { }
    }

    public Task SendAsync(JsonObject command) =>
        _ws.SendAsync(Encoding.UTF8.GetBytes(command.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Non-matching messages are read and thrown away, so one wait can consume a message a later
    /// wait needs. Returns null on timeout.
    /// </summary>
    public async Task<JsonObject?> WaitForAsync(Func<JsonObject, bool> match, int seconds = 20)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            while (true)
            {
                var m = await _inbox.Reader.ReadAsync(cts.Token);
                if (match(m)) return m;
            }
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>The devices of a group (meshid "mesh//..."), as the server lists them now.</summary>
    public async Task<JsonArray> NodesAsync(string meshId)
    {
        await SendAsync(new JsonObject { ["action"] = "nodes" });
        var reply = await WaitForAsync(m => (string?)m["action"] == "nodes");
        // An unknown group gives an empty array.
        return reply?["nodes"]?[meshId]?.AsArray() ?? new JsonArray();
    }

    /// <summary>The device once it is online in the group under that name (fails after 30 s).</summary>
    public async Task<JsonObject> WaitOnlineAsync(string meshId, string name)
    {
        JsonObject? node = null;
        Xunit.Assert.True(await MeshTestServer.Eventually(async () => (node = await OnlineNodeAsync(meshId, name)) != null),
            $"{name} not online in {meshId}");
        return node!;
    }

    public async Task<JsonObject?> OnlineNodeAsync(string meshId, string name) =>
        (await NodesAsync(meshId)).OfType<JsonObject>().FirstOrDefault(n =>
            (string?)n["name"] == name && (((int?)n["conn"] ?? 0) & 1) != 0);

    public async ValueTask DisposeAsync()
    {
        // Close errors are ignored, so disposing a dead socket never throws.
        try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        _ws.Dispose();
    }
}

/// <summary>AgentWorker started as the host starts it (as a new device), stopped on dispose.</summary>
internal sealed class RunningWorker : IAsyncDisposable
{
    private readonly TrayIpcServer _ipc = new();
    private readonly AgentWorker _worker;
    private readonly CancellationTokenSource _stop = new();

    private RunningWorker() => _worker = new(Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentWorker>.Instance, _ipc);

    public static async Task<RunningWorker> StartAsync()
    {
        // Every worker start is a new node, for the same reason as ConnectAgentAsync.
        MeshTestServer.NewDevice();
        var running = new RunningWorker();
        await running._worker.StartAsync(running._stop.Token);
        return running;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels before StopAsync so the worker's loops see the stop request.
        _stop.Cancel();
        await _worker.StopAsync(CancellationToken.None);
        _ipc.Dispose();   // as the host disposes its singleton: the pipe is free for the next worker
        _stop.Dispose();
    }
}

/// <summary>A TCP relay in front of MeshCentral that a test can cut, as a network drop would.</summary>
internal sealed class DroppableRelay : IDisposable
{
    /// <summary>
    /// Port 0 takes a free port, which Port reads after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _open = new();

    public DroppableRelay()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var inbound = await _listener.AcceptTcpClientAsync();
                var outbound = new TcpClient();
                // Every accepted connection gets its own new connection to the server on 4430.
                await outbound.ConnectAsync(IPAddress.Loopback, 4430);
                lock (_open) { _open.Add(inbound); _open.Add(outbound); }
                // When either copy ends it closes the other side, so one side closing ends the
                // whole pair.
                _ = inbound.GetStream().CopyToAsync(outbound.GetStream()).ContinueWith(_ => outbound.Close());
                _ = outbound.GetStream().CopyToAsync(inbound.GetStream()).ContinueWith(_ => inbound.Close());
            }
        }
        catch { }
    }

    public void Drop()
    {
        // Closes the current pairs only. The listener keeps accepting, so the agent can reconnect
        // through it.
        lock (_open) { foreach (var c in _open) c.Close(); _open.Clear(); }
    }

    /// <summary>
    /// Stops the listener first, so no new pair opens after Drop.
    /// </summary>
    public void Dispose() { _listener.Stop(); Drop(); }
}
