/*
 * Compares two level snapshots and builds the list of visual effects to play for the change
 * between them. Detect runs the leak pass and then the surface pass into one shared list, so leak
 * ruptures always come before surface effects. Both passes scan only the grid area the two states
 * have in common. Surface effects mostly fire when a value moves into a different SimulationBands
 * band rather than on any raw change, while ignition and conduction also test raw amounts.
 */
using System.Collections.Generic;
using System.Linq;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class PulseVisualEffectDetector
{
    public static IReadOnlyList<PulseVisualEffect> Detect(LevelState previous, LevelState next)
    {
        List<PulseVisualEffect> effects = new();
        DetectLeaks(previous, next, effects);
        DetectSurface(previous, next, effects);
        return effects;
    }

    static void DetectLeaks(LevelState previous, LevelState next, List<PulseVisualEffect> effects)
    {
        // Leaks are matched by LeakState equality against the unrepaired leaks of the previous
        // state. A leak that was repaired before and is unrepaired now is not in this set, so it
        // ruptures again.
        HashSet<LeakState> previousLeaks = previous.Leaks.Where(leak => !leak.Repaired).ToHashSet();
        foreach (LeakState leak in next.Leaks.Where(leak => !leak.Repaired))
        {
            if (!previousLeaks.Contains(leak))
                effects.Add(new(leak.AccessPosition, EGridVisualEffect.LeakRupture));
        }

        // Underground layers add their own ruptures when a carrier cell switches into Leaking. One
        // position can therefore get several LeakRupture entries, one per carrier plus one from
        // the leak list.
        foreach (GridPosition position in AllSharedPositions(previous, next))
        {
            foreach (ECarrierType carrier in s_Carriers)
            {
                UndergroundCell before = previous.GetUnderground(position, carrier);
                UndergroundCell after = next.GetUnderground(position, carrier);
                if (before.State != EUndergroundState.Leaking && after.State == EUndergroundState.Leaking)
                    effects.Add(new(position, EGridVisualEffect.LeakRupture));
            }
        }
    }

    static void DetectSurface(LevelState previous, LevelState next, List<PulseVisualEffect> effects)
    {
        foreach (GridPosition position in AllSharedPositions(previous, next))
        {
            SurfaceState before = previous.GetSurface(position);
            SurfaceState after = next.GetSurface(position);

            // Comparing bands instead of raw amounts means a change that stays inside one band
            // adds no effect.
            if (SimulationBands.Fuel(after.Fuel) > SimulationBands.Fuel(before.Fuel))
                effects.Add(new(position, EGridVisualEffect.FuelSpread));
            if (SimulationBands.Water(after.Water) > SimulationBands.Water(before.Water))
                effects.Add(new(position, EGridVisualEffect.WaterSpread));
            if (SimulationBands.Electricity(after.Electricity) > SimulationBands.Electricity(before.Electricity))
                effects.Add(new(position, EGridVisualEffect.ElectricitySpread));
            if (SimulationBands.Heat(after.Heat) > SimulationBands.Heat(before.Heat))
                effects.Add(new(position, EGridVisualEffect.HeatIntensify));
            // These are the reverse comparisons, so one cell never gets both WaterSpread and
            // Evaporation in the same pulse.
            if (SimulationBands.Water(before.Water) > SimulationBands.Water(after.Water))
                effects.Add(new(position, EGridVisualEffect.Evaporation));
            if (SimulationBands.Heat(before.Heat) > SimulationBands.Heat(after.Heat))
                effects.Add(new(position, EGridVisualEffect.Quench));
            // Ignition uses raw values: fuel present, no heat before, and any rise in heat. For
            // example, fuel 2, heat 0 to 0.1 ignites even if the heat band stays the same.
            if (before.Fuel > 0 && before.Heat <= 0 && after.Heat > before.Heat)
                effects.Add(new(position, EGridVisualEffect.Ignition));
            // Conduction needs the same band rise as ElectricitySpread plus any water afterwards,
            // so it always comes paired with a spread effect on that cell.
            if (SimulationBands.Electricity(after.Electricity) > SimulationBands.Electricity(before.Electricity) && after.Water > 0)
                effects.Add(new(position, EGridVisualEffect.ElectricalConduction));
        }
    }

    static void AddIncrease(List<PulseVisualEffect> effects, GridPosition position, float before, float after, EGridVisualEffect effect)
    {
        // Only a strict increase counts, so equal values add nothing.
        if (after > before)
            effects.Add(new(position, effect));
    }

    static IEnumerable<GridPosition> AllSharedPositions(LevelState previous, LevelState next)
    {
        // Using the smaller width and height keeps every position valid in both states when their
        // sizes differ. Positions are produced row by row.
        int width = System.Math.Min(previous.Width, next.Width);
        int height = System.Math.Min(previous.Height, next.Height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                yield return new(x, y);
    }

    /// <summary>
    /// These are the underground layers checked at each position for a new leak.
    /// </summary>
    static readonly ECarrierType[] s_Carriers =
    {
        ECarrierType.Fuel,
        ECarrierType.Water,
        ECarrierType.Electricity,
    };
}
