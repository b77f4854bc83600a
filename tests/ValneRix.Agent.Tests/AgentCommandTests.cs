using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;
using static ValneRix.Agent.Tests.MeshTestServer;

namespace ValneRix.Agent.Tests;

/// <summary>The technician's commands to the device (hwinfo, winget) and the Ctrl+Alt+Del flag.</summary>
public class AgentCommandTests
{
    /// <summary>
    /// A null cmd or id is kept as a JSON null property, not left out.
    /// </summary>
    private static JsonObject Msg(string nodeId, string type, string? cmd = null, string? id = null) => new()
    {
        ["action"] = "msg", ["type"] = type, ["nodeid"] = nodeId, ["cmd"] = cmd, ["id"] = id,
    };

    [Fact]
    public async Task Hwinfo_brings_the_hardware_snapshot()
    {
        var (agent, user, nodeId) = await ConnectAgentAsync("Equip Maquinari");
        using var _ = agent;
        await using var __ = user;
        await user.SendAsync(Msg(nodeId, "hwinfo"));
        var reply = await user.WaitForAsync(m => (string?)m["type"] == "hwinfo");
        // The first line of /proc/meminfo is MemTotal in kB. For example, 8,000,000 kB × 1024 /
        // 2³⁰ ≈ 7.63, which rounds to 7.6 GB.
        var memTotalKb = long.Parse(File.ReadAllLines("/proc/meminfo")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(Math.Round(memTotalKb * 1024 / 1_073_741_824.0, 1), (double)reply!["value"]!["ramTotalGb"]!);
        // Linux mount names lose their trailing '/', so "/" is expected as an empty letter.
        var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name.TrimEnd('/')).ToList();
        Assert.Equal(fixedDrives, reply["value"]!["discs"]!.AsArray().Select(d => (string)d!["letter"]!).ToList());
    }

    [Fact]
    public async Task Winget_lists_upgrades_installs_and_reports_failures()
    {
        // Deleting this state file makes the list start from the versions asserted below, with
        // Firefox at 120.0.
        File.Delete(Environment.GetEnvironmentVariable("WINGET_STUB_DATA")!);
        var (agent, user, nodeId) = await ConnectAgentAsync("Equip Winget");
        using var _ = agent;
        await using var __ = user;

        async Task<JsonArray> List()
        {
            await user.SendAsync(Msg(nodeId, "winget", "list"));
            // Allows 60 s instead of the default 20, because winget runs can be slow.
            var reply = await user.WaitForAsync(m => (string?)m["type"] == "winget" && (string?)m["cmd"] == "list", 60);
            Assert.Null((string?)reply!["error"]);
            return reply["items"]!.AsArray();
        }
        async Task<(List<JsonObject> progress, JsonObject done)> Run(string cmd, string? id = null)
        {
            await user.SendAsync(Msg(nodeId, "winget", cmd, id));
            var progress = new List<JsonObject>();
            while (true)
            {
                var m = (await user.WaitForAsync(m => (string?)m["type"] == "winget" && (string?)m["cmd"] == cmd, 60))!;
                // Progress messages come before "done". If no reply arrives within 60 s, m is null
                // and the test fails here instead of hanging.
                if ((string?)m["event"] == "done") return (progress, m);
                progress.Add(m);
            }
        }

        var firefox = (await List()).Single(i => (string?)i!["id"] == "Mozilla.Firefox")!;
        Assert.Equal("120.0", (string?)firefox["installed"]);
        Assert.Equal("121.0", (string?)firefox["available"]);

        var (progress, done) = await Run("upgrade", "Mozilla.Firefox");
        Assert.True((bool)done["success"]!);
        Assert.Contains(progress, p => (int?)p["pct"] == 100);
        Assert.Contains(progress, p => (string?)p["line"] == "Successfully installed");
        Assert.Equal("121.0", (string?)(await List()).Single(i => (string?)i!["id"] == "Mozilla.Firefox")!["installed"]);

        Assert.True((bool)(await Run("install", "VideoLAN.VLC")).done["success"]!);
        Assert.True((bool)(await Run("upgradeall")).done["success"]!);
        var items = await List();
        Assert.Equal("3.0.20", (string?)items.Single(i => (string?)i!["id"] == "VideoLAN.VLC")!["installed"]);
        Assert.Equal("8.6.2", (string?)items.Single(i => (string?)i!["id"] == "Notepad++.Notepad++")!["installed"]);

        // An id with '&' and spaces must be refused with this exact message.
        var unsafeId = (await Run("upgrade", "Evil & calc")).done;
        Assert.False((bool)unsafeId["success"]!);
        Assert.Equal("id de paquet no vàlid", (string?)unsafeId["error"]);

        var unknown = (await Run("upgrade", "No.Such.Package")).done;
        Assert.False((bool)unknown["success"]!);
        // winget's own exit code comes back as the error text.
        Assert.Equal("exit 20", (string?)unknown["error"]);
    }

