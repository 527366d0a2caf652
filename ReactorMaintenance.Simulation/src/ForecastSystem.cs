/*
 * Runs the level forward on a copy and gathers warnings about coming losses, starvation, failing
 * pipes and hazards. Turn 0 records the current state, and each later turn first advances the copy
 * with the caller's resolveTurn. The run stops at the horizon or as soon as the level is lost, won
 * or ready. The collected forecasts are then de-duplicated and ordered so the soonest appear
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static class ForecastSystem
{
    public static IReadOnlyList<Forecast> Forecast(LevelState level, Func<LevelState, LevelState> resolveTurn)
    {
        var forecasts = new List<Forecast>();
        // The copy gets its own arrays and an empty forecast list, so the caller's level arrays
        // are not shared with the forecast run.
        var current = CopyForForecast(level);

        // The bound is inclusive: with a horizon of 3, turns 0 to 3 are recorded and resolveTurn
        // runs three times, since the check below skips resolving after the last record.
        for (int turn = 0; turn <= Balancing.Current.ForecastHorizon; turn++)
        {
            AddForecasts(forecasts, current, turn);
            // The stop comes after recording, so the terminal or ready turn itself is reported. A
            // Won level stops the run but adds no forecast of its own.
            if (current.Global.LevelState is ELevelState.Lost or ELevelState.Won or ELevelState.Ready)
            {
                break;
            }

            if (turn < Balancing.Current.ForecastHorizon)
            {
                current = resolveTurn(current);
            }
        }

        // Forecasts were added in increasing turn order, and DistinctBy keeps the first one seen,
        // so each kind, position and message pair keeps its earliest turn.
        return forecasts
            .DistinctBy(forecast => (forecast.Kind, forecast.Position, forecast.Message))
            .OrderBy(forecast => forecast.Turns)
            .ThenBy(forecast => forecast.Message)
            .ToArray();
    }

    private static LevelState CopyForForecast(LevelState level)
        => level with
        {
            Terrain = level.Terrain.ToArray(),
            Fuel = level.Fuel.ToArray(),
            Water = level.Water.ToArray(),
            Electricity = level.Electricity.ToArray(),
            Surface = level.Surface.ToArray(),
            Props = level.Props.ToArray(),
            Forecasts = Array.Empty<Forecast>()
        };

    private static void AddForecasts(List<Forecast> forecasts, LevelState level, int turn)
    {
        if (level.Global.LevelState == ELevelState.Lost)
        {
            // The loss is placed at the robot's position and carries the level's status text as
            // its message.
            forecasts.Add(new Forecast(EForecastKind.TerminalLoss, level.Robot.Position, turn, level.Global.Status));
        }

        if (level.Global.LevelState == ELevelState.Ready)
        {
            forecasts.Add(new Forecast(EForecastKind.ReactorReady, null, turn, "REACTOR READY"));
        }

        foreach (GridPosition position in LevelTraversal.AllPositions(level))
        {
            PropState prop = level.GetProp(position);
            if (prop.Type == EPropType.Consumer)
            {
                foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
                {
                    // Each starved carrier gets its own forecast, so one consumer can produce up
                    // to one per carrier.
                    if (prop.ServiceStateFor(carrier) == EConsumerServiceState.Starved)
                    {
                        forecasts.Add(new Forecast(EForecastKind.ConsumerStarved, position, turn, $"{carrier} consumer starved"));
                    }
                }
            }

            foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
            {
                UndergroundCell underground = level.GetUnderground(position, carrier);
                // The threshold is inclusive, so integrity exactly at the leak threshold is
                // already reported.
                if (underground.IsPresent && underground.StructuralIntegrity <= Balancing.Current.StructuralIntegrityLeakThreshold)
                {
                    forecasts.Add(new Forecast(EForecastKind.StructuralIntegrity, position, turn, $"{carrier} structural integrity failing"));
                }
            }

            SurfaceState surface = level.GetSurface(position);
            // A single forecast is added when any of the four surface bands is critical.
            if (SimulationBands.Fuel(surface.Fuel) == EBand.Critical
                || SimulationBands.Water(surface.Water) == EBand.Critical
                || SimulationBands.Electricity(surface.Electricity) == EBand.Critical
                || SimulationBands.Heat(surface.Heat) == EBand.Critical)
            {
                forecasts.Add(new Forecast(EForecastKind.HazardGrowth, position, turn, "Critical hazard"));
            }
        }
    }
}
