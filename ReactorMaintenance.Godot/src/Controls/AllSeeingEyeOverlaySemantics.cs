/*
 * Maps the All-Seeing-Eye overlay's inputs to what it shows. A mode picks the underground carrier
 * to display, if any, and a prop's type picks its marker. Both are plain switches with no state.
 */
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class AllSeeingEyeOverlaySemantics
{
    /// <summary>The underground carrier a mode shows; null for the surface.</summary>
    public static ECarrierType? CarrierFor(EAllSeeingEyeOverlayMode mode) => mode switch
    {
        EAllSeeingEyeOverlayMode.Fuel => ECarrierType.Fuel,
        EAllSeeingEyeOverlayMode.Water => ECarrierType.Water,
        EAllSeeingEyeOverlayMode.Electricity => ECarrierType.Electricity,
        _ => null
    };

    /// <summary>
    /// Flow props show as the Source marker. Any prop type not listed, None included, gets no
    /// marker.
    /// </summary>
    public static EAllSeeingEyeMarker MarkerFor(PropState prop) => prop.Type switch
    {
        EPropType.Flow => EAllSeeingEyeMarker.Source,
        EPropType.IsolationValve => EAllSeeingEyeMarker.IsolationValve,
        EPropType.Consumer => EAllSeeingEyeMarker.Consumer,
        EPropType.Junction => EAllSeeingEyeMarker.Junction,
        EPropType.Door => EAllSeeingEyeMarker.Door,
        EPropType.AllSeeingEyeTerminal => EAllSeeingEyeMarker.Terminal,
        EPropType.SprinklerControl => EAllSeeingEyeMarker.SprinklerControl,
        EPropType.SprinklerValve => EAllSeeingEyeMarker.SprinklerValve,
        EPropType.RemedySupply => EAllSeeingEyeMarker.RemedySupply,
        EPropType.ReactorControl => EAllSeeingEyeMarker.ReactorControl,
        EPropType.Fire => EAllSeeingEyeMarker.Fire,
        _ => EAllSeeingEyeMarker.None
    };
}
