/*
 * Works out which requirement indicators a grid cell shows from the level's simulation state, and
 * maps each indicator to its texture. StatesFor always starts the list with Blank and then adds
 * indicators by prop type: consumers report disabled service and starved carriers, doors and
 * terminals report missing power, flow-type props report being disabled, and reactor controls
 * report either readiness or each carrier their reactor still lacks. Positions outside the grid
 * get only Blank.
 */
using System.Collections.Generic;
using System.Linq;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class PropRequirementIndicatorSemantics
{
    /// <summary>
    /// Shared result for every out-of-bounds position, so that case allocates nothing.
    /// </summary>
    private static readonly IReadOnlyList<EPropRequirementIndicatorState> c_BlankStates =
        new[] { EPropRequirementIndicatorState.Blank };

    public static IReadOnlyList<EPropRequirementIndicatorState> StatesFor(LevelState level, GridPosition position)
    {
        if (!level.InBounds(position)) return c_BlankStates;

        var prop = level.GetProp(position);
        // Blank is always first, so a cell with no missing requirement still yields a one-element
        // list. Other indicators follow in the order the checks below add them.
        var states = new List<EPropRequirementIndicatorState> { EPropRequirementIndicatorState.Blank };
        AddStatesFor(level, position, prop, states);

        return states;
    }

    /// <summary>
    /// Blank and any other unlisted state map to null, so callers must handle a missing texture.
    /// </summary>
    public static string TexturePathFor(EPropRequirementIndicatorState state) => state switch
    {
        EPropRequirementIndicatorState.MissingElectricity => "res://Assets/Grid/Indicators/missing_electricity.png",
        EPropRequirementIndicatorState.MissingFuel => "res://Assets/Grid/Indicators/missing_fuel.png",
        EPropRequirementIndicatorState.MissingWater => "res://Assets/Grid/Indicators/missing_water.png",
        EPropRequirementIndicatorState.Inoperative => "res://Assets/Grid/Indicators/inoperative.png",
        EPropRequirementIndicatorState.Ready => "res://Assets/Grid/Indicators/ready.png",
        _ => null
    };

    private static void AddStatesFor(
        LevelState level,
        GridPosition position,
        PropState prop,
        List<EPropRequirementIndicatorState> states)
    {
        // Prop types not listed here add nothing beyond Blank.
        switch (prop.Type)
        {
            case EPropType.Consumer:
                AddConsumerStates(prop, states);
                break;
            case EPropType.Door:
            case EPropType.AllSeeingEyeTerminal:
                if (!level.IsPowered(position)) states.Add(EPropRequirementIndicatorState.MissingElectricity);
                break;
            case EPropType.ReactorControl:
                AddReactorControlStates(level, position, prop, states);
                break;
            case EPropType.Flow:
            case EPropType.IsolationValve:
            case EPropType.SprinklerControl:
                if (!prop.IsEnabled) states.Add(EPropRequirementIndicatorState.Inoperative);
                break;
        }
    }

    private static void AddConsumerStates(PropState prop, List<EPropRequirementIndicatorState> states)
    {
        // A disabled consumer gets Inoperative and can still get missing-carrier indicators as
        // well, always in the order fuel, water, electricity.
        if (prop.ServiceState == EConsumerServiceState.Disabled) states.Add(EPropRequirementIndicatorState.Inoperative);
        AddCarrierState(prop.FuelServiceState, EPropRequirementIndicatorState.MissingFuel, states);
        AddCarrierState(prop.WaterServiceState, EPropRequirementIndicatorState.MissingWater, states);
        AddCarrierState(prop.ElectricityServiceState, EPropRequirementIndicatorState.MissingElectricity, states);
    }

    private static void AddCarrierState(
        EConsumerServiceState serviceState,
        EPropRequirementIndicatorState state,
        List<EPropRequirementIndicatorState> states)
    {
        // Only Starved counts as missing; Producing, Disabled or any other service state adds
        // nothing.
        if (serviceState == EConsumerServiceState.Starved) states.Add(state);
    }

    private static void AddReactorControlStates(
        LevelState level,
        GridPosition position,
        PropState prop,
        List<EPropRequirementIndicatorState> states)
    {
        // The control must match both the reactor id and the reactor's exact control position. A
        // control with no matching reactor shows Inoperative.
        var reactor = level.Reactors.FirstOrDefault(reactor =>
            reactor.ReactorId == prop.ReactorId && reactor.ControlPosition == position);
        if (reactor is null)
        {
            states.Add(EPropRequirementIndicatorState.Inoperative);
            return;
        }

        // A ready reactor shows only Ready and skips all carrier checks.
        if (reactor.Ready)
        {
            states.Add(EPropRequirementIndicatorState.Ready);
            return;
        }

        AddReactorCarrierState(level, position, ECarrierType.Fuel, level.RequiredFuelConsumers,
            EPropRequirementIndicatorState.MissingFuel, states);
        AddReactorCarrierState(level, position, ECarrierType.Water, level.RequiredWaterConsumers,
            EPropRequirementIndicatorState.MissingWater, states);
        AddReactorCarrierState(level, position, ECarrierType.Electricity, level.RequiredElectricityConsumers,
            EPropRequirementIndicatorState.MissingElectricity, states);
    }

    private static void AddReactorCarrierState(
        LevelState level,
        GridPosition position,
        ECarrierType carrier,
        int requiredConsumers,
        EPropRequirementIndicatorState state,
        List<EPropRequirementIndicatorState> states)
    {
        var cell = level.GetUnderground(position, carrier);
        // A carrier is flagged when the underground cell at the control is present but below the
        // balancing amount or intensity, or when too few consumers produce that carrier; a missing
        // cell alone does not flag it. Example: with a required amount of 10 and a present cell
        // holding 6, the flag is added even when enough consumers produce.
        if ((cell.IsPresent &&
             (cell.Amount < Balancing.Current.ReactorRequiredAmount ||
              cell.Intensity < Balancing.Current.ReactorRequiredIntensity)) ||
            ProducingConsumerCount(level, carrier) < requiredConsumers)
            states.Add(state);
    }

    /// <summary>
    /// Scans the whole grid on each call, so one reactor control can cost up to three full scans.
    /// Only Consumer props whose service state for this carrier is Producing are counted, and empty
    /// cells are skipped.
    /// </summary>
    private static int ProducingConsumerCount(LevelState level, ECarrierType carrier)
    {
        int count = 0;
        for (var y = 0; y < level.Height; y++)
        for (var x = 0; x < level.Width; x++)
        {
            var position = new GridPosition(x, y);
            var prop = level.GetProp(position);
            if (prop is not null &&
                prop.Type == EPropType.Consumer &&
                prop.ServiceStateFor(carrier) == EConsumerServiceState.Producing)
                count++;
        }

        return count;
    }
}
