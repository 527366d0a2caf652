/*
 * Provides grid helpers for a LevelState: row-major indexing with bounds checks, per-layer cell
 * reads, movement and door rules, leak reachability, power checks, and copy-on-write setters. Each
 * setter copies the affected array with ToArray, writes one cell and returns a new LevelState
 * through a `with` expression, so the input level's arrays are not modified. Movement combines
 * plain orthogonal steps onto open floor with crossings past closed doors, and door blocking
 * depends on which two opposite sides of the door are walls. IsPowered reads the stored
 * electricity layer first and only falls back to running network propagation over the whole level.
 */
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

public static class LevelStateExtensions
{
    /// <summary>
    /// Coordinates are zero-based: valid X is 0 to Width-1 and valid Y is 0 to Height-1.
    /// </summary>
    public static bool InBounds(this LevelState level, GridPosition position)
    {
        return position.X >= 0 && position.Y >= 0 && position.X < level.Width && position.Y < level.Height;
    }

    public static int Index(this LevelState level, GridPosition position)
    {
        if (!level.InBounds(position))
        {
            throw new System.ArgumentOutOfRangeException(nameof(position), $"Position {position.X},{position.Y} is outside {level.Width}x{level.Height}.");
        }

        // Row-major layout: on a 10-wide level, (3,2) maps to 2*10+3 = 23. The bounds check throws
        // rather than letting (10,0) alias (0,1) in the next row.
        return position.Y * level.Width + position.X;
    }

    public static ECellTerrain GetTerrain(this LevelState level, GridPosition position)
    {
        return level.Terrain[level.Index(position)];
    }

    /// <summary>
    /// Goes through Layer, so a carrier outside Fuel, Water and Electricity throws.
    /// </summary>
    public static UndergroundCell GetUnderground(this LevelState level, GridPosition position, ECarrierType carrier)
    {
        return level.Layer(carrier)[level.Index(position)];
    }

    public static SurfaceState GetSurface(this LevelState level, GridPosition position)
    {
        return level.Surface[level.Index(position)];
    }

    public static PropState GetProp(this LevelState level, GridPosition position)
    {
        return level.Props[level.Index(position)];
    }

    public static bool IsFloor(this LevelState level, GridPosition position)
    {
        // Bounds are checked first, so off-grid positions return false instead of throwing from
        // Index.
        return level.InBounds(position) && level.GetTerrain(position) == ECellTerrain.Floor;
    }

    public static bool IsMovementAllowed(this LevelState level, GridPosition origin, GridPosition destination)
    {
        // Builds the full destination set on each call; the destination must be an open orthogonal
        // step or a door crossing.
        return level.MovementDestinations(origin).Contains(destination);
    }

    public static IEnumerable<GridPosition> MovementDestinations(this LevelState level, GridPosition origin)
    {
        // An orthogonal neighbour counts only if it is in-bounds floor without a closed door, so a
        // closed door cell is never itself a destination.
        foreach (GridPosition next in origin.NorthSouthEastWestNeighbors())
        {
            if (level.IsOpenMovementDestination(next))
            {
                yield return next;
            }
        }

        foreach (GridPosition doorCrossing in OpenDoorCrossingDestinations(level, origin))
        {
            yield return doorCrossing;
        }
    }

    public static bool IsClosedDoorEdge(this LevelState level, GridPosition a, GridPosition b)
    {
        // Both orders are checked, so the result does not depend on which endpoint holds the door.
        return DoorBlocksEdge(level, a, b) || DoorBlocksEdge(level, b, a);
    }

    public static IEnumerable<LeakState> ReachableLeaks(this LevelState level, GridPosition robotPosition)
    {
        return level.Leaks.Where(leak => !leak.Repaired && IsLeakReachable(leak, robotPosition));
    }

    public static LeakState? ReachableLeakAt(this LevelState level, GridPosition robotPosition, GridPosition targetPosition)
    {
        // Matches either the access or the underground position; returns null when no reachable
        // leak matches, and the first one in Leaks order when several do.
        return level.ReachableLeaks(robotPosition)
            .FirstOrDefault(leak => leak.AccessPosition == targetPosition || leak.UndergroundPosition == targetPosition);
    }

