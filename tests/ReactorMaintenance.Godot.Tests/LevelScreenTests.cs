/*
 * Plays levels 1 and 2 of the campaign through scripted clicks, hovers and idles, then searches
 * the text output for inspector labels, overlays, win and lose screens, sounds and saved progress.
 * s_Level1 and Level2 give the command prefixes that reach each board. Many tests split the output
 * on a root or overlay line so that each assertion only sees the dump it is about.
 */
using static GameRun;

public class LevelScreenTests
{
    /// <summary>
    /// Space dismisses the splash, New Campaign shows the intro and Begin opens the Intake Gallery
    /// board.
    /// </summary>
    static readonly string[] s_Level1 = ["key Space", "press New Campaign", "press Begin"];
    /// <summary>
    /// Clicks that win level 1 after s_Level1, including setting the junction at (3,3) through its
    /// overlay's second check button and Apply before the final walk.
    /// </summary>
    static readonly string[] s_Level1Win = [Cell(1, 4), Cell(1, 3), Idle, Cell(2, 4), Cell(3, 4), Cell(4, 4), Cell(5, 4), Cell(5, 3), Idle,
        Cell(4, 4), Cell(3, 4), Cell(3, 3), "press CheckButton2", "press ApplyButton", Idle, Cell(4, 4), Cell(5, 4), Cell(6, 4), Cell(7, 4), Cell(7, 3), Idle];

    /// <summary>
    /// Cells are 48 pixels square and the pointer lands on the centre, so Hover(6, 3) gives "312
    /// 168", which is the "hovered GridViewport 312,168" line that one test splits on.
    /// </summary>
    static string Hover(int x, int y) => $"hover GridViewport {x * 48 + 24} {y * 48 + 24}";

    /// <summary>Level 1 is won on record; the commands go from the start to the second level's board.</summary>
    static string[] Level2(GameRun game)
    {
        // Records level index 0 as won; the file must exist before the returned commands are
        // played, because Continue Campaign only opens the level select once progress exists.
        File.WriteAllText(Path.Combine(game.UserFolder, "campaign_progress.cfg"), "[campaign]\n\ncampaign_started=true\ncampaign_finished=false\nlast_won_level_index=0\n");
        return ["key Space", "press Continue Campaign", "press Play", "press Begin"];
    }

    [Fact]
    public void RobotStepsOntoFloorAWallRefusesWithTheDisabledSoundAndHoverInspects()
    {
        ListeningApp app = null;
        using var game = new GameRun { MainNode = () => app = new ListeningApp() };

        // (3,3) holds the junction; the robot steps to (1,4), then a click on the wall at (0,4)
        // must leave it there.
        var output = game.Play([.. s_Level1, Hover(3, 3), "screen", Cell(1, 4), Hover(1, 4), "screen", Cell(0, 4), Hover(1, 4), "screen"]);

        Assert.Contains("Label Text \"Prop: Junction\"", output);
        // Occurrences are counted as pieces minus one: both hovers on (1,4) show the robot, so the
        // wall click did not move it.
        Assert.Equal(2, output.Split("Label Text \"Robot: Present\"").Length - 1);
        Assert.Contains("UI:button_disabled.ogg", app.Heard);
    }

    [Fact]
    public void PropsToggleRemediesArePickedUpAndDoorsOpenOnlyWhenPowered()
    {
        using var game = new GameRun();
        var output = game.Play([.. s_Level1, Cell(1, 4), Cell(1, 3), Idle, Hover(1, 3), "screen",
            Cell(2, 4), Cell(2, 3), Cell(2, 2), Cell(3, 2), Idle, Hover(3, 2), "screen",
            Cell(2, 3), Cell(2, 4), Cell(3, 4), Cell(4, 4), Cell(5, 4), Cell(6, 4), Cell(6, 5), Idle, Cell(5, 4), Cell(5, 3), Idle, Hover(5, 3), "screen"]);

        Assert.Contains("Label Text \"Prop: Fuel Flow Enabled\"", output);
        Assert.Contains("Label Text \"Prop: Consumer Disabled\\nService: Fuel Disabled\"", output);
        Assert.Contains("Label Label4 \"Heat shield 1\"", output);
        Assert.Contains("Label Text \"Prop: Fuel Valve Open\"", output);

        // A second run on the same user folder, started from level 2: it opens the door at (5,3),
        // steps to (6,3), then restarts and takes another route before hovering the door again.
        var vault = game.Play([.. Level2(game), Cell(3, 3), Cell(4, 3), Cell(5, 3), Idle, Hover(5, 3), "screen", Cell(5, 3), Cell(6, 3), Hover(6, 3), "screen",
            "press Restart Level", Cell(3, 3), Cell(3, 2), Cell(3, 1), Idle, Cell(3, 3), Cell(4, 3), Cell(5, 3), Idle, Hover(5, 3), "screen"]);

        Assert.Contains("Label Text \"Prop: Door Open\\nPower: Powered\"", vault);
        // The text between the hover on (6,3) and the next press must show the robot there, so it
        // went through the open door.
        Assert.Contains("Label Text \"Robot: Present\"", vault.Split("hovered GridViewport 312,168")[1].Split("pressed")[0]);
        // Splitting on the clock line makes [^2] end exactly where the last clock line starts, so
        // the closed, unpowered door label must be the line just before it.
        Assert.EndsWith("Label Text \"Prop: Door Closed\\nPower: Unpowered\"", vault.Split("\n    AnalogClock")[^2]);
    }

