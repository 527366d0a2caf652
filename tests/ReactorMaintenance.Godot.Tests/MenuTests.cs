/*
 * Checks the menus, options, campaign select, error screens and end screens by playing commands
 * against the game and searching its text dump, and in some tests its audio buses, window and
 * saved files. CopyGameData edits a copy of the game data before a run, to break a level, add heat
 * or drop the campaign manifest. Two small nodes take the main scene's place: one records the root
 * window, the other hosts a single confirm dialog and records its events.
 */
using Godot;
using ReactorMaintenance.Godot;
using ReactorMaintenance.Godot.Controls;

public class MenuTests
{
    [Fact]
    public void SplashGivesWayToTheMainMenu()
    {
        using var game = new GameRun();

        // Without any key, the splash is gone after "wait 2".
        var output = game.Play("screen", "wait 2", "screen");

        Assert.Contains("SplashScreen", output);
        Assert.Contains("PrimaryButton NewCampaignButton \"New Campaign\"", output);
    }

    [Fact]
    public void SplashGivesWayToTheMainMenuOnAKey()
    {
        using var game = new GameRun();

        var output = game.Play("screen", "key Space", "screen");

        Assert.Contains("SplashScreen", output);
        Assert.Contains("PrimaryButton NewCampaignButton \"New Campaign\"", output);
    }

    [Fact]
    public void NewCampaignBeginsTheFirstLevelAfterItsIntro()
    {
        using var game = new GameRun();

        var output = game.Play("key Space", "press New Campaign", "screen", "press Begin", "screen");

        // The intro and the board header both show level 1 of 2, and the board also has its clock,
        // the fuel neutralizer count and the robot in the inspector.
        Assert.Contains("CampaignIntro CampaignIntro\n    Label TitleLabel \"Intake Gallery\"\n    Label ProgressLabel \"Campaign level 1 / 2\"", output);
        Assert.Contains("LevelHeader Header\n      Label Title \"Intake Gallery\"\n      Label Progress \"Level 1 / 2\"", output);
        Assert.Contains("AnalogClock Clock", output);
        Assert.Contains("Label Label \"Fuel neutralizer 0\"", output);
        Assert.Contains("Label Text \"Robot: Present\"", output);
    }

    [Fact]
    public void ContinueCampaignOpensTheLevelSelectOnceProgressExists()
    {
        using var game = new GameRun();
        // Before any progress exists, Continue Campaign is disabled, and pressing it only logs the
        // disabled button.
        var before = game.Play("key Space", "screen", "press Continue Campaign");
        File.WriteAllText(Path.Combine(game.UserFolder, "campaign_progress.cfg"),
            "[campaign]\n\ncampaign_started=true\ncampaign_finished=false\nlast_won_level_index=0\n");

        // The level select opens on level 2, the one after the recorded win. "press 1" selects
        // level 1 and Play shows its intro. After Back, Continue Campaign reopens the select, and
        // its Back ends on the main menu.
        var output = game.Play("key Space", "screen", "press Continue Campaign", "screen", "press 1", "screen",
            "press Play", "screen", "press Back", "press Continue Campaign", "press Back", "screen");

        Assert.Contains("\"Continue Campaign\" disabled tooltip=\"No campaign progress exists yet.\"", before);
        Assert.Contains("disabled: ContinueCampaignButton", before);
        Assert.Contains("PrimaryButton ContinueCampaignButton \"Continue Campaign\"\n", output);
        Assert.Contains("CampaignLevelGridButton CampaignLevelGridButton \"1\"\n      CampaignLevelGridButton CampaignLevelGridButton2 \"2\"\n    Label NameLabel \"Coolant Vault\"", output);
        Assert.Contains("Label NameLabel \"Intake Gallery\"\n    Label ProgressLabel \"Campaign level 1 / 2 - intake-gallery\"", output);
        Assert.Contains("CampaignIntro CampaignIntro\n    Label TitleLabel \"Intake Gallery\"", output);
        // The main menu dump ends with the Options button, so EndsWith shows that the run finished
        // on the main menu.
        Assert.EndsWith("PrimaryButton OptionsButton \"Options\"\n", output);
    }

