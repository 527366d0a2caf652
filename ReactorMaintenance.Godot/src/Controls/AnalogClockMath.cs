/*
 * Converts pulse counts and minute counts into 12-hour clock-face minutes, "h:mm" text, smoothstep
 * easing and hand angles in radians, where 0 is 12 o'clock. All hand angles come from one
 * interpolated minute value, so the hour, minute and second hands always stay in step.
 */
using System;

namespace ReactorMaintenance.Godot.Controls;

public readonly record struct ClockAngles(
    float Hour,
    float Minute,
    float Second);

public static class AnalogClockMath
{
    public const int HoursOnFace = 12;
    public const int MinutesPerHour = 60;
    public const int MinutesOnFace = HoursOnFace * MinutesPerHour;
    /// <summary>
    /// A mutable global default; changing it affects every later call that passes no
    /// minutesPerPulse.
    /// </summary>
    public static int MinutesPerPulse { get; set; } = 15;

    public static int MinutesForPulse(int pulse,
        int? minutesPerPulse = null)
    {
        // With the default of 15, pulse 3 gives 45 minutes.
        return pulse * (minutesPerPulse ?? MinutesPerPulse);
    }

    public static int MinutesOnClockFace(int totalMinutes)
    {
        var minutes = totalMinutes % MinutesOnFace;
        // C# remainder keeps the sign of the dividend, so -15 first gives -15 and is then shifted
        // to 705.
        return minutes < 0 ? minutes + MinutesOnFace : minutes;
    }

    public static string FormatTimeForPulse(int pulse,
        int? minutesPerPulse = null)
    {
        return FormatTime(MinutesForPulse(pulse, minutesPerPulse));
    }

    public static string FormatTime(int totalMinutes)
    {
        var minutes = MinutesOnClockFace(totalMinutes);
        var hour = minutes / MinutesPerHour;
        var minute = minutes % MinutesPerHour;
        // Hour 0 is shown as 12, so 0 formats as "12:00" and 135 as "2:15".
        var displayHour = hour == 0 ? HoursOnFace : hour;
        return $"{displayHour}:{minute:00}";
    }

    public static float EaseInOut(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: 0.5 maps to 0.5, and 0.25 maps to 0.15625.
        return t * t * (3f - 2f * t);
    }

    public static ClockAngles AnglesForMinutes(int totalMinutes)
    {
        return AnglesForAnimatedMinutes(totalMinutes, totalMinutes, 0f);
    }

    public static ClockAngles AnglesForAnimatedMinutes(float startMinutes,
        float targetMinutes, float progress)
    {
        var animatedMinutes = startMinutes +
                              (targetMinutes - startMinutes) * progress;
        var animatedHours = animatedMinutes / MinutesPerHour;
        return new ClockAngles(
            HourHandAngle(animatedHours),
            MinuteHandAngle(animatedMinutes),
            SecondHandAngle(animatedMinutes));
    }

    public static float HourHandAngle(float hour)
    {
        // 1.5 hours gives 1.5 / 12 of a turn, which is π/4.
        return hour / HoursOnFace * MathF.PI * 2f;
    }

    public static float MinuteHandAngle(float totalMinutes)
    {
        return totalMinutes / MinutesPerHour * MathF.PI * 2f;
    }

    public static float SecondHandAngle(float totalMinutes)
    {
        // One full turn per minute, so whole minutes leave the second hand at 12, and it sweeps
        // only while an animation is running.
        return totalMinutes * MathF.PI * 2f;
    }
}