    public static bool IsPowered(this LevelState level, GridPosition position)
    {
        if (!level.InBounds(position))
        {
            return false;
        }

        // Fast path: the stored electricity layer already shows both a positive amount and a
        // positive intensity.
        UndergroundCell underground = level.GetUnderground(position, ECarrierType.Electricity);
        if (underground is not null && underground.Amount > 0 && underground.Intensity > 0)
        {
            return true;
        }

        // Otherwise the whole network is propagated and the result is read at this position; the
        // propagated level is not returned.
        LevelState propagated = NetworkPropagationSystem.Propagate(level);
        UndergroundCell propagatedUnderground = propagated.GetUnderground(position, ECarrierType.Electricity);
        return propagatedUnderground is not null && propagatedUnderground.Amount > 0 && propagatedUnderground.Intensity > 0;
    }

    /// <summary>Whether the robot stands at an active All-Seeing-Eye terminal that is powered.</summary>
    public static bool HasActivePoweredTerminalAccess(this LevelState level)
    {
        // The terminal may be on the robot's cell or orthogonally next to it (distance 0 or 1);
        // IsPowered is evaluated last, so it runs only for active terminals within range.
        return level.AllPositions().Any(position => level.GetProp(position) is { Type: EPropType.AllSeeingEyeTerminal, Active: true }
            && position.ManhattanDistance(level.Robot.Position) <= 1
            && level.IsPowered(position));
    }

    public static LevelState SetTerrain(this LevelState level, GridPosition position, ECellTerrain terrain)
    {
        ECellTerrain[] terrainArray = level.Terrain.ToArray();
        terrainArray[level.Index(position)] = terrain;
        LevelState next = level with { Terrain = terrainArray };
        // Turning a cell into wall resets its surface and prop to defaults; setting any other
        // terrain keeps them.
        return terrain == ECellTerrain.Wall ? next.ClearFloorOnlyState(position) : next;
    }

