using System.Text.Json.Nodes;
using Xunit;
using static ValneRix.Agent.Tests.MeshTestServer;

namespace ValneRix.Agent.Tests;

/// <summary>The agent's jobs against the local MeshCentral, through AgentWorker as Program joins it.</summary>
public class AgentJobTests
{
    [Fact]
    public async Task Worker_shows_the_device_under_its_name_renames_it_and_falls_back_on_a_blank_name()
    {
        // The padded name must appear collapsed as "Equip Proves".
        WriteConfig("{\"NomClient\": \"  Equip   Proves  \", \"TrayPassword\": \"\"}");
        await using var worker = await RunningWorker.StartAsync();
        await using var user = await MeshUser.ConnectAsync();
        // The device is already shown online when its name reaches the server.
        await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Proves");
        // The server shows the device before its own signature reaches the agent, which logs then.
        Assert.True(await Eventually(() => Task.FromResult(
            File.ReadAllText(Path.Combine(DataDir, "agent-worker.log")).Contains("Estat MeshAgent: Connected"))));

        // Rewriting config.json while the worker runs must rename the device without a restart.
        WriteConfig("{\"NomClient\": \"Equip Renomenat\", \"TrayPassword\": \"\"}");
        await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Renomenat");

        // A blank name with no TrayPassword key falls back on the machine name.
        WriteConfig("{\"NomClient\": \"   \"}");
        await user.WaitOnlineAsync(Get("MESH_GROUP"), Environment.MachineName);
    }

    [Fact]
    public async Task Worker_moves_the_device_to_the_group_of_config_MeshID()
    {
        WriteConfig("{\"NomClient\": \"Equip Mogut\"}");
        await using var worker = await RunningWorker.StartAsync();
        await using var user = await MeshUser.ConnectAsync();
        await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Mogut");
        // Only the group changes here; the name stays the same.
        WriteConfig($"{{\"NomClient\": \"Equip Mogut\", \"MeshID\": \"{Get("MESH_ID2")}\"}}");
        await user.WaitOnlineAsync(Get("MESH_GROUP2"), "Equip Mogut");
    }

    [Fact]
    public async Task Device_reports_os_boot_time_and_sysinfo_hardware()
    {
        WriteConfig("{\"NomClient\": \"Equip Informe\"}");
        await using var worker = await RunningWorker.StartAsync();
        await using var user = await MeshUser.ConnectAsync();
        JsonObject? node = await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Informe");
        JsonObject? sysinfo = null;
        // Retries, because sysinfo and the boot time arrive some time after the device is online.
        Assert.True(await Eventually(async () =>
        {
            await user.SendAsync(new JsonObject { ["action"] = "getsysinfo", ["nodeid"] = (string?)node!["_id"] });
            sysinfo = await user.WaitForAsync(m => (string?)m["action"] == "getsysinfo");
            node = await user.OnlineNodeAsync(Get("MESH_GROUP"), "Equip Informe");
            return sysinfo?["hardware"]?["identifiers"] != null && node?["lastbootuptime"] != null;
        }));
        Assert.Equal(SysInfoCollector.GetOsCaption(), (string?)node!["osdesc"]);
        // For example, 8 cores give "8-core processor".
        Assert.Equal(Environment.ProcessorCount + "-core processor", (string?)sysinfo!["hardware"]!["identifiers"]!["cpu_name"]);
    }