    [Fact]
    public void OptionsAreAppliedSavedAndLoadedOnTheNextStart()
    {
        WindowWatchingApp app = null;
        using var game = new GameRun { MainNode = () => app = new WindowWatchingApp() };

        var output = game.Play("key Space", "press Options", "set MasterVolumeSlider 50", "set MusicVolumeSlider 40",
            "set SfxVolumeSlider 0", "set AmbientVolumeSlider 100", "toggle FullscreenToggle", "select UiScaleSelect 125%",
            "press Back", "screen");

        // Each volume percentage p becomes 20·log10(p/100) dB: 50 gives -6.02 and 40 gives -7.96,
        // checked to two decimal places, while 100 gives 0.
        Assert.Equal(-6.02f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")), 2);
        Assert.Equal(-7.96f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 2);
        // 0% has no finite logarithm, and the bus reads -80 dB.
        Assert.Equal(-80f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("SFX")));
        Assert.Equal(0f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Ambient")));
        Assert.Equal(Window.ModeEnum.Fullscreen, app.Root.Mode);
        Assert.Equal(1.25f, app.Root.ContentScaleFactor);
        Assert.DoesNotContain("OptionsScreen", output);
        // Back writes settings.cfg; the scale preset is stored as a whole percent and the volumes
        // as decimals.
        Assert.Equal(
            "[options]\n\nui_scale_preset=125\nmaster_volume=50.0\nmusic_volume=40.0\nsfx_volume=0.0\nambient_volume=100.0\nfullscreen=true\n",
            File.ReadAllText(Path.Combine(game.UserFolder, "settings.cfg")));

        // A fresh start loads settings.cfg into the controls and applies it to the buses and the
        // window before any option is touched.
        var next = game.Play("key Space", "press Options", "screen");

        Assert.Contains("HSlider MasterVolumeSlider value=50\n      HSlider MusicVolumeSlider value=40\n      HSlider SfxVolumeSlider value=0\n      HSlider AmbientVolumeSlider value=100\n      CheckBox FullscreenToggle [on]\n      OptionButton UiScaleSelect selected=\"125%\"", next);
        Assert.Equal(-80f, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("SFX")));
        Assert.Equal(Window.ModeEnum.Fullscreen, app.Root.Mode);
        Assert.Equal(1.25f, app.Root.ContentScaleFactor);
    }

    [Fact]
    public void UnreadableLevelShowsTheLoadErrorWithRetryAndMainMenu()
    {
        using var game = new GameRun();
        // Replaces the first level with a line the parser rejects; the error summary quotes it
        // after the level name.
        game.CopyGameData(data => File.WriteAllText(Path.Combine(data, "Levels", "01_intake_gallery.rmlvl"), "not a level"));

        var output = game.Play("key Space", "press New Campaign", "press Begin", "screen", "press Retry", "screen", "press Main Menu", "screen");

        Assert.Contains("Label TitleLabel \"Level Load Error\"\n    Label SummaryLabel \"Intake Gallery: Unrecognized line: 'not a level'.\"\n    PrimaryButton RetryButton \"Retry\"\n    PrimaryButton MainMenuButton \"Main Menu\"", output);
        // Retry loads the same broken file again, so the error screen is dumped twice.
        Assert.Equal(2, output.Split("Level Load Error").Length - 1);
        Assert.EndsWith("PrimaryButton OptionsButton \"Options\"\n", output);
    }

    [Fact]
    public void GameOverRetriesTheLevelOrGoesToTheMainMenu()
    {
        using var game = new GameRun();
        game.CopyGameData(data =>
        {
            // Without the manifest the campaign is only the fallback level, and its (2,2) surface
            // gets heat so that stepping there loses.
            File.Delete(Path.Combine(data, "default_campaign_manifest.json"));
            File.AppendAllText(Path.Combine(data, "Levels", "fallback.rmlvl"), "\n[surface]\n2,2 heat=6\n");
        });

        var output = game.Play("key Space", "press New Campaign", "press Begin", GameRun.Cell(2, 2), "press Game Over", "screen",
            "press Retry Current Level", "screen", GameRun.Cell(2, 2), "press Game Over", "press Main Menu", "screen");

        // Game Over names the failed level, and Retry Current Level reopens the Fallback Reactor
        // board.
        Assert.Contains("Label TitleLabel \"Game Over\"\n    Label SummaryLabel \"Failed level: Fallback Reactor\"\n    PrimaryButton RetryButton \"Retry Current Level\"\n    PrimaryButton MainMenuButton \"Main Menu\"", output);
        Assert.Contains("LevelHeader Header\n      Label Title \"Fallback Reactor\"", output);
        Assert.EndsWith("PrimaryButton OptionsButton \"Options\"\n", output);
    }

