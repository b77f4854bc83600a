using System.Text.Json.Nodes;
using Xunit;

namespace ValneRix.Agent.Tests;

public class AgentRuleTests
{
    [Theory]
    [InlineData("  Equip   de \t Proves ", "Equip de Proves")]
    [InlineData("Recepció", "Recepció")]
    [InlineData(" \t ", null)]
    [InlineData(null, null)]
    public void NormalitzarNom_trims_and_collapses_whitespace(string? input, string? expected) =>
        Assert.Equal(expected, MeshAgent.NormalitzarNom(input));

    [Fact]
    public void Settings_are_read_from_msh_lines_and_the_MeshID_override_takes_the_same_hex_form()
    {
        var cfg = MeshConfig.Parse("\r\nMeshName=ValneRix\r\nMeshID=0x0A0B\r\nServerID=ABCD\r\nMeshServer=wss://localhost:4430/agent.ashx\r\n");
        Assert.Equal("wss://localhost:4430/agent.ashx", cfg.MeshServer);
        Assert.Equal("ABCD", cfg.ServerID);

        // A short MeshID is left-aligned into 48 bytes and padded with zeros: "0x0A0B" gives 0A 0B
        // 00 …. A 96-digit id is taken as is, in either case.
        var id = MeshAgent.ParseMeshId(cfg.MeshID);
        Assert.Equal(48, id.Length);
        Assert.Equal(new byte[] { 0x0A, 0x0B, 0 }, id[..3]);
        Assert.Equal(Convert.FromHexString(new string('F', 96)), MeshAgent.ParseMeshId("0x" + new string('f', 96)));
    }

    [Fact]
    public void Sysinfo_is_sent_only_when_the_servers_hash_differs()
    {
        // An empty server hash always sends. Sending the returned hash back gives no send and an
        // empty payload.
        var (payload, shouldSend) = SysInfoCollector.BuildSysInfoPayload("");
        Assert.True(shouldSend);
        var hash = JsonNode.Parse(payload)!["data"]!["hash"]!.GetValue<string>();

        var again = SysInfoCollector.BuildSysInfoPayload(hash);
        Assert.False(again.shouldSend);
        Assert.Equal("", again.payload);
    }
}
