using Xunit;
namespace ValneRix.Tray.Tests;
public class SmokeTests
{
    [Fact]
    public void Config_loads() => Assert.NotNull(Config.Load());
}
