/*
 * Rebuilds each carrier's underground flow from enabled Flow props. The level's transient flow is
 * cleared first, and then each carrier builds on the result of the previous one. For a carrier,
 * sources are enabled Flow props of that carrier sitting on cells that carry flow. Valid junctions
 * for that carrier are indexed by position. Each source is passed to ApplySourceFlow together with
 * a copy of the layer and the junction map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static partial class NetworkPropagationSystem
{
    public static LevelState Propagate(LevelState level)
    {
        LevelState current = LevelRuntimeStateNormalizer.ClearTransientFlow(level);
        foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
        {
            current = PropagateCarrier(current, carrier);
        }

        return current;
    }

    private static LevelState PropagateCarrier(LevelState level, ECarrierType carrier)
    {
        UndergroundCell[] layer = level.Layer(carrier).ToArray();
        GridPosition[] sources = LevelTraversal.AllPositions(level)
            .Where(position =>
            {
                PropState? prop = level.GetProp(position);
                return prop?.Type == EPropType.Flow
                    && prop.SwitchState == EPropSwitchState.Enabled
                    && prop.Carrier == carrier
                    && level.GetUnderground(position, carrier).CarriesFlow;
            })
            .ToArray();

        // ToDictionary throws if two valid junctions of this carrier share a position.
        Dictionary<GridPosition, JunctionFlow> junctions = JunctionFlowAnalyzer.Analyze(level)
            .Where(junction => junction.IsValid && junction.Carrier == carrier)
            .ToDictionary(junction => junction.Position);

        foreach (GridPosition source in sources)
        {
            ApplySourceFlow(level, layer, source, carrier, junctions);
        }

        return carrier switch
        {
            ECarrierType.Fuel => level with { Fuel = layer },
            ECarrierType.Water => level with { Water = layer },
            ECarrierType.Electricity => level with { Electricity = layer },
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
    }

    /// <summary>
    /// A closed valve on either end of a step counts as a boundary.
    /// </summary>
    private static bool IsClosedValveBoundary(LevelState level, GridPosition from, GridPosition to, ECarrierType carrier)
        => IsClosedValve(level, from, carrier) || IsClosedValve(level, to, carrier);

    /// <summary>
    /// Closed means an isolation valve for this carrier in the disabled state.
    /// </summary>
    private static bool IsClosedValve(LevelState level, GridPosition position, ECarrierType carrier)
    {
        PropState? prop = level.GetProp(position);
        return prop is not null
            && prop.Type == EPropType.IsolationValve
            && prop.Carrier == carrier
            && prop.SwitchState == EPropSwitchState.Disabled;
    }

    /// <summary>
    /// A step leaving a cell that is not a junction keeps full weight (1, 1). A step leaving a
    /// junction uses that junction's weight toward the target for both amount and intensity, so a
    /// weight of 0.5 gives (0.5, 0.5).
    /// </summary>
    private static (float AmountWeight, float IntensityWeight) BranchWeights(GridPosition from, GridPosition to, IReadOnlyDictionary<GridPosition, JunctionFlow> junctions)
    {
        if (!junctions.TryGetValue(from, out JunctionFlow junction))
        {
            return (1f, 1f);
        }

        float weight = junction.WeightFor(to);
        return (weight, weight);
    }
}
