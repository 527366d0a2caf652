/*
 * Ends the level with a terminal loss when the robot stands on a cell that is electrically unsafe,
 * or hot while no heat immunity remains.
 */
namespace ReactorMaintenance.Simulation;

internal static class RobotSafetySystem
{
    public static LevelState ResolveEntry(LevelState level)
    {
        var surface = level.GetSurface(level.Robot.Position);
        var electricDanger = surface.Electricity >= Balancing.Current.RobotElectricitySafetyThreshold || surface.IsWetElectricUnsafe();
        // Heat immunity guards only against heat. Electricity or an unsafe wet electric cell still
        // loses the level.
        var heatDanger = surface.Heat >= Balancing.Current.RobotHeatSafetyThreshold && level.Robot.HeatImmunitySteps <= 0;
        if (!electricDanger && !heatDanger)
        {
            return level;
        }

        return level with
        {
            Global = level.Global with
            {
                LevelState = ELevelState.Lost,
                TerminalLoss = true,
                Status = "UNSAFE ENTRY LOSS"
            }
        };
    }
}
