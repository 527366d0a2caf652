/*
 * Lists UI scale presets whose values are the scale in percent.
 */
namespace ReactorMaintenance.Godot.Data;

public enum EUiScalePreset
{
	SeventyFive = 75,
	OneHundred = 100,
	OneTwentyFive = 125,
	OneFifty = 150,
}