    [Fact]
    public void ClickingALeakRepairsIt()
    {
        using var game = new GameRun();

        var output = game.Play([.. Level2(game), Cell(3, 3), Cell(3, 4), Hover(3, 5), "screen", Cell(3, 5), Idle, Hover(3, 5), "screen"]);

        Assert.Contains("Label Text \"Leak: Water\"", output);
        // Cell uses the same centre mapping, so (3,5) logs as 168,264; after that click the
        // inspector's text label is empty.
        Assert.Contains("TextScroll\n          Label Text\n", output.Split("clicked GridViewport 168,264")[1]);
    }

    [Fact]
    public void PoweredEyeTerminalOverlayShowsLayersForecastsAndInspectsUntilClosed()
    {
        using var game = new GameRun();

        // The eye terminal at (2,1) is opened twice, closed once with its button and once with
        // Escape, with a water layer press and an output hover in between.
        var output = game.Play([.. Level2(game), Cell(2, 2), Cell(2, 1), Idle, "screen", "press WaterLayerButton", "hover Output 121 172", "screen",
            "press CloseButton", "screen", Cell(2, 1), Idle, "screen", "key Escape", "screen"]);

        var overlays = output.Split("AllSeeingEyeOverlay AllSeeingEyeOverlay");
        // Three of the five dumps show the overlay, which makes four pieces: after opening, after
        // the water layer press and after reopening.
        Assert.Equal(4, overlays.Length);
        Assert.Contains("CheckButton SurfaceLayerButton [off]\n      CheckButton FuelLayerButton [off]\n      CheckButton WaterLayerButton [off]\n      CheckButton ElectricityLayerButton [on]", overlays[1]);
        Assert.Contains("Label Label4 \"12:15: Water consumer starved [6,5]\"", overlays[1]);
        Assert.Contains("CheckButton WaterLayerButton [on]", overlays[2]);
        Assert.Contains("Label Text \"Leak: Water", overlays[2].Split("pressed CloseButton")[0]);
        Assert.DoesNotContain("AllSeeingEyeOverlay", output.Split("pressed CloseButton")[1].Split("clicked")[0]);
        Assert.DoesNotContain("AllSeeingEyeOverlay", output.Split("key Escape")[1]);
    }

    [Fact]
    public void JunctionOverlayCancelsOnButtonOrEscapeAndAppliesARatioInOnePulse()
    {
        using var game = new GameRun();

        // The third choice is picked and canceled, the overlay is reopened and dismissed with
        // Escape, then reopened to apply the second choice.
        var output = game.Play([.. s_Level1, Cell(1, 4), Cell(1, 3), Idle, Cell(2, 4), Cell(3, 4), Cell(4, 4), Cell(5, 4), Cell(5, 3), Idle,
            Cell(4, 4), Cell(3, 4), Cell(3, 3), "press CheckButton3", "press CancelButton", "screen", Cell(3, 3), "key Escape", Cell(3, 3), "screen",
            "press CheckButton2", "press ApplyButton", "screen", Idle, "screen"]);

        var screens = output.Split("AppController AppController");
        Assert.DoesNotContain("JunctionOverlay", screens[1]);
        // The reopened overlay still marks North 0%, East 100% as current, so neither Cancel nor
        // Escape applied the third choice.
        Assert.Contains("CheckButton CheckButton \"Current: North 0%  East 100%\" [on]", screens[2]);
        Assert.Contains("Label Text \"Caution\"", screens[3]);
        Assert.DoesNotContain("JunctionOverlay", screens[3]);
        // One Idle after Apply turns the Caution status into Ready.
        Assert.Contains("Label Text \"Ready\"", screens[4]);
    }

