using Xunit;
public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        Host.Load();
        var (type, log) = Host.LoadIsolated(Host.NewGameFolder());
        Assert.NotEmpty(log);
    }
}
