using Xunit;

public class StartTests
{
    [Fact]
    public void J1_FirstRunShowsPrivacyThenStartMenu()
    {
        using (var g = new Game())
        {
            g.ToStartMenu();
            Assert.True(g.Seen("[公告]"));
            Assert.Equal(UnityEngine.Application.version, g.Text("versionText"));
        }
    }
}
