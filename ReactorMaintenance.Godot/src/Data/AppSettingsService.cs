using Godot;

namespace ReactorMaintenance.Godot.Data;

public sealed class AppSettingsService
{
    private const string c_Section = "options";
    private const string c_UiScalePresetKey = "ui_scale_preset";
    private const string c_MasterVolumeKey = "master_volume";
    private const string c_MusicVolumeKey = "music_volume";
    private const string c_SfxVolumeKey = "sfx_volume";
    private const string c_AmbientVolumeKey = "ambient_volume";
    private const string c_FullscreenKey = "fullscreen";
    private const string c_SettingsPath = "user://settings.cfg";

    public AppSettings Load()
    {
        AppSettings settings = new AppSettings();
        ConfigFile config = new ConfigFile();
        // Any load error, such as the file not existing yet, returns the untouched defaults.
        Error error = config.Load(c_SettingsPath);
        if (error != Error.Ok)
            return settings;

        // The preset is stored as its int value, and passing the current default as the fallback
        // means a missing key keeps OneHundred.
        settings.UiScalePreset = AppSettings.NormalizeUiScalePreset(
            (int)config.GetValue(c_Section, c_UiScalePresetKey, (int)settings.UiScalePreset));
        settings.MasterVolume = (double)config.GetValue(c_Section, c_MasterVolumeKey, settings.MasterVolume);
        settings.MusicVolume = (double)config.GetValue(c_Section, c_MusicVolumeKey, settings.MusicVolume);
        settings.SfxVolume = (double)config.GetValue(c_Section, c_SfxVolumeKey, settings.SfxVolume);
        settings.AmbientVolume = (double)config.GetValue(c_Section, c_AmbientVolumeKey, settings.AmbientVolume);
        settings.Fullscreen = (bool)config.GetValue(c_Section, c_FullscreenKey, settings.Fullscreen);
        // Clamps the volumes read from the file to 0–100; for example, a stored 140 becomes 100.
        settings.Normalize();
        return settings;
    }

    public void Save(AppSettings settings)
    {
        // Normalize changes the caller's own object, so the caller sees the clamped values after
        // saving.
        settings.Normalize();

        // A new ConfigFile is used, so any key not set below is dropped from the written file.
        ConfigFile config = new ConfigFile();
        config.SetValue(c_Section, c_UiScalePresetKey, (int)settings.UiScalePreset);
        config.SetValue(c_Section, c_MasterVolumeKey, settings.MasterVolume);
        config.SetValue(c_Section, c_MusicVolumeKey, settings.MusicVolume);
        config.SetValue(c_Section, c_SfxVolumeKey, settings.SfxVolume);
        config.SetValue(c_Section, c_AmbientVolumeKey, settings.AmbientVolume);
        config.SetValue(c_Section, c_FullscreenKey, settings.Fullscreen);
        config.Save(c_SettingsPath);
    }
}
