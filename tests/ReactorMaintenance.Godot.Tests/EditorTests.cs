/*
 * Drives the level editor through the stub host's text commands on a copy of the game data. It
 * then checks the saved level text, and checks that an invalid level is refused without rewriting
 * the file.
 */
using static GameRun;

public class EditorTests
{
    /// <summary>
    /// Aims at cell centres of a 48-pixel grid: cell (2, 4) becomes pixel (120, 216).
    /// </summary>
    static string Drag(int fromX, int fromY, int toX, int toY) => $"drag GridViewport {fromX * 48 + 24} {fromY * 48 + 24} {toX * 48 + 24} {toY * 48 + 24}";

    [Fact]
    public void ToolsDeletionDragsAndSaveEditTheLevelFileAndAnInvalidLevelIsRefused()
    {
        using var game = new GameRun();
        // The copy is left unchanged, so Save writes into the temporary folder rather than the
        // real game data.
        game.CopyGameData(_ => { });
        var file = Path.Combine(game.ResFolder, "Data", "Levels", "01_intake_gallery.rmlvl");

        var output = game.Play(["editor"], "key Space", "press New Campaign", "press Begin", "toggle EditToggle", Drag(2, 4, 2, 2), Drag(6, 5, 8, 5),
            "select ToolSelect Wall", Cell(8, 1), Cell(0, 1, right: true), "select ToolSelect Consumer", Cell(1, 1), Cell(3, 2, right: true),
            "select ToolSelect Leak", Cell(4, 5), Drag(4, 5, 5, 5), "select ToolSelect Heat", Cell(7, 2), "press Save JSON", "screen");
        var saved = File.ReadAllText(file);
        // This second run reloads the level saved above, with the robot at 2,2, and covers that
        // cell with a wall.
        var refused = game.Play(["editor"], "key Space", "press New Campaign", "press Begin", "toggle EditToggle",
            "select ToolSelect Wall", Cell(2, 2), "screen", "press Save JSON", "screen");

        Assert.Contains("Label EditorStatus \"Saved res://Data/Levels/01_intake_gallery.rmlvl\"", output);
        Assert.Contains("##########\n........##\n", saved);
        Assert.Contains("\n1,1 consumer state=enabled\n", saved);
        Assert.DoesNotContain("3,2 consumer", saved);
        Assert.Contains("\n2,2 robot\n", saved);
        Assert.Contains("\n8,5 remedy kind=heat\n", saved);
        Assert.Contains("\nfuel under=5,5 access=5,5\n", saved);
        Assert.Contains("\n7,2 heat=1\n", saved);
        // The split count minus one counts occurrences: the refusal must show both on the screen
        // before Save and after it.
        Assert.Equal(2, refused.Split("Label EditorStatus \"Robot must be in bounds on a floor cell.\"").Length - 1);
        // The refused save leaves the first run's file byte for byte as it was.
        Assert.Equal(saved, File.ReadAllText(file));
    }
}
