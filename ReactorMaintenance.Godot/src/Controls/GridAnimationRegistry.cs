/*
 * Maps simulation state to animated sprite sheets: each prop, leak and visual effect gets a
 * descriptor whose image path is built from its type and current state. Props and leaks loop at
 * per-kind speeds, doors use a static image, and effects play once at the shared effect rate. All
 * sheets share one layout, so the private Loop and OneShot helpers fill in the frame grid and
 * callers only choose a path and a speed.
 */
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class GridAnimationRegistry
{
    /// <summary>
    /// Every sheet returned here is read with this layout: four frames in two columns by two rows,
    /// so 2 × 2 = 4 cells.
    /// </summary>
    private const int c_FrameColumns = 2;
    private const int c_FrameCount = 4;
    private const int c_FrameRows = 2;

    public static GridAnimationDescriptor DescriptorFor(PropState prop)
    {
        // The key helpers turn state into path parts; for example, an enabled Flow prop carrying
        // Water maps to flow_water_enabled.png. Prop types not listed return null, so callers must
        // allow for having no descriptor.
        return prop.Type switch {
            EPropType.Flow => Loop($"res://Assets/Grid/Props/flow_{CarrierKey(prop.Carrier)}_{SwitchKey(prop)}.png", 6.0f),
            EPropType.Consumer => Loop($"res://Assets/Grid/Props/consumer_{ConsumerKey(prop)}.png", 6.0f),
            EPropType.Junction => Loop("res://Assets/Grid/Props/junction.png", 5.0f),
            EPropType.Door => GridAnimationDescriptor.Static($"res://Assets/Grid/Props/door_{prop.DoorState.ToString().ToLowerInvariant()}.png", 1),
            EPropType.AllSeeingEyeTerminal => Loop($"res://Assets/Grid/Props/all_seeing_eye_terminal_{(prop.Active ? "active" : "inactive")}.png", 8.0f),
            EPropType.IsolationValve => Loop($"res://Assets/Grid/Props/valve_{CarrierKey(prop.Carrier)}_{(prop.IsOpen ? "open" : "closed")}.png", 6.0f),
            EPropType.SprinklerControl => Loop($"res://Assets/Grid/Props/sprinkler_control_{SwitchKey(prop)}.png", 6.0f),
            EPropType.SprinklerValve => Loop($"res://Assets/Grid/Props/sprinkler_valve_{SwitchKey(prop)}.png", 6.0f),
            EPropType.RemedySupply => Loop($"res://Assets/Grid/Props/remedy_{RemedyKey(prop.RemedyType)}_{(prop.Depleted ? "depleted" : "available")}.png", 5.0f),
            EPropType.ReactorControl => Loop($"res://Assets/Grid/Props/reactor_control_{(prop.Active ? "active" : "inactive")}.png", 5.0f),
            EPropType.Fire => Loop("res://Assets/Grid/Props/fire.png", 8.0f),
            _ => null,
        };
    }

    public static GridAnimationDescriptor DescriptorFor(LeakState leak)
    {
        // Only the carrier picks the leak sheet; for example, a Fuel leak uses leak_fuel.png,
        // looped at 10 frames per second.
        return Loop($"res://Assets/Grid/Leaks/leak_{CarrierKey(leak.Carrier)}.png", 10.0f);
    }

    public static GridAnimationDescriptor DescriptorFor(EGridVisualEffect effect)
    {
        // Effects without their own image fall back to the pulse sheet.
        var path = effect switch {
            EGridVisualEffect.LeakRupture => "res://Assets/Grid/Effects/leak_rupture.png",
            EGridVisualEffect.FuelSpread => "res://Assets/Grid/Effects/fuel_spread.png",
            EGridVisualEffect.WaterSpread => "res://Assets/Grid/Effects/water_spread.png",
            EGridVisualEffect.ElectricitySpread => "res://Assets/Grid/Effects/electricity_spread.png",
            EGridVisualEffect.HeatIntensify => "res://Assets/Grid/Effects/heat_intensify.png",
            EGridVisualEffect.Quench => "res://Assets/Grid/Effects/quench.png",
            EGridVisualEffect.Evaporation => "res://Assets/Grid/Effects/evaporation.png",
            EGridVisualEffect.Ignition => "res://Assets/Grid/Effects/ignition.png",
            EGridVisualEffect.ElectricalConduction => "res://Assets/Grid/Effects/electrical_conduction.png",
            _ => "res://Assets/Grid/Effects/pulse.png",
        };
        // Effects play once instead of looping, at the shared rate from GridPlaybackTiming.
        return OneShot(path, GridPlaybackTiming.EffectFramesPerSecond);
    }

    private static GridAnimationDescriptor Loop(string path, float framesPerSecond)
    {
        return GridAnimationDescriptor.LoopSheet(
            path,
            c_FrameCount,
            c_FrameColumns,
            c_FrameRows,
            framesPerSecond);
    }

    private static GridAnimationDescriptor OneShot(string path, float framesPerSecond)
    {
        return GridAnimationDescriptor.OneShotSheet(
            path,
            c_FrameCount,
            c_FrameColumns,
            c_FrameRows,
            framesPerSecond);
    }

    private static string ConsumerKey(PropState prop)
    {
        // A prop that is not enabled shows as disabled whatever its service state; service states
        // not listed put "unknown" into the path.
        if (!prop.IsEnabled)
            return "disabled";

        return prop.ServiceState switch {
            EConsumerServiceState.Disabled => "disabled",
            EConsumerServiceState.Starved => "starved",
            EConsumerServiceState.Supplied => "supplied",
            EConsumerServiceState.Producing => "producing",
            _ => "unknown",
        };
    }

    private static string SwitchKey(PropState prop)
    {
        return prop.IsEnabled ? "enabled" : "disabled";
    }

    private static string CarrierKey(ECarrierType carrier)
    {
        // Named carriers map to fixed keys; any other carrier uses its lowercased enum name.
        return carrier switch {
            ECarrierType.Fuel => "fuel",
            ECarrierType.Water => "water",
            ECarrierType.Electricity => "electricity",
            _ => carrier.ToString().ToLowerInvariant(),
        };
    }

    private static string RemedyKey(ERemedyType remedy)
    {
        // Remedies get snake_case keys, so HeatShield becomes heat_shield; any other value falls
        // back to its lowercased enum name.
        return remedy switch {
            ERemedyType.FuelNeutralizer => "fuel_neutralizer",
            ERemedyType.WaterNeutralizer => "water_neutralizer",
            ERemedyType.ElectricityNeutralizer => "electricity_neutralizer",
            ERemedyType.HeatShield => "heat_shield",
            _ => remedy.ToString().ToLowerInvariant(),
        };
    }
}