    [Fact]
    public async Task Agent_reconnects_after_a_drop_and_keeps_its_node_on_a_second_start()
    {
        // Starts from a fresh node, so earlier reconnects are not counted against this one.
        NewDevice();
        using var relay = new DroppableRelay();
        var states = new List<AgentState>();
        // Connects through the relay so the test can cut the link.
        var cfg = Config(server: $"wss://localhost:{relay.Port}/agent.ashx");
        string? firstId;
        await using var user = await MeshUser.ConnectAsync();
        using (var agent = new MeshAgent(cfg) { HostLabel = "Equip Caigut" })
        {
            agent.StateChanged += s => { lock (states) states.Add(s); };
            await agent.ConnectAsync();
            var node = await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Caigut");
            firstId = (string?)node!["_id"];

            relay.Drop();
            // Connected is seen twice: once at the first connect and once after the drop.
            Assert.True(await Eventually(() => Task.FromResult(states.Count(s => s == AgentState.Connected) == 2)));
            agent.Disconnect();
        }
        // Same config and the same kept certificate, with no NewDevice between, so the same node
        // id must come back.
        using (var again = new MeshAgent(cfg) { HostLabel = "Equip Caigut" })
        {
            await again.ConnectAsync();
            var node = await user.WaitOnlineAsync(Get("MESH_GROUP"), "Equip Caigut");
            Assert.Equal(firstId, (string?)node!["_id"]);
        }
    }

    [Fact]
    public async Task Tunnel_message_raises_TunnelOpened_with_the_servers_wss_address()
    {
        var (agent, user, nodeId) = await ConnectAgentAsync("Equip Tunel");
        using var _ = agent;
        await using var __ = user;
        var opened = new TaskCompletionSource<string>();
        var states = new List<AgentState>();
        agent.StateChanged += s => { lock (states) states.Add(s); };
        agent.TunnelOpened += url => opened.TrySetResult(url);

        await user.SendAsync(new JsonObject
        {
            ["action"] = "msg", ["type"] = "tunnel", ["nodeid"] = nodeId,
            ["value"] = "*/meshrelay.ashx?id=proves123&p=5&nodeid=" + Uri.EscapeDataString(nodeId),
        });
        var url = await opened.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.StartsWith("wss://localhost:4430/meshrelay.ashx?id=proves123&p=5", url);
        Assert.Contains(AgentState.TechConnected, states);
    }

    [Fact]
    public async Task Server_whose_agent_certificate_does_not_match_ServerID_is_refused()
    {
        var logs = new List<string>();
        var states = new List<AgentState>();
        // A well-formed 96-hex-digit ServerID that does not match this server.
        using var agent = new MeshAgent(Config(serverId: new string('A', 96))) { HostLabel = "Equip Refusat" };
        agent.LogMessage += m => { lock (logs) logs.Add(m); };
        agent.StateChanged += s => { lock (states) states.Add(s); };
        // ConnectAsync returns even when the server is refused. The refusal shows only in the logs
        // and the states.
        await agent.ConnectAsync();
        agent.Disconnect();
        Assert.Contains(logs, l => l.Contains("no coincideix amb ServerID"));
        Assert.DoesNotContain(AgentState.Connected, states);
        Assert.Contains(AgentState.Error, states);
    }
}

public class IncidentJobTests
{
    [Fact]
    public async Task Incident_left_by_the_tray_reaches_the_technicians_as_a_help_request()
    {
        var (agent, user, nodeId) = await ConnectAgentAsync("Equip Incidencia");
        using var _ = agent;
        await using var __ = user;

        var path = Path.Combine(DataDir, "incident.json");
        // The agent must turn this file into a help event (msgid 98) with client and text as
        // arguments, then delete it.
        File.WriteAllText(path, "{\"client\":\"Recepció\",\"text\":\"No arrenca l'ERP\",\"time\":\"2026-12-14T10:00:00Z\"}");
        JsonNode? help = null;
        Assert.True(await Eventually(async () =>
        {
            await user.SendAsync(new JsonObject { ["action"] = "events", ["nodeid"] = nodeId });
            var events = await user.WaitForAsync(m => (string?)m["action"] == "events");
            help = events?["events"]?.AsArray().FirstOrDefault(e => (int?)e?["msgid"] == 98);
            return help != null;
        }));
        Assert.Equal("Recepció", (string?)help!["msgArgs"]![0]);
        Assert.Equal("No arrenca l'ERP", (string?)help["msgArgs"]![1]);
        Assert.False(File.Exists(path));
    }
}
