/*
 * Formats a forecast as the clock time of the pulse it points to, its message and, when present,
 * its grid position in brackets.
 */
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class ForecastTextFormatter
{
    public static string Format(Forecast forecast, int currentPulse, int? minutesPerPulse = null)
    {
        var position = forecast.Position is null ? "" : $" [{forecast.Position.X},{forecast.Position.Y}]";
        // A current pulse of 10 and Turns of 3 give the time for pulse 13.
        return AnalogClockMath.FormatTimeForPulse(currentPulse + forecast.Turns, minutesPerPulse) + ": " + forecast.Message + position;
    }
}
