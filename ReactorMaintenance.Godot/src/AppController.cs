/*
 * Root control for the game's frontend: it holds the campaign session and the app settings and
 * shows one full-screen scene at a time. Each navigation method updates the session, then calls
 * ShowScreen, which frees the previous screen, instantiates the new scene and passes this
 * controller to the screen's Configure so that screens can call back into these methods. Settings
 * are loaded in _Ready, and every later change goes through UpdateSettings, which normalizes,
 * applies and saves them. Options open as a separate CanvasLayer overlay above the current screen
 * instead of replacing it.
 */
using Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;
using ReactorMaintenance.Godot.Screens;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot;

public partial class AppController : Control
{
    /// <summary>
    /// Built when the controller is constructed, so the default campaign is loaded before the node
    /// enters the tree.
    /// </summary>
    FrontendSession m_Session = new FrontendSession(
        CampaignRepository.LoadDefault(),
        new CampaignProgressService());
    AppSettingsService m_SettingsService = new AppSettingsService();
    AppSettings m_Settings = new AppSettings();
    Control m_CurrentScreen;
    CanvasLayer m_OptionsOverlay;

    public override void _Ready()
    {
        // ApplySettings uses GetTree, which is only available once the node is in the scene tree,
        // so loading and applying happen here rather than in a field initializer.
        m_Settings = m_SettingsService.Load();
        ApplySettings();
        AddChild(new MusicPlayer());
        AddChild(new SfxPlayer());
        ShowSplash();
    }

    public void ShowSplash()
    {
        ShowScreen<SplashScreen>("res://Scenes/SplashScreen.tscn", screen =>
        {
            screen.Started += ShowMainMenu;
        });
    }

    public void ShowMainMenu()
    {
        ShowScreen<MainMenu>("res://Scenes/MainMenu.tscn", screen =>
        {
            screen.Configure(this, m_Session.HasContinue);
        });
    }

    public void StartNewCampaign()
    {
        m_Session.StartNewCampaign();
        ShowCampaignIntro();
    }

    public void ContinueCampaign()
    {
        // When there is nothing to continue, the player is sent back to the main menu instead of
        // an intro.
        if (m_Session.ContinueCampaign())
            ShowCampaignIntro();
        else
            ShowMainMenu();
    }

    public void ShowCampaignLevelSelect()
    {
        // Guards against opening level select with no campaign in progress.
        if (m_Session.HasContinue == false)
        {
            ShowMainMenu();
            return;
        }

        ShowScreen<CampaignLevelSelect>("res://Scenes/CampaignLevelSelect.tscn",
            screen => screen.Configure(this, m_Session));
    }

    public void StartRandomLevel()
    {
        m_Session.StartRandomLevel();
        ShowScreen<GenerationScreen>("res://Scenes/GenerationScreen.tscn", screen =>
        {
            screen.Configure(this, m_Session.CurrentLevel);
        });
    }

    public void SetGeneratedRandomLevel(CampaignLevel level)
    {
        m_Session.SetRandomLevel(level);
    }

    public void ShowCampaignIntro()
    {
        ShowScreen<CampaignIntro>("res://Scenes/CampaignIntro.tscn", screen =>
        {
            screen.Configure(this, m_Session.CurrentLevel,
                m_Session.LevelNumber, m_Session.LevelCount);
        });
    }

    public void LoadCurrentLevel()
    {
        CampaignLevel level = m_Session.CurrentLevel;
        // A new GameSession is created on every load, so a retry starts from freshly loaded state
        // rather than the previous attempt's state.
        GameSession session = new GameSession();
        LevelState state;

        try
        {
            // On a load failure the exception message is shown on the game-over screen, and the
            // level screen is never created.
            state = LevelStateLoader.Load(level.LevelPath);
        }
        catch (System.Exception exception)
        {
            ShowScreen<GameOverScreen>("res://Scenes/GameOverScreen.tscn",
                screen => screen.ConfigureLoadError(
                    this, level, exception.Message));
            return;
        }

        session.Initialize(state, level.LevelPath);
        ShowScreen<LevelScreen>("res://Scenes/LevelScreen.tscn", screen =>
        {
            screen.Configure(this, session, level, m_Session.LevelNumber,
                m_Session.LevelCount, m_Session.IsRandomLevel);
        });
    }

    public void RetryCurrentLevel()
    {
        // Retry reloads the level file from disk through LoadCurrentLevel.
        LoadCurrentLevel();
    }

    public void RecordCurrentLevelWin()
    {
        // Records the win without advancing or changing screens.
        m_Session.MarkCurrentLevelWon();
    }

