/*
 * Derives the level's overall state and handles activation of a reactor control, which wins the
 * level. DeriveState first recomputes each reactor's Ready flag. It then picks Ready, Lost,
 * Critical, Caution or Stable in that priority, while leaving Won and Lost levels unchanged.
 * Activate reads the stored Ready flag, so it depends on an earlier DeriveState call.
 */
namespace ReactorMaintenance.Simulation;

internal static class ReactorSystem
{
    public static LevelState Activate(LevelState level)
    {
        // The robot's own cell is treated as the control position.
        return Activate(level, level.Robot.Position);
    }

    public static LevelState Activate(LevelState level, GridPosition controlPosition)
    {
        var reactorIndex = level.Reactors.ToList().FindIndex(reactor => reactor.ControlPosition == controlPosition);
        if (reactorIndex < 0)
        {
            return Refuse(level, "NO REACTOR CONTROL");
        }

        var reactor = level.Reactors[reactorIndex];
        // The stored flag is used as is. Readiness is not recomputed here.
        if (!reactor.Ready)
        {
            return Refuse(level, "REACTOR NOT READY");
        }

        // The reactor array is copied before the activated entry is written.
        var reactors = level.Reactors.ToArray();
        reactors[reactorIndex] = reactor with { Activated = true };
        return level with
        {
            Reactors = reactors,
            Global = level.Global with
            {
                LevelState = ELevelState.Won,
                Status = "REACTOR ONLINE"
            }
        };
    }

    public static LevelState DeriveState(LevelState level)
    {
        // Won and Lost are final, so later calls keep the reactor flags and status as they are.
        if (level.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return level;
        }

        var reactors = level.Reactors.Select(reactor => reactor with { Ready = IsReady(level, reactor) }).ToArray();
        // A ready reactor takes precedence over the heat loss check below in the same call.
        if (reactors.Any(reactor => reactor.Ready))
        {
            return level with { Reactors = reactors, Global = level.Global with { LevelState = ELevelState.Ready, Status = "REACTOR READY" } };
        }

        // Only floor cells count, relying on Surface and Terrain sharing the same index order.
        // With no floor cells, the maximum is 0.
        var maxHeat = level.Surface
            .Where((_, index) => level.Terrain[index] == ECellTerrain.Floor)
            .Select(surface => surface.Heat)
            .DefaultIfEmpty(0f)
            .Max();
        // Reaching the threshold exactly already loses the level.
        if (maxHeat >= Balancing.Current.TerminalHeat)
        {
            return level with
            {
                Reactors = reactors,
                Global = level.Global with
                {
                    LevelState = ELevelState.Lost,
                    TerminalLoss = true,
                    Status = "REACTOR HEAT TERMINAL"
                }
            };
        }

        // Unlike the heat maximum, this scans every surface cell, floor or not.
        var anyCritical = level.Surface.Any(surface => SimulationBands.Fuel(surface.Fuel) == EBand.Critical
            || SimulationBands.Water(surface.Water) == EBand.Critical
            || SimulationBands.Electricity(surface.Electricity) == EBand.Critical
            || SimulationBands.Heat(surface.Heat) == EBand.Critical);
        var consumersSatisfied = !anyCritical && HasRequiredConsumers(level) && !level.Props.Any(prop => prop.Type == EPropType.Consumer && HasConsumerTrouble(prop));
        // For example, with no critical band, all required consumers producing and one unrepaired
        // leak, the state is Caution. With no unrepaired leaks, it would be Stable.
        var isRecoverable = !consumersSatisfied || level.Leaks.Any(leak => !leak.Repaired);
        var nextState = anyCritical ? ELevelState.Critical : isRecoverable ? ELevelState.Caution : ELevelState.Stable;
        // The status text is the state's name in upper case, such as CAUTION.
        return level with
        {
            Reactors = reactors,
            Global = level.Global with
            {
                LevelState = nextState,
                Status = nextState.ToString().ToUpperInvariant()
            }
        };
    }

    private static bool IsReady(LevelState level, ReactorState reactor)
    {
        // Beyond the feeds and consumer counts, the control cell itself must be below the terminal
        // heat.
        return ReactorFeedsPresentAndProducing(level, reactor.ControlPosition)
            && ProducingConsumerCount(level, ECarrierType.Fuel) >= level.RequiredFuelConsumers
            && ProducingConsumerCount(level, ECarrierType.Water) >= level.RequiredWaterConsumers
            && ProducingConsumerCount(level, ECarrierType.Electricity) >= level.RequiredElectricityConsumers
            && level.GetSurface(reactor.ControlPosition).Heat < Balancing.Current.TerminalHeat;
    }

    private static bool ReactorFeedsPresentAndProducing(LevelState level, GridPosition position)
    {
        foreach (var carrier in Enum.GetValues<ECarrierType>())
        {
            var cell = level.GetUnderground(position, carrier);
            // Carriers absent at the control cell are skipped. Each present one needs both amount
            // and intensity at or above the reactor thresholds.
            if (cell.IsPresent && (cell.Amount < Balancing.Current.ReactorRequiredAmount || cell.Intensity < Balancing.Current.ReactorRequiredIntensity))
            {
                return false;
            }
        }

        return true;
    }

    private static int ProducingConsumerCount(LevelState level, ECarrierType carrier)
    {
        // Every position in the level is scanned for consumers producing the given carrier.
        return LevelTraversal.AllPositions(level).Count(position =>
        {
            var prop = level.GetProp(position);
            return prop is not null && prop.Type == EPropType.Consumer && prop.ServiceStateFor(carrier) == EConsumerServiceState.Producing;
        });
    }

    private static bool HasRequiredConsumers(LevelState level)
    {
        return ProducingConsumerCount(level, ECarrierType.Fuel) >= level.RequiredFuelConsumers
            && ProducingConsumerCount(level, ECarrierType.Water) >= level.RequiredWaterConsumers
            && ProducingConsumerCount(level, ECarrierType.Electricity) >= level.RequiredElectricityConsumers;
    }

    /// <summary>
    /// A consumer starved of any one carrier counts as trouble.
    /// </summary>
    private static bool HasConsumerTrouble(PropState prop)
    {
        return prop.FuelServiceState is EConsumerServiceState.Starved
            || prop.WaterServiceState is EConsumerServiceState.Starved
            || prop.ElectricityServiceState is EConsumerServiceState.Starved;
    }

    private static LevelState Refuse(LevelState level, string message)
    {
        return level with { Global = level.Global with { Status = message } };
    }
}
