/*
 * Enums naming how grid animations play back, which visual effect a grid overlay shows and what a
 * prop requirement indicator displays, plus shared timing constants.
 */
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public enum EGridAnimationPlayback
{
	Static,
	Loop,
	OneShot,
}

public enum EGridVisualEffect
{
	LeakRupture,
	FuelSpread,
	WaterSpread,
	ElectricitySpread,
	HeatIntensify,
	Quench,
	Evaporation,
	Ignition,
	ElectricalConduction,
}

public enum EPropRequirementIndicatorState
{
	Blank,
	MissingElectricity,
	MissingFuel,
	MissingWater,
	Inoperative,
	Ready,
}

/// <summary>Shared animation timing for grid overlays and prop indicators.</summary>
public static class GridPlaybackTiming
{
	/// <summary>
	/// At 8 frames per second, a 16-frame effect runs two seconds.
	/// </summary>
	public const float EffectFramesPerSecond = 8.0f;
	public const float PropRequirementIndicatorSeconds = 0.65f;
	public const double PulsePlaybackStepSeconds = 0.25;
}
