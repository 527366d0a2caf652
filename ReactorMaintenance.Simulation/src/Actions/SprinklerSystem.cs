/*
 * Adds water to the surface at the outlets of sprinkler valves. A valve discharges only when an
 * enabled sprinkler control links to it and water underground feeds it. Discharge works on a copy
 * of the surface array and writes it back once.
 */
namespace ReactorMaintenance.Simulation;

internal static class SprinklerSystem
{
    public static LevelState Discharge(LevelState level)
    {
        var surface = level.Surface.ToArray();
        foreach (var position in ActiveFedValvePositions(level))
        {
            var valve = level.GetProp(position);
            var outlet = valve.OutletPosition;
            // Valves without an outlet, or whose outlet is not a floor cell, are skipped.
            if (outlet is null || !level.IsFloor(outlet))
            {
                continue;
            }

            var index = level.Index(outlet);
            // Outlet cells that block water receive nothing.
            if (surface[index].Blocks(ECarrierType.Water))
            {
                continue;
            }

            // Each fed valve adds the per-step amount, clamped. Two valves sharing an outlet add
            // to the same cell.
            surface[index] = surface[index] with
            {
                Water = Balancing.Current.ClampValue(surface[index].Water + Balancing.Current.SprinklerWaterPerStep)
            };
        }

        return level with { Surface = surface };
    }

    internal static IEnumerable<GridPosition> ActiveFedValvePositions(LevelState level)
    {
        foreach (var position in LevelTraversal.AllPositions(level))
        {
            var valve = level.GetProp(position);
            if (valve.Type != EPropType.SprinklerValve || !HasEnabledLinkedControl(level, position))
            {
                continue;
            }

            var underground = level.GetUnderground(position, ECarrierType.Water);
            // A valve counts as fed only when the underground water cell there has positive amount
            // and positive intensity.
            if (underground is not null && underground.Amount > 0f && underground.Intensity > 0f)
            {
                yield return position;
            }
        }
    }

    private static bool HasEnabledLinkedControl(LevelState level, GridPosition valvePosition)
    {
        // Any enabled sprinkler control whose linked position is the valve suffices. The whole
        // level is scanned for each valve.
        return LevelTraversal.AllPositions(level).Any(position =>
        {
            var prop = level.GetProp(position);
            return prop is not null
                && prop.Type == EPropType.SprinklerControl
                && prop.SwitchState == EPropSwitchState.Enabled
                && prop.LinkedPosition == valvePosition;
        });
    }
}
