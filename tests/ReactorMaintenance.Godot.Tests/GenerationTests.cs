/*
 * Drives one run from the splash through the tutorial's seed profile, generation, analysis,
 * saving, a canceled regeneration, a won play of the generated level, Generate Again and Back. It
 * then checks each screen dump and the level file saved under the test's user folder.
 */
using static GameRun;

public class GenerationTests
{
    [Fact]
    public void TutorialLevelIsGeneratedAnalysedSavedPlayedAndWonThenGeneratedAgain()
    {
        using var game = new GameRun();

        var output = game.Play("key Space", "press Tutorial", "press Start Tutorial Level", "set SpinBox 42", "press Use Seed Profile", "screen",
            "press Generate", "wait 2", "screen", "press Analyze", "wait 1", "screen", "press Save JSON", "press New Seed", "press Cancel", "screen",
            "press Begin", Cell(1, 1), Idle, Cell(3, 1), Idle, Cell(2, 2), Cell(2, 1), Idle, Cell(3, 2), Cell(4, 2), Cell(4, 1), Idle, "screen",
            "press Generate Again", "screen", "press Back", "screen");

        // Every "screen" dump starts with the root AppController line, so screens[1] to screens[7]
        // are the seven dumps in command order, and screens[0] is whatever was printed before the
        // first one.
        var screens = output.Split("AppController AppController");
        Assert.Contains("Label StatusLabel \"Seed profile expanded into exact generation inputs.\"", screens[1]);
        Assert.Contains("Label StatusLabel \"Generated and saved user://generated/random_42.rmlvl\"\n    Label MetricsLabel \"Win/Lose/Inconclusive: 6/0/0", screens[2]);
        Assert.Contains("Label StatusLabel \"Analyzed user://generated/random_42.rmlvl\"", screens[3]);
        Assert.Contains("Label StatusLabel \"Generation canceled.\"", screens[4]);
        Assert.DoesNotContain("SpinBox SpinBox value=42", screens[4]);
        Assert.Contains("Label Title \"Random Maintenance Shift\"", screens[5]);
        Assert.Contains("PrimaryButton PrimaryButton2 \"Generate Again\"", screens[5]);
        Assert.Contains("GenerationScreen GenerationScreen", screens[6]);
        Assert.Contains("MainMenu MainMenu", screens[7]);
        // The generated level is stored as text whose first line gives its name.
        Assert.StartsWith("name: Random Maintenance Shift\n", File.ReadAllText(Path.Combine(game.UserFolder, "generated", "random_42.rmlvl")));
    }
}
