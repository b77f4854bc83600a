using System.Reflection;
using Xunit;

namespace ValneRix.Tray.Tests;

public class TrayIpcClientTests
{
    [Fact]
    public void Lines_as_TrayIpcServer_writes_them_raise_the_matching_events_and_others_are_ignored()
    {
        using var client = new TrayIpcClient();
        int connected = 0, disconnected = 0;
        client.OnTechConnected += () => connected++;
        client.OnTechDisconnected += () => disconnected++;
        // HandleMessage is private, so it is reached by reflection.
        var handle = typeof(TrayIpcClient).GetMethod("HandleMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var line in new[]
        {
            "{\"event\":\"connected\"}", "{\"event\":\"tunnel\"}", "{\"event\":\"tech_disconnected\"}",
            "{\"event\":\"other\"}", "{}", "{\"event\":7}", "not json", "",
        })
            handle.Invoke(client, new object[] { line });
        // Both "connected" and "tunnel" raise OnTechConnected. Lines with other, missing,
        // non-string or unparsable events are ignored without throwing.
        Assert.Equal(2, connected);
        Assert.Equal(1, disconnected);
    }
}
