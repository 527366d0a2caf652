/*
 * Holds the user's options: a UI scale preset, four volume levels and fullscreen. Normalize pulls
 * stored values back into range, and AppSettingsService runs it after loading and before saving.
 */
using System;

namespace ReactorMaintenance.Godot.Data;

public sealed class AppSettings
{
    /// <summary>
    /// Any int that is not a declared EUiScalePreset value falls back to OneHundred, so a bad
    /// stored number never becomes an undefined enum.
    /// </summary>
    public static EUiScalePreset NormalizeUiScalePreset(int value) =>
        (EUiScalePreset)(Enum.IsDefined(typeof(EUiScalePreset), value) ? value : (int)EUiScalePreset.OneHundred);

    public void Normalize()
    {
        UiScalePreset = NormalizeUiScalePreset((int)UiScalePreset);
        MasterVolume = Math.Clamp(MasterVolume, 0, 100);
        MusicVolume = Math.Clamp(MusicVolume, 0, 100);
        SfxVolume = Math.Clamp(SfxVolume, 0, 100);
        AmbientVolume = Math.Clamp(AmbientVolume, 0, 100);
    }

    public EUiScalePreset UiScalePreset { get; set; } = EUiScalePreset.OneHundred;

    /// <summary>
    /// Reads the preset's numeric value as a percentage; for example, a preset whose value is 150
    /// gives 1.5f.
    /// </summary>
    public float UiScale => (int)UiScalePreset / 100f;

    public double MasterVolume { get; set; } = 75;

    public double MusicVolume { get; set; } = 75;

    public double SfxVolume { get; set; } = 75;

    public double AmbientVolume { get; set; } = 75;

    public bool Fullscreen { get; set; }

}