    public void CompleteCurrentLevel()
    {
        // Random levels record no campaign progress and simply roll into another random level.
        if (m_Session.IsRandomLevel)
        {
            StartRandomLevel();
            return;
        }

        m_Session.MarkCurrentLevelWon();
        // On the last level the campaign is completed and the win screen replaces the intro.
        if (m_Session.HasNextLevel)
        {
            m_Session.AdvanceToNextLevel();
            ShowCampaignIntro();
        }
        else
        {
            m_Session.CompleteCampaign();
            ShowGameWon();
        }
    }

    public void ShowOptions()
    {
        ShowOptionsOverlay();
    }

    public void ShowOptionsOverlay(System.Action onClose = null)
    {
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayOpen);
        // Only one options overlay exists at a time, so opening again discards the previous one.
        m_OptionsOverlay?.QueueFree();
        // Layer 128 draws the overlay above the main canvas at layer 0, where the current screen
        // sits.
        CanvasLayer overlay = new CanvasLayer { Layer = 128 };
        m_OptionsOverlay = overlay;
        AddChild(overlay);

        ColorRect dimBackdrop = UiChoreography.CreateDimBackdrop();
        overlay.AddChild(dimBackdrop);
        CenterContainer centre = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 };
        overlay.AddChild(centre);
        OptionsScreen options = GD.Load<PackedScene>("res://Scenes/OptionsScreen.tscn").Instantiate<OptionsScreen>();
        centre.AddChild(options);
        options.Configure(this, m_Settings, () =>
        {
            SfxPlayer.Instance?.PlayUi(SfxId.OverlayClose);
            overlay.QueueFree();
            // The reference is cleared only if this overlay is still the current one, so closing
            // an older overlay cannot drop a newer one.
            if (ReferenceEquals(m_OptionsOverlay, overlay))
                m_OptionsOverlay = null;
            onClose?.Invoke();
        }, dimBackdrop);
    }

    public void UpdateSettings(System.Action<AppSettings> update)
    {
        // The callback mutates the shared settings in place, and Normalize runs before they are
        // applied and saved.
        update(m_Settings);
        m_Settings.Normalize();
        ApplySettings();
        m_SettingsService.Save(m_Settings);
    }

    public void ShowTutorial()
    {
        ShowScreen<TutorialScreen>("res://Scenes/TutorialScreen.tscn", screen =>
        {
            screen.Configure(this);
        });
    }

    public void ShowGameOver()
    {
        ShowScreen<GameOverScreen>("res://Scenes/GameOverScreen.tscn", screen =>
        {
            screen.Configure(this, m_Session.CurrentLevel);
        });
    }

    void ShowGameWon()
    {
        ShowScreen<GameWonScreen>("res://Scenes/GameWonScreen.tscn", screen =>
        {
            screen.Configure(this, m_Session.LevelCount);
        });
    }

    void ShowScreen<TScreen>(string scenePath, System.Action<TScreen> configure)
        where TScreen : Control
    {
        // The first screen, the splash, opens without a transition sound.
        if (m_CurrentScreen != null)
            SfxPlayer.Instance?.PlayUi(SfxId.ScreenTransition);
        // QueueFree defers deletion to the end of the frame, so the old and new screens briefly
        // coexist.
        m_CurrentScreen?.QueueFree();
        PackedScene scene = GD.Load<PackedScene>(scenePath);
        TScreen screen = scene.Instantiate<TScreen>();
        m_CurrentScreen = screen;
        AddChild(screen);
        // Configure runs after AddChild, so the screen's _Ready has already run by then.
        configure(screen);
    }

    void ApplySettings()
    {
        GetTree().Root.ContentScaleFactor = m_Settings.UiScale;
        GetTree().Root.Mode = m_Settings.Fullscreen
            ? Window.ModeEnum.Fullscreen
            : Window.ModeEnum.Windowed;
        SetBusVolume("Master", m_Settings.MasterVolume);
        SetBusVolume("Music", m_Settings.MusicVolume);
        SetBusVolume("SFX", m_Settings.SfxVolume);
        SetBusVolume("Ambient", m_Settings.AmbientVolume);
    }

    static void SetBusVolume(string busName, double volume)
    {
        // GetBusIndex returns -1 for an unknown bus name, and such a bus is skipped.
        int index = AudioServer.GetBusIndex(busName);
        if (index < 0)
            return;

        // Volume is a 0–100 percentage turned into a linear gain, so 100 gives 0 dB and 50 gives
        // about -6 dB. Zero or below is clamped to -80 dB because LinearToDb(0) would be negative
        // infinity.
        AudioServer.SetBusVolumeDb(index, volume <= 0
            ? -80f
            : Mathf.LinearToDb((float)(volume / 100d)));
    }
}
