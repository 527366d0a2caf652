/*
 * Provides extensions on SurfaceState for clamping, per-carrier blocking and robot safety checks,
 * each reading its limits from Balancing.Current.
 */
using System;

namespace ReactorMaintenance.Simulation;

public static class SurfaceStateExtensions
{
    /// <summary>
    /// Carrier and heat values go through ClampValue, while block-turn counters are only floored at
    /// zero, so -2 becomes 0 and 3 stays 3.
    /// </summary>
    public static SurfaceState Clamp(this SurfaceState surface)
    {
        Balancing balancing = Balancing.Current;
        return surface with
        {
            Fuel = balancing.ClampValue(surface.Fuel),
            Water = balancing.ClampValue(surface.Water),
            Electricity = balancing.ClampValue(surface.Electricity),
            Heat = balancing.ClampValue(surface.Heat),
            FuelBlockTurns = Math.Max(0, surface.FuelBlockTurns),
            WaterBlockTurns = Math.Max(0, surface.WaterBlockTurns),
            ElectricityBlockTurns = Math.Max(0, surface.ElectricityBlockTurns)
        };
    }

    /// <summary>
    /// A carrier is blocked while its counter is above zero.
    /// </summary>
    public static bool Blocks(this SurfaceState surface, ECarrierType carrier)
        => carrier switch
        {
            ECarrierType.Fuel => surface.FuelBlockTurns > 0,
            ECarrierType.Water => surface.WaterBlockTurns > 0,
            ECarrierType.Electricity => surface.ElectricityBlockTurns > 0,
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };

    /// <summary>
    /// Heat and electricity thresholds are inclusive, while the wet-electric check below uses
    /// strict comparisons.
    /// </summary>
    public static bool IsUnsafe(this SurfaceState surface)
        => surface.Heat >= Balancing.Current.RobotHeatSafetyThreshold
            || surface.Electricity >= Balancing.Current.RobotElectricitySafetyThreshold
            || surface.IsWetElectricUnsafe();

    /// <summary>
    /// Water and electricity must both exceed their safe levels for the cell to count as
    /// wet-electric unsafe.
    /// </summary>
    public static bool IsWetElectricUnsafe(this SurfaceState surface)
        => surface.Water > Balancing.Current.WaterSafe && surface.Electricity > Balancing.Current.ElectricitySafe;
}
