/*
 * Shows the settings controls, fills them from an AppSettings snapshot, and sends each later
 * change to AppController.UpdateSettings as it happens. Configure must run first, because it looks
 * up the scene nodes, loads their values, subscribes the handlers and starts the show animation.
 * PlayClose reuses the same optional dim rect that Configure received. ConfigureUiScale builds the
 * scale dropdown from the EUiScalePreset values.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

namespace ReactorMaintenance.Godot.Screens;

public partial class OptionsScreen : ScreenBase
{
    private AppController? m_App;
    private ColorRect? m_Dim;
    private HSlider m_MasterVolume = null!, m_MusicVolume = null!, m_SfxVolume = null!, m_AmbientVolume = null!;
    private CheckBox m_Fullscreen = null!;
    private OptionButton m_UiScale = null!;

    public async void Configure(AppController app, AppSettings settings, Action onBack, ColorRect? dim = null)
    {
        m_App = app;
        m_Dim = dim;
        m_MasterVolume = GetNode<HSlider>("%MasterVolumeSlider");
        m_MusicVolume = GetNode<HSlider>("%MusicVolumeSlider");
        m_SfxVolume = GetNode<HSlider>("%SfxVolumeSlider");
        m_AmbientVolume = GetNode<HSlider>("%AmbientVolumeSlider");
        m_Fullscreen = GetNode<CheckBox>("%FullscreenToggle");
        m_UiScale = GetNode<OptionButton>("%UiScaleSelect");
        // Initial values are assigned before the handlers below are attached, so loading them does
        // not echo back into UpdateSettings.
        m_MasterVolume.Value = settings.MasterVolume;
        m_MusicVolume.Value = settings.MusicVolume;
        m_SfxVolume.Value = settings.SfxVolume;
        m_AmbientVolume.Value = settings.AmbientVolume;
        m_Fullscreen.ButtonPressed = settings.Fullscreen;
        ConfigureUiScale(settings.UiScalePreset);
        // The inner settings is the object UpdateSettings hands to the callback, which shadows the
        // snapshot parameter used above.
        m_MasterVolume.ValueChanged += value => m_App.UpdateSettings(settings => settings.MasterVolume = value);
        m_MusicVolume.ValueChanged += value => m_App.UpdateSettings(settings => settings.MusicVolume = value);
        m_SfxVolume.ValueChanged += value => m_App.UpdateSettings(settings => settings.SfxVolume = value);
        m_AmbientVolume.ValueChanged += value => m_App.UpdateSettings(settings => settings.AmbientVolume = value);
        m_Fullscreen.Toggled += pressed => m_App.UpdateSettings(settings => settings.Fullscreen = pressed);
        // The selected item id is the preset's integer value and is passed through
        // AppSettings.NormalizeUiScalePreset before it is stored.
        m_UiScale.ItemSelected += _ => m_App.UpdateSettings(settings => settings.UiScalePreset = AppSettings.NormalizeUiScalePreset(m_UiScale.GetSelectedId()));
        ConfigureButton(GetNode<PrimaryButton>("%BackButton"), "Back", () => CloseThen(onBack));
        await UiChoreography.PlayStandardShow(this, m_Dim);
    }

    protected override Task PlayClose() => UiChoreography.PlayStandardClose(this, m_Dim);

    private void ConfigureUiScale(EUiScalePreset current)
    {
        m_UiScale.Clear();
        foreach (var preset in Enum.GetValues<EUiScalePreset>())
        {
            var value = (int)preset;
            // Label and id both come from the preset's integer value, so the id read back on
            // selection is that same number.
            m_UiScale.AddItem($"{value}%", value);
            if (preset == current)
            {
                // ItemCount - 1 is the index of the item just added, so the current preset ends up
                // selected; if none matches, this loop selects nothing.
                m_UiScale.Select(m_UiScale.ItemCount - 1);
            }
        }
    }
}
