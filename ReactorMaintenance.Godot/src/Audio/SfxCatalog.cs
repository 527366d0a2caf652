/*
 * Maps each sound ID to the Godot resource path of its audio file, and maps each grid
 * visual-effect kind to the sound ID that plays for it. The paths are hard-coded strings grouped
 * by folder (Ui, Grid, Game, Props), and each entry spells out its own .ogg or .mp3 extension.
 * Nothing is derived from the enum name. AllIds lists every enum value, so code that walks AllIds
 * through PathFor will throw as soon as an ID has no case in the switch. Both lookups throw
 * ArgumentOutOfRangeException for any value they do not list.
 */
using System;
using System.Collections.Generic;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Audio;

/// <summary>
/// Resource path per <see cref="SfxId"/>. Every new SFX gets a new <see cref="SfxId"/> value and a
/// line here.
/// </summary>
public static class SfxCatalog
{
    /// <summary>
    /// Every SfxId value, in declaration order.
    /// </summary>
    public static IReadOnlyList<SfxId> AllIds { get; } = Enum.GetValues<SfxId>();

    public static string PathFor(SfxId id)
    {
        switch (id)
        {
            // Sounds for menus and overlays live under Ui, including the three Ase* entries.
            case SfxId.ButtonHover:
                return "res://Assets/Sfx/Ui/button_hover.ogg";
            case SfxId.ButtonPress:
                return "res://Assets/Sfx/Ui/button_press.ogg";
            case SfxId.ButtonDisabled:
                return "res://Assets/Sfx/Ui/button_disabled.ogg";
            case SfxId.OverlayOpen:
                return "res://Assets/Sfx/Ui/overlay_open.mp3";
            case SfxId.OverlayClose:
                return "res://Assets/Sfx/Ui/overlay_close.mp3";
            case SfxId.ScreenTransition:
                return "res://Assets/Sfx/Ui/screen_transition.mp3";
            case SfxId.TabSwitch:
                return "res://Assets/Sfx/Ui/tab_switch.mp3";
            case SfxId.ConfirmDialogOpen:
                return "res://Assets/Sfx/Ui/confirm_dialog_open.mp3";
            case SfxId.AsePowerUp:
                return "res://Assets/Sfx/Ui/ase_power_up.mp3";
            case SfxId.AseLayerSwitch:
                return "res://Assets/Sfx/Ui/ase_layer_switch.mp3";
            case SfxId.AsePowerDown:
                return "res://Assets/Sfx/Ui/ase_power_down.mp3";
            // Robot movement, robot actions and Pulse-effect bursts all live under Grid.
            case SfxId.RobotStep:
                return "res://Assets/Sfx/Grid/robot_step.ogg";
            case SfxId.ActionIsolationValveOpen:
                return "res://Assets/Sfx/Grid/action_isolation_valve_open.ogg";
            case SfxId.ActionIsolationValveClose:
                return "res://Assets/Sfx/Grid/action_isolation_valve_close.ogg";
            case SfxId.ActionSprinklerActivate:
                return "res://Assets/Sfx/Grid/action_sprinkler_activate.ogg";
            case SfxId.ActionRepair:
                return "res://Assets/Sfx/Grid/action_repair.ogg";
            case SfxId.ActionRemedyPickup:
                return "res://Assets/Sfx/Grid/action_remedy_pickup.mp3";
            case SfxId.ActionHeatShieldDeploy:
                return "res://Assets/Sfx/Grid/action_heat_shield_deploy.ogg";
            case SfxId.ActionJunctionConfigure:
                return "res://Assets/Sfx/Grid/action_junction_configure.ogg";
            case SfxId.ActionReactorActivate:
                return "res://Assets/Sfx/Grid/action_reactor_activate.ogg";
            // These four Vfx entries are the only IDs that ForVisualEffect can return.
            case SfxId.VfxLeakRupture:
                return "res://Assets/Sfx/Grid/vfx_leak_rupture.mp3";
            case SfxId.VfxLiquidSpread:
                return "res://Assets/Sfx/Grid/vfx_liquid_spread.mp3";
            case SfxId.VfxElectricitySpread:
                return "res://Assets/Sfx/Grid/vfx_electricity_spread.mp3";
            case SfxId.VfxIgnition:
                return "res://Assets/Sfx/Grid/vfx_ignition.ogg";
            // These are clock and level-outcome sounds; PulseAudioSync plays ClockTick once per
            // Pulse.
            case SfxId.ClockTick:
                return "res://Assets/Sfx/Game/clock_tick.mp3";
            case SfxId.LevelLost:
                return "res://Assets/Sfx/Game/level_lost.mp3";
            case SfxId.LevelWon:
                return "res://Assets/Sfx/Game/level_won.mp3";
            case SfxId.CampaignComplete:
                return "res://Assets/Sfx/Game/campaign_complete.mp3";
            // Flow, fire and hum sounds for props live under Props.
            case SfxId.FlowFuel:
                return "res://Assets/Sfx/Props/flow_fuel.mp3";
            case SfxId.FlowWater:
                return "res://Assets/Sfx/Props/flow_water.mp3";
            case SfxId.FlowElectricity:
                return "res://Assets/Sfx/Props/flow_electricity.mp3";
            case SfxId.FireCrackle:
                return "res://Assets/Sfx/Props/fire_crackle.mp3";
            case SfxId.AseTerminalHum:
                return "res://Assets/Sfx/Props/ase_terminal_hum.mp3";
            case SfxId.ReactorReadyHum:
                return "res://Assets/Sfx/Props/reactor_ready_hum.mp3";
            // This branch is reached by any enum value added without a case here, and by any
            // integer cast to SfxId that is outside the declared values.
            default:
                throw new System.ArgumentOutOfRangeException(nameof(id), id, null);
        }
    }

    /// <summary>
    /// Maps a per-Pulse <see cref="EGridVisualEffect"/> kind to its <see cref="SfxId"/>.
    /// </summary>
    public static SfxId ForVisualEffect(EGridVisualEffect effect)
    {
        // The mapping is many-to-one, so grouping effects by kind does not prevent a sound from
        // repeating. For example, if one Pulse yields both FuelSpread and Quench tiles,
        // PulseAudioSync forms two groups, and each group plays VfxLiquidSpread at its own
        // centroid.
        switch (effect)
        {
            case EGridVisualEffect.LeakRupture:
                return SfxId.VfxLeakRupture;
            case EGridVisualEffect.FuelSpread:
            case EGridVisualEffect.WaterSpread:
                return SfxId.VfxLiquidSpread;
            case EGridVisualEffect.ElectricitySpread:
            case EGridVisualEffect.ElectricalConduction:
                return SfxId.VfxElectricitySpread;
            case EGridVisualEffect.Ignition:
            // HeatIntensify shares the ignition burst rather than having its own sound.
            case EGridVisualEffect.HeatIntensify:
                return SfxId.VfxIgnition;
            case EGridVisualEffect.Quench:
            case EGridVisualEffect.Evaporation:
                return SfxId.VfxLiquidSpread;
            // An effect kind with no case throws here. When called from PulseAudioSync.OnStep, the
            // throw escapes its loop, so the remaining groups for that Pulse play no sound.
            default:
                throw new System.ArgumentOutOfRangeException(nameof(effect), effect, null);
        }
    }
}
