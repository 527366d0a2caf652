/*
 * Yields every grid position of a level row by row, with y outer and x inner, matching the
 * row-major order of the text grids.
 */
using System.Collections.Generic;

namespace ReactorMaintenance.Simulation;

/// <summary>Internal helpers for walking a level's grid.</summary>
internal static class LevelTraversal
{
    public static IEnumerable<GridPosition> AllPositions(this LevelState level)
    {
        for (var y = 0; y < level.Height; y++)
        {
            for (var x = 0; x < level.Width; x++)
            {
                yield return new GridPosition(x, y);
            }
        }
    }
}
