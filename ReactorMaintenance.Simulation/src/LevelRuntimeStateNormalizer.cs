/*
 * Copies a level so that every fuel, water and electricity cell has Amount and Intensity set to
 * zero, while surface and props are copied into new arrays unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

public static class LevelRuntimeStateNormalizer
{
    public static LevelState ClearTransientFlow(LevelState level)
    {
        return level.WithRuntimeArrays(
            ClearTransientFlow(level.Fuel),
            ClearTransientFlow(level.Water),
            ClearTransientFlow(level.Electricity),
            level.Surface.ToArray(),
            level.Props.ToArray());
    }

    private static UndergroundCell[] ClearTransientFlow(IReadOnlyList<UndergroundCell> layer)
    {
        // The with expression copies each cell and keeps all its other fields.
        return layer.Select(cell => cell with { Amount = 0, Intensity = 0 }).ToArray();
    }
}
