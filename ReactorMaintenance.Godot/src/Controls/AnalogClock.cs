/*
 * Draws a 12-hour analog clock face and moves its hands to times measured in minutes or pulses,
 * either by jumping at once or by easing forward over a set duration. The public setters store the
 * time on the face and a start and target minute count, then cache hand angles in m_Angles.
 * _Process advances any running animation each frame and refreshes those angles, and _Draw only
 * reads them. The angle math comes from AnalogClockMath, and Direction turns each angle into a
 * canvas vector.
 */
using System;
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public partial class AnalogClock : Control
{
    private static readonly Color c_CenterColor = new(0.48f, 1f, 0.66f);
    private static readonly Color c_FaceColor = new(0.02f, 0.05f, 0.045f, 0.94f);
    private static readonly Color c_HourHandColor = new(0.9f, 1f, 0.94f);
    private static readonly Color c_MarkerColor = new(0.55f, 1f, 0.72f, 0.75f);
    private static readonly Color c_MinuteHandColor = new(0.72f, 0.92f, 1f);
    private static readonly Color c_RimColor = new(0.2f, 0.72f, 0.44f);
    private static readonly Color c_SecondHandColor = new(1f, 0.58f, 0.24f);
    /// <summary>
    /// Kept positive so the progress division in AnimateToTimeMinutes has a nonzero divisor;
    /// AnimateToTimeMinutes floors it at 0.01.
    /// </summary>
    private float m_Duration = 1f;

    private bool m_Animating;

    private int m_CurrentMinutes;

    private float m_Elapsed;

    /// <summary>
    /// Start and target are minute counts that may pass 720, because the target is built as the
    /// current time plus a clockwise distance. This keeps the hands moving forward across 12
    /// o'clock.
    /// </summary>
    private float m_StartMinutes;

    private float m_TargetMinutes;

    private ClockAngles m_Angles;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(220f, 220f);
        MouseFilter = MouseFilterEnum.Ignore;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        if (m_Animating)
        {
            m_Elapsed += (float)delta;
            // A duration of zero or less jumps straight to the end; elapsed time past the duration
            // is clamped to 1.
            var t = m_Duration <= 0f ? 1f : Math.Clamp(m_Elapsed / m_Duration, 0f, 1f);
            var eased = AnalogClockMath.EaseInOut(t);
            m_Angles = AnalogClockMath.AnglesForAnimatedMinutes(
                m_StartMinutes,
                m_TargetMinutes,
                eased);

            // When the animation ends, the target is rounded and wrapped back onto the face, so a
            // target of 750 becomes 30, and the angles are rebuilt from that whole minute.
            if (t >= 1f)
            {
                m_Animating = false;
                m_CurrentMinutes =
                    AnalogClockMath.MinutesOnClockFace(
                        (int)MathF.Round(
                            m_TargetMinutes));
                m_Angles = AnalogClockMath.AnglesForMinutes(m_CurrentMinutes);
            }
        }

        // This runs every frame, even when nothing is animating.
        QueueRedraw();
    }

    public override void _Draw()
    {
        var diameter = Math.Min(Size.X, Size.Y);
        if (diameter <= 0f)
            return;

        var center = Size * 0.5f;
        // The 8-pixel inset leaves room for the rim stroke; a 220 by 220 control gives a radius of
        // 102.
        var radius = Math.Max(1f, diameter * 0.5f - 8f);

        DrawCircle(center, radius, c_FaceColor);
        DrawCircle(center, radius, c_RimColor, false,
            Math.Max(3f, radius * 0.045f));
        DrawHourMarkers(center, radius);
        DrawHand(center, radius * 0.48f, m_Angles.Hour, c_HourHandColor,
            Math.Max(4f, radius * 0.055f));
        DrawHand(center, radius * 0.68f, m_Angles.Minute, c_MinuteHandColor,
            Math.Max(3f, radius * 0.035f));
        DrawHand(center, radius * 0.76f, m_Angles.Second, c_SecondHandColor,
            Math.Max(2f, radius * 0.018f));
        DrawCircle(center, Math.Max(5f, radius * 0.06f), c_CenterColor);
    }

    public void SetTimeForPulse(int pulse, int? minutesPerPulse = null)
    {
        SetTimeMinutes(
            AnalogClockMath.MinutesForPulse(pulse, minutesPerPulse));
    }

    public void SetTimeMinutes(int totalMinutes)
    {
        m_Animating = false;
        m_CurrentMinutes =
            AnalogClockMath.MinutesOnClockFace(totalMinutes);
        m_StartMinutes = m_CurrentMinutes;
        m_TargetMinutes = m_CurrentMinutes;
        m_Angles = AnalogClockMath.AnglesForMinutes(m_CurrentMinutes);
        QueueRedraw();
    }

    public void AnimateToPulse(int pulse, float duration,
        int? minutesPerPulse = null)
    {
        AnimateToTimeMinutes(
            AnalogClockMath.MinutesForPulse(pulse, minutesPerPulse),
            duration);
    }

    public void AnimateToTimeMinutes(int totalMinutes, float duration)
    {
        var target = AnalogClockMath.MinutesOnClockFace(totalMinutes);
        var clockwiseDistance = ClockwiseDistance(m_CurrentMinutes, target);
        // Asking for the time already shown turns the hands a full 12-hour lap instead of leaving
        // them still.
        if (clockwiseDistance == 0)
            clockwiseDistance = AnalogClockMath.MinutesOnFace;
        // When an animation is interrupted, the new start is the eased position currently on
        // screen, so the hands carry on from where they are drawn. Easing clamps progress, so
        // elapsed time past the duration is harmless.
        m_StartMinutes = m_Animating
            ? m_StartMinutes + (m_TargetMinutes - m_StartMinutes) * AnalogClockMath.EaseInOut(m_Elapsed / m_Duration)
            : m_CurrentMinutes;
        // Going from 690 (11:30) to 30 (12:30), the distance is 30 - 690 + 720 = 60, so the target
        // becomes 750.
        m_TargetMinutes = m_CurrentMinutes + clockwiseDistance;
        m_Duration = Math.Max(0.01f, duration);
        m_Elapsed = 0f;
        m_Animating = true;
        QueueRedraw();
    }

    private static int ClockwiseDistance(int startMinutes, int targetMinutes)
    {
        var distance = targetMinutes - startMinutes;
        return distance < 0 ? distance + AnalogClockMath.MinutesOnFace :
            distance;
    }

    private void DrawHourMarkers(Vector2 center, float radius)
    {
        for (var i = 0; i < AnalogClockMath.HoursOnFace; i++)
        {
            var angle = AnalogClockMath.HourHandAngle(i);
            var direction = Direction(angle);
            var outer = center + direction * (radius - radius * 0.04f);
            // Every third hour (12, 3, 6, 9) gets a longer, thicker marker.
            var majorHour = i % 3 == 0;
            var inner = center + direction * (radius -
                (majorHour ? radius * 0.16f : radius * 0.1f));
            DrawLine(inner, outer, c_MarkerColor,
                majorHour ? Math.Max(3f, radius * 0.025f) :
                Math.Max(2f, radius * 0.018f));
        }
    }

    private void DrawHand(Vector2 center, float length, float angle,
        Color color, float width)
    {
        var direction = Direction(angle);
        // The hand runs a little past the center on the opposite side to form a short tail.
        var tail = center - direction * length * 0.12f;
        var tip = center + direction * length;
        DrawLine(tail, tip, color, width);
    }

    private static Vector2 Direction(float angle)
    {
        // A clock angle of 0 means 12 o'clock. Subtracting a quarter turn maps it to (0, -1),
        // which points up on Godot's y-down canvas, so growing angles turn clockwise.
        var canvasAngle = angle - MathF.PI / 2f;
        return new Vector2(
            MathF.Cos(canvasAngle),
            MathF.Sin(canvasAngle));
    }
}
