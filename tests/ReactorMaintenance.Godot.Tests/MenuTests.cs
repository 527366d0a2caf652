public class MenuTests
{
    [Fact]
    public void SplashGivesWayToTheMainMenu()
    {
        using var game = new GameRun();

        var output = game.Play("screen", "wait 2", "screen");

        Assert.Contains("SplashScreen", output);
        Assert.Contains("PrimaryButton NewCampaignButton \"New Campaign\"", output);
    }
}
