/*
 * Recomputes each consumer prop's per-carrier and overall service state and returns a level with
 * the updated props. Props are copied first, so the input level's array is left untouched. For
 * each consumer, the fuel, water and electricity underground cells at its own position are
 * checked. A disabled consumer reports Disabled for every carrier present there, while an enabled
 * one reports Producing or Starved against the balancing thresholds. The three results are then
 * folded into one overall state by Aggregate.
 */
using System;
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static class ConsumerSystem
{
    public static LevelState Resolve(LevelState level)
    {
        PropState[] props = level.Props.ToArray();
        foreach (GridPosition position in LevelTraversal.AllPositions(level))
        {
            int index = level.Index(position);
            PropState prop = props[index];
            if (prop.Type != EPropType.Consumer) continue;

            if (prop.SwitchState == EPropSwitchState.Disabled)
            {
                var fuelDisabled = DisabledServiceStateFor(level, position, ECarrierType.Fuel);
                var waterDisabled = DisabledServiceStateFor(level, position, ECarrierType.Water);
                var electricityDisabled = DisabledServiceStateFor(level, position, ECarrierType.Electricity);
                props[index] = prop with
                {
                    ServiceState = Aggregate(fuelDisabled, waterDisabled, electricityDisabled),
                    FuelServiceState = fuelDisabled,
                    WaterServiceState = waterDisabled,
                    ElectricityServiceState = electricityDisabled
                };
                // Skipping here keeps a disabled consumer from being judged Starved or Producing
                // by the threshold check below.
                continue;
            }

            var fuelState = ServiceStateFor(level, position, ECarrierType.Fuel);
            var waterState = ServiceStateFor(level, position, ECarrierType.Water);
            var electricityState = ServiceStateFor(level, position, ECarrierType.Electricity);
            props[index] = prop with
            {
                ServiceState = Aggregate(fuelState, waterState, electricityState),
                FuelServiceState = fuelState,
                WaterServiceState = waterState,
                ElectricityServiceState = electricityState
            };
        }

        return level with { Props = props };
    }

    private static EConsumerServiceState ServiceStateFor(LevelState level, GridPosition position, ECarrierType carrier)
    {
        UndergroundCell underground = level.GetUnderground(position, carrier);
        // A missing cell yields Unknown, which Aggregate ignores, so a consumer with no pipe for a
        // carrier is not starved by it.
        if (!underground.IsPresent) return EConsumerServiceState.Unknown;

        // Both thresholds must be met: a cell that meets the amount threshold but falls below the
        // intensity threshold is still Starved.
        return underground.Amount >= Balancing.Current.ConsumerRequiredAmount && underground.Intensity >= Balancing.Current.ConsumerRequiredIntensity
            ? EConsumerServiceState.Producing
            : EConsumerServiceState.Starved;
    }

    private static EConsumerServiceState DisabledServiceStateFor(LevelState level, GridPosition position, ECarrierType carrier)
        => level.GetUnderground(position, carrier).IsPresent
            ? EConsumerServiceState.Disabled
            : EConsumerServiceState.Unknown;

    /// <summary>
    /// Unknown entries are ignored, then priority is Starved, then Disabled, then Producing. For
    /// example (Producing, Unknown, Starved) gives Starved, (Disabled, Producing, Unknown) gives
    /// Disabled, and all Unknown gives Unknown.
    /// </summary>
    private static EConsumerServiceState Aggregate(params EConsumerServiceState[] states)
    {
        EConsumerServiceState[] meaningful = states
            .Where(state => state != EConsumerServiceState.Unknown)
            .ToArray();
        if (meaningful.Length == 0) return EConsumerServiceState.Unknown;
        if (meaningful.Any(state => state == EConsumerServiceState.Starved)) return EConsumerServiceState.Starved;
        if (meaningful.Any(state => state == EConsumerServiceState.Disabled)) return EConsumerServiceState.Disabled;
        return EConsumerServiceState.Producing;
    }
}