    [Fact]
    public void WithoutTheManifestTheFallbackLevelIsPlayedAndWonToGameWon()
    {
        using var game = new GameRun();
        game.CopyGameData(data => File.Delete(Path.Combine(data, "default_campaign_manifest.json")));

        var output = game.Play("key Space", "press New Campaign", "screen", "press Begin", GameRun.Cell(1, 1), "wait 1",
            GameRun.Cell(2, 2), GameRun.Cell(3, 2), GameRun.Cell(4, 2), GameRun.Cell(5, 2), GameRun.Cell(5, 1), "wait 1",
            "press Continue", "screen", "press Main Menu", "screen");

        Assert.Contains("Label TitleLabel \"Fallback Reactor\"\n    Label ProgressLabel \"Campaign level 1 / 1\"", output);
        Assert.Contains("GameWonScreen GameWonScreen\n    Label CompletedLabel \"All 1 handcrafted reactor incidents are resolved.\"\n    PrimaryButton MainMenuButton \"Main Menu\"", output);
        Assert.EndsWith("\"Continue Campaign\" disabled tooltip=\"No campaign progress exists yet.\"\n    PrimaryButton TutorialButton \"Tutorial\"\n    PrimaryButton OptionsButton \"Options\"\n", output);
        Assert.Contains("campaign_finished=true", File.ReadAllText(Path.Combine(game.UserFolder, "campaign_progress.cfg")));
    }

    [Fact]
    public void TutorialOpensFromTheMenuAndGoesBack()
    {
        using var game = new GameRun();

        var output = game.Play("key Space", "press Tutorial", "screen", "press Back", "screen");

        Assert.Contains("TutorialScreen TutorialScreen\n    PrimaryButton StartTutorialButton \"Start Tutorial Level\"\n    PrimaryButton BackButton \"Back\"", output);
        Assert.EndsWith("PrimaryButton OptionsButton \"Options\"\n", output);
    }

    [Fact]
    public void ConfirmDialogButtonsRaiseConfirmedAndCanceled()
    {
        var raised = new List<string>();
        // MainNode puts a DialogHost in place of the game, so the run shows only the dialog.
        using var game = new GameRun { MainNode = () => new DialogHost(raised) };

        var output = game.Play("screen", "press Vent", "press Cancel");

        Assert.Contains("ConfirmDialog ConfirmDialog\n    Label Title \"Vent the core?\"\n    Label Message \"Venting can't be undone.\"\n    HBoxContainer Actions\n      PrimaryButton PrimaryButton \"Vent\"\n      PrimaryButton PrimaryButton2 \"Cancel\"", output);
        // Vent and then Cancel each raise their event once, in the order pressed.
        Assert.Equal(["Confirmed", "Canceled"], raised);
        Assert.DoesNotContain("ERROR", output);
    }

    /// <summary>The game, remembering the window it runs in.</summary>
    private sealed partial class WindowWatchingApp : AppController
    {
        /// <summary>
        /// The tree's root window, which the test reads for fullscreen mode and content scale.
        /// </summary>
        public Window Root { get; private set; }

        public override void _Ready()
        {
            // Taken before base._Ready so that Root is already set when the app's own startup
            // runs.
            Root = GetTree().Root;
            base._Ready();
        }
    }

    /// <summary>Shows a ConfirmDialog, as a screen would, and notes what it raises.</summary>
    private sealed partial class DialogHost(List<string> raised) : Control
    {
        public override void _Ready()
        {
            var dialog = new ConfirmDialog();
            // Handlers are attached before the dialog enters the tree and is configured, so every
            // event it raises is recorded.
            dialog.Confirmed += () => raised.Add("Confirmed");
            dialog.Canceled += () => raised.Add("Canceled");
            AddChild(dialog);
            dialog.Configure("Vent the core?", "Venting can't be undone.", "Vent");
        }
    }
}
