/*
 * Builds a new LevelState of the given size, with walls around the border and floor inside. Every
 * underground, surface and prop layer starts with a default cell at each index, the robot starts
 * at (1,1), and there are no forecasts. All arrays hold Width*Height cells in the row-major order
 * that LevelStateExtensions.Index expects.
 */
using System.Linq;

namespace ReactorMaintenance.Simulation;

public static class LevelStateFactory
{
    public static LevelState Create(string name, int width, int height)
    {
        // Both dimensions must meet the minimum from Balancing.Current; the starting cell (1,1) is
        // interior floor whenever both sides are at least 3.
        if (width < Balancing.Current.MinimumLevelSize || height < Balancing.Current.MinimumLevelSize)
        {
            throw new System.ArgumentOutOfRangeException(nameof(width), $"Levels must be at least {Balancing.Current.MinimumLevelSize}x{Balancing.Current.MinimumLevelSize}.");
        }

        return new LevelState
        {
            Name = name,
            Width = width,
            Height = height,
            Terrain = CreateTerrain(width, height),
            Fuel = CreateUnderground(width, height),
            Water = CreateUnderground(width, height),
            Electricity = CreateUnderground(width, height),
            Surface = CreateSurface(width, height),
            Props = CreateProps(width, height),
            Robot = new RobotState { Position = new GridPosition(1, 1) },
            Forecasts = System.Array.Empty<Forecast>()
        };
    }

    public static ECellTerrain[] CreateTerrain(int width, int height)
    {
        // Starts all floor and then overwrites the border. On a 4x3 level, all 10 border cells
        // become wall and only (1,1) and (2,1) stay floor.
        ECellTerrain[] terrain = Enumerable.Repeat(ECellTerrain.Floor, width * height).ToArray();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
                {
                    terrain[y * width + x] = ECellTerrain.Wall;
                }
            }
        }

        return terrain;
    }

    public static UndergroundCell[] CreateUnderground(int width, int height)
    {
        // Select creates a separate instance for each cell, so no two indices share one object.
        return Enumerable.Range(0, width * height).Select(_ => new UndergroundCell()).ToArray();
    }

    public static SurfaceState[] CreateSurface(int width, int height)
    {
        return Enumerable.Range(0, width * height).Select(_ => new SurfaceState()).ToArray();
    }

    public static PropState[] CreateProps(int width, int height)
    {
        return Enumerable.Range(0, width * height).Select(_ => new PropState()).ToArray();
    }
}
