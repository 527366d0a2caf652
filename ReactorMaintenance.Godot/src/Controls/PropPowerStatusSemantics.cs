using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class PropPowerStatusSemantics
{
    /// <summary>Doors and All-Seeing-Eye terminals work only when powered; other cells have no power status.</summary>
    public static EPropPowerStatus StatusFor(LevelState level, GridPosition position)
    {
        // Any other prop type, including None, reports None rather than Unpowered.
        if (level.GetProp(position).Type is not (EPropType.Door or EPropType.AllSeeingEyeTerminal))
            return EPropPowerStatus.None;

        return level.IsPowered(position) ? EPropPowerStatus.Powered : EPropPowerStatus.Unpowered;
    }
}
