/*
 * Lowers amount and intensity across pipe networks that lose pressure to leaks and, for water, to
 * active fed sprinkler valves. The carriers are handled in turn, each working on the level
 * returned for the one before. For a carrier, each drain point gets a deduction proportional to
 * its own cell's values. That deduction is subtracted from every cell reachable through
 * flow-carrying cells without crossing a closed isolation valve of that carrier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static class NetworkPressureDebtSystem
{
    public static LevelState Apply(LevelState level)
    {
        LevelState current = level;
        foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
        {
            current = ApplyCarrier(current, carrier);
        }

        return current;
    }

    private static LevelState ApplyCarrier(LevelState level, ECarrierType carrier)
    {
        // Deductions go into this copy, while DrainPositions reads the unmodified level, so every
        // drain is sized from pre-drain values. Branches reached from several drains are reduced
        // once per drain.
        UndergroundCell[] layer = level.Layer(carrier).ToArray();
        foreach ((GridPosition origin, float deltaAmount, float deltaIntensity) in DrainPositions(level, carrier))
        {
            foreach (GridPosition position in ConnectedBranch(level, origin, carrier))
            {
                int index = level.Index(position);
                // For example, with a factor of 0.1 and a leaking cell of amount 5, each connected
                // cell loses 0.5 amount, clamped to the balancing range.
                layer[index] = layer[index] with
                {
                    Amount = Balancing.Current.ClampValue(layer[index].Amount - deltaAmount),
                    Intensity = Balancing.Current.ClampValue(layer[index].Intensity - deltaIntensity)
                };
            }
        }

        return carrier switch
        {
            ECarrierType.Fuel => level with { Fuel = layer },
            ECarrierType.Water => level with { Water = layer },
            ECarrierType.Electricity => level with { Electricity = layer },
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
    }

    private static IEnumerable<(GridPosition Position, float Amount, float Intensity)> DrainPositions(LevelState level, ECarrierType carrier)
    {
        foreach (LeakState leak in level.Leaks.Where(leak => !leak.Repaired && leak.Carrier == carrier))
        {
            UndergroundCell? underground = level.GetUnderground(leak.UndergroundPosition, carrier);
            if (underground is null || underground.State != EUndergroundState.Leaking || underground.Amount <= 0f || underground.Intensity <= 0f)
            {
                continue;
            }

            float deltaAmount = underground.Amount * Balancing.Current.LeakPressureDebtFactor;
            float deltaIntensity = underground.Intensity * Balancing.Current.LeakPressureDebtFactor;
            // Drains that would remove nothing, such as when a factor is zero, are skipped.
            if (deltaAmount > 0f && deltaIntensity > 0f)
            {
                yield return (leak.UndergroundPosition, deltaAmount, deltaIntensity);
            }
        }

        // Only water networks lose pressure to sprinkler valves.
        if (carrier != ECarrierType.Water)
        {
            yield break;
        }

        foreach (GridPosition valvePosition in SprinklerSystem.ActiveFedValvePositions(level))
        {
            UndergroundCell underground = level.GetUnderground(valvePosition, carrier);
            float deltaAmount = underground.Amount * Balancing.Current.SprinklerPressureDebtFactor;
            float deltaIntensity = underground.Intensity * Balancing.Current.SprinklerPressureDebtFactor;
            if (deltaAmount > 0f && deltaIntensity > 0f)
            {
                yield return (valvePosition, deltaAmount, deltaIntensity);
            }
        }
    }

    /// <summary>
    /// Breadth-first walk over north, south, east and west neighbours. The start is placed in the
    /// visited set at once and is never yielded itself.
    /// </summary>
    private static IEnumerable<GridPosition> ConnectedBranch(LevelState level, GridPosition start, ECarrierType carrier)
    {
        var visited = new HashSet<GridPosition> { start };
        var queue = new Queue<GridPosition>();
        queue.Enqueue(start);

        while (queue.Count > 0)
        {
            GridPosition position = queue.Dequeue();
            foreach (GridPosition neighbour in position.NorthSouthEastWestNeighbors().Where(level.InBounds))
            {
                // A neighbour is marked visited before being tested, so one rejected as dry or
                // behind a closed valve is not reconsidered from another direction.
                if (!visited.Add(neighbour) || !level.GetUnderground(neighbour, carrier).CarriesFlow || IsClosedValveBoundary(level, position, neighbour, carrier))
                {
                    continue;
                }

                queue.Enqueue(neighbour);
                yield return neighbour;
            }
        }
    }

    /// <summary>
    /// A step is blocked if either end is a closed valve, so a closed valve cell is never entered
    /// and nothing is reached past one.
    /// </summary>
    private static bool IsClosedValveBoundary(LevelState level, GridPosition from, GridPosition to, ECarrierType carrier)
        => IsClosedValve(level, from, carrier) || IsClosedValve(level, to, carrier);

    /// <summary>
    /// A valve is closed only when it is an isolation valve for this same carrier and is disabled.
    /// </summary>
    private static bool IsClosedValve(LevelState level, GridPosition position, ECarrierType carrier)
    {
        PropState? prop = level.GetProp(position);
        return prop is not null
            && prop.Type == EPropType.IsolationValve
            && prop.Carrier == carrier
            && prop.SwitchState == EPropSwitchState.Disabled;
    }
}
