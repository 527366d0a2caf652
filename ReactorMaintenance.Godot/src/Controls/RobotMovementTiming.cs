/*
 * Turns a grid move into an animation time by dividing the Manhattan distance by the speed, with
 * the speed floored at 0.001 to avoid dividing by zero.
 */
using System;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class RobotMovementTiming
{
    public static float DurationSeconds(
        GridPosition source,
        GridPosition destination,
        float cellsPerSecond)
    {
        int distance = source.ManhattanDistance(destination);
        return distance / Math.Max(0.001f, cellsPerSecond);
    }
}