    [Fact]
    public void ReactorOnlineLeadsToTheNextLevelThenGameWonAndProgressSurvivesARestart()
    {
        using var game = new GameRun();

        // Each Play starts the game again on the same user folder, so the second run resumes from
        // the progress that the first one saved.
        var first = game.Play([.. s_Level1, .. s_Level1Win, "screen", "press Continue", "screen"]);
        var resumed = game.Play("key Space", "press Continue Campaign", "screen", "press Play", "press Begin", Cell(3, 3), Cell(3, 4), Cell(3, 5), Idle,
            Cell(2, 4), Cell(1, 4), Cell(1, 5), Idle, Cell(2, 4), Cell(2, 3), Cell(3, 3), Cell(4, 3), Cell(5, 3), Idle, Cell(5, 3), Cell(6, 3), Cell(7, 3), Idle,
            "screen", "press Continue", "screen");

        Assert.Contains("WinOverlay WinOverlay\n        Label Title \"Reactor Online\"", first);
        Assert.Contains("PrimaryButton PrimaryButton2 \"Continue\"", first);
        Assert.Contains("CampaignIntro CampaignIntro\n    Label TitleLabel \"Coolant Vault\"\n    Label ProgressLabel \"Campaign level 2 / 2\"", first);
        Assert.Contains("Label NameLabel \"Coolant Vault\"", resumed);
        Assert.Contains("Label Title \"Reactor Online\"\n        Label Message \"Coolant Vault is stabilized.", resumed);
        Assert.Contains("GameWonScreen GameWonScreen", resumed);
        Assert.Contains("campaign_finished=true", File.ReadAllText(Path.Combine(game.UserFolder, "campaign_progress.cfg")));
    }

    [Fact]
    public void SteppingIntoHeatLosesTheLevelWithRetryGameOverAndMainMenu()
    {
        using var game = new GameRun();
        // The copied level 1 gets a heated surface at (2,3), the robot's first step in this test.
        game.CopyGameData(data => File.AppendAllText(Path.Combine(data, "Levels", "01_intake_gallery.rmlvl"), "\n[surface]\n2,3 heat=5\n"));

        // Three dumps follow: the lose overlay, the board after Retry Level, and the main menu
        // after losing again and pressing the third button.
        var output = game.Play([.. s_Level1, Cell(2, 3), "screen", "press Retry Level", "screen", Cell(2, 3), "press PrimaryButton3", "screen"]);

        var screens = output.Split("AppController AppController");
        Assert.Contains("LoseOverlay LoseOverlay\n        Label Title \"Level Lost\"", screens[1]);
        Assert.Contains("PrimaryButton PrimaryButton \"Retry Level\"\n          PrimaryButton PrimaryButton2 \"Game Over\"\n          PrimaryButton PrimaryButton3 \"Main Menu\"", screens[1]);
        Assert.Contains("Label Text \"Caution\"", screens[2]);
        Assert.DoesNotContain("LoseOverlay", screens[2]);
        Assert.Contains("MainMenu MainMenu", screens[3]);
    }

    [Fact]
    public void HeaderRestartsGoesToTheMenuAndItsOptionsLockTheBoardUntilClosed()
    {
        using var game = new GameRun();

        // The fuel flow at (1,3) is clicked while Options is open and again after Back. Only the
        // second click switches it, and Restart Level switches it back.
        var output = game.Play([.. s_Level1, Cell(1, 4), "press Options", Cell(1, 3), Idle, Hover(1, 3), "screen", "press Back", Cell(1, 3), Idle, Hover(1, 3), "screen",
            "press Restart Level", Hover(1, 3), "screen", "press Main Menu", "screen"]);

        var screens = output.Split("AppController AppController");
        Assert.Contains("OptionsScreen OptionsScreen", screens[1]);
        Assert.Contains("Label Text \"Prop: Fuel Flow Disabled\"", screens[1]);
        Assert.Contains("Label Text \"Prop: Fuel Flow Enabled\"", screens[2]);
        Assert.DoesNotContain("OptionsScreen", screens[2]);
        Assert.Contains("Label Text \"Prop: Fuel Flow Disabled\"", screens[3]);
        Assert.Contains("MainMenu MainMenu", screens[4]);
    }
}