    public static LevelState SetUnderground(this LevelState level, GridPosition position, ECarrierType carrier, UndergroundCell cell)
    {
        UndergroundCell[] array = level.Layer(carrier).ToArray();
        array[level.Index(position)] = cell;
        // Uses the same carrier mapping as Layer, so a write lands in the array that later reads
        // use.
        return carrier switch
        {
            ECarrierType.Fuel => level with { Fuel = array },
            ECarrierType.Water => level with { Water = array },
            ECarrierType.Electricity => level with { Electricity = array },
            _ => throw new System.ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
    }

    public static LevelState SetSurface(this LevelState level, GridPosition position, SurfaceState surface)
    {
        SurfaceState[] array = level.Surface.ToArray();
        // Surfaces are stored clamped, so anything read back through GetSurface has passed Clamp.
        array[level.Index(position)] = surface.Clamp();
        return level with { Surface = array };
    }

    public static LevelState SetProp(this LevelState level, GridPosition position, PropState prop)
    {
        PropState[] array = level.Props.ToArray();
        array[level.Index(position)] = prop;
        return level with { Props = array };
    }

    public static LevelState WithRuntimeArrays(
        this LevelState level,
        UndergroundCell[] fuel,
        UndergroundCell[] water,
        UndergroundCell[] electricity,
        SurfaceState[] surface,
        PropState[] props)
    {
        // Assigns the five arrays directly, without copying or length checks; terrain and
        // dimensions are kept, so each array must hold Width*Height cells in the same row-major
        // order.
        return level with
        {
            Fuel = fuel,
            Water = water,
            Electricity = electricity,
            Surface = surface,
            Props = props
        };
    }

    public static IReadOnlyList<UndergroundCell> Layer(this LevelState level, ECarrierType carrier)
    {
        return carrier switch
        {
            ECarrierType.Fuel => level.Fuel,
            ECarrierType.Water => level.Water,
            ECarrierType.Electricity => level.Electricity,
            _ => throw new System.ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
    }

    private static LevelState ClearFloorOnlyState(this LevelState level, GridPosition position)
    {
        // The reset goes through SetSurface and SetProp, so the default surface is clamped as
        // well.
        return level.SetSurface(position, new SurfaceState()).SetProp(position, new PropState());
    }

    private static IEnumerable<GridPosition> OpenDoorCrossingDestinations(LevelState level, GridPosition origin)
    {
        foreach (GridPosition doorPosition in origin.NorthSouthEastWestNeighbors())
        {
            // Only in-bounds floor cells that hold a closed door are candidates.
            if (!level.InBounds(doorPosition)
                || level.GetTerrain(doorPosition) != ECellTerrain.Floor
                || level.GetProp(doorPosition).Type != EPropType.Door
                || level.GetProp(doorPosition).DoorState != EDoorState.Closed)
            {
                continue;
            }

            // These cells around the door decide which axis its walls lie on.
            GridPosition north = new(doorPosition.X, doorPosition.Y - 1);
            GridPosition south = new(doorPosition.X, doorPosition.Y + 1);
            GridPosition west = new(doorPosition.X - 1, doorPosition.Y);
            GridPosition east = new(doorPosition.X + 1, doorPosition.Y);

            // Each branch needs walls on two opposite sides of the door and lands on the cell
            // across the door from the origin, which must itself be an open destination.
            if (IsWall(level, north) && IsWall(level, south) && origin == north)
            {
                GridPosition destination = new(doorPosition.X, doorPosition.Y + 1);
                if (level.IsOpenMovementDestination(destination))
                {
                    yield return destination;
                }
            }
            else if (IsWall(level, north) && IsWall(level, south) && origin == south)
            {
                GridPosition destination = new(doorPosition.X, doorPosition.Y - 1);
                if (level.IsOpenMovementDestination(destination))
                {
                    yield return destination;
                }
            }
            else if (IsWall(level, west) && IsWall(level, east) && origin == west)
            {
                GridPosition destination = new(doorPosition.X + 1, doorPosition.Y);
                if (level.IsOpenMovementDestination(destination))
                {
                    yield return destination;
                }
            }
            else if (IsWall(level, west) && IsWall(level, east) && origin == east)
            {
                GridPosition destination = new(doorPosition.X - 1, doorPosition.Y);
                if (level.IsOpenMovementDestination(destination))
                {
                    yield return destination;
                }
            }
        }
    }

    private static bool IsOpenMovementDestination(this LevelState level, GridPosition destination)
    {
        if (!level.IsFloor(destination))
        {
            return false;
        }

        PropState prop = level.GetProp(destination);
        // A null prop counts as open; only a closed door blocks.
        return prop is null || prop.Type != EPropType.Door || prop.DoorState != EDoorState.Closed;
    }

    private static bool DoorBlocksEdge(LevelState level, GridPosition doorPosition, GridPosition neighbor)
    {
        if (!level.InBounds(doorPosition) || !level.InBounds(neighbor))
        {
            return false;
        }

        PropState prop = level.GetProp(doorPosition);
        // Only a closed door that is orthogonally adjacent to the neighbour can block the edge.
        if (prop is null || prop.Type != EPropType.Door || prop.DoorState != EDoorState.Closed || doorPosition.ManhattanDistance(neighbor) != 1)
        {
            return false;
        }

        GridPosition north = new(doorPosition.X, doorPosition.Y - 1);
        GridPosition south = new(doorPosition.X, doorPosition.Y + 1);
        GridPosition west = new(doorPosition.X - 1, doorPosition.Y);
        GridPosition east = new(doorPosition.X + 1, doorPosition.Y);

        // With walls north and south, the door blocks its same-row edges: a door at (5,3) blocks
        // (4,3) and (6,3).
        if (IsWall(level, north) && IsWall(level, south))
        {
            return neighbor.Y == doorPosition.Y;
        }

        // With walls west and east, the door blocks its same-column edges instead.
        if (IsWall(level, west) && IsWall(level, east))
        {
            return neighbor.X == doorPosition.X;
        }

        // A closed door with no wall pair on either axis blocks no edge.
        return false;
    }

    private static bool IsWall(LevelState level, GridPosition position)
    {
        // Off-grid positions are not treated as walls.
        return level.InBounds(position) && level.GetTerrain(position) == ECellTerrain.Wall;
    }

    private static bool IsLeakReachable(LeakState leak, GridPosition robotPosition)
    {
        // Electricity leaks need the robot on the access cell or orthogonally next to the
        // underground cell. Other carriers count from the access cell or any orthogonal neighbour
        // of it: fuel access at (4,4) is reachable from (4,5) but not from (5,5).
        return leak.Carrier == ECarrierType.Electricity
            ? leak.AccessPosition == robotPosition || leak.UndergroundPosition.ManhattanDistance(robotPosition) == 1
            : leak.AccessPosition.ManhattanDistance(robotPosition) <= 1;
    }
}