    [Fact]
    public async Task Send_sas_flag_is_taken_and_SendSAS_called()
    {
        Directory.CreateDirectory(DataDir);
        var flag = Path.Combine(DataDir, "send-sas.flag");
        var log = Path.Combine(DataDir, "agent-worker.log");
        await using var worker = await RunningWorker.StartAsync();
        // Only log text written after the flag counts, because earlier runs may already have
        // logged "SendSAS OK".
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        File.WriteAllText(flag, "");
        // The worker must take, that is delete, the flag within 2 s.
        Assert.True(await Eventually(() => Task.FromResult(!File.Exists(flag)), 2));
        Assert.True(await Eventually(() => Task.FromResult(File.ReadAllText(log)[before..].Contains("SendSAS OK")), 2));
    }
}

/// <summary>WingetRunner's reading of winget's output, on the shapes winget prints.</summary>
public class WingetRunnerRuleTests
{
    /// <summary>
    /// Reaches the private method by reflection, so renaming it breaks this test at run time, not
    /// at compile time.
    /// </summary>
    private static List<SoftwareItem> Parse(params string[] lines) =>
        (List<SoftwareItem>)typeof(WingetRunner).GetMethod("ParseListOutput", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { lines.ToList() })!;

    [Fact]
    public void List_table_shapes()
    {
        // A missing Source becomes "unknown" and an empty Available becomes null. Rows after the
        // "packages have upgrades" footer are ignored.
        var items = Parse(
            "Name                Id                   Version   Available Source",
            "----------------------------------------------------------------------",
            "Mozilla Firefox     Mozilla.Firefox      120.0     121.0     winget",
            "Microsoft Edge      Microsoft.Edge       119.0.1",
            "Contoso App         XP9KHM4BK9FZ7Q       2.1                 msstore",
            "Paint               {A1B2}               1.0.0.0",
            "3 packages have upgrades available.",
            "Ignored After       Footer.Line          9.9");
        Assert.Equal(4, items.Count);
        Assert.Equal(new SoftwareItem("Mozilla.Firefox", "Mozilla Firefox", "120.0", "121.0", "winget"), items[0]);
        Assert.Equal(new SoftwareItem("Microsoft.Edge", "Microsoft Edge", "119.0.1", null, "unknown"), items[1]);
        Assert.Equal(new SoftwareItem("XP9KHM4BK9FZ7Q", "Contoso App", "2.1", null, "msstore"), items[2]);
        Assert.Equal("{A1B2}", items[3].Id);

        // Without the dashed separator line, no row is read.
        Assert.Empty(Parse("Name  Id  Version", "Mozilla Firefox     Mozilla.Firefox      120.0"));
    }

    [Fact]
    public async Task A_success_phrase_counts_even_with_a_failing_exit_code()
    {
        File.Delete(Environment.GetEnvironmentVariable("WINGET_STUB_DATA")!);
        var events = new List<WingetEvent>();
        await WingetRunner.UpgradeAsync("7zip.7zip", events.Add);   // winget: no applicable upgrade, exit 43
        // The success phrase outweighs the non-zero exit: Done has success true and no error.
        Assert.Equal(new WingetDone(true, null), events.Last());
        Assert.Contains(events, e => e is WingetProgress { Line: "No applicable upgrade found." });
    }
}
