using System.Collections.Generic;
using System.Linq;
using Godot;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Audio;

/// <summary>
/// Pulse-driven world audio: a tick beep per simulation Pulse, plus one spatial burst per kind of
/// visual effect the Pulse produced (one per effect family per Pulse, not one per tile).
/// </summary>
public sealed class PulseAudioSync
{
    private readonly System.Func<GridPosition, Vector2> m_GridPositionToWorld;

    public PulseAudioSync(System.Func<GridPosition, Vector2> gridPositionToWorld)
    {
        m_GridPositionToWorld = gridPositionToWorld;
    }

    /// <summary>
    /// Called once per simulation Pulse.
    /// </summary>
    public void OnStep(LevelState previous, LevelState current)
    {
        // Plays on every Pulse, before any effect bursts and even when the Pulse produced none;
        // with no SfxPlayer instance nothing plays.
        SfxPlayer.Instance?.PlayUi(SfxId.ClockTick);

        IReadOnlyList<PulseVisualEffect> effects = PulseVisualEffectDetector.Detect(previous, current);
        // Grouped by effect kind, not by sound, so kinds sharing an SfxId (FuelSpread and
        // WaterSpread) play twice in one Pulse.
        foreach (var group in effects.GroupBy(effect => effect.Effect))
        {
            // Each burst plays once, at the centroid of the tiles that produced it.
            Vector2[] points = group.Select(effect => m_GridPositionToWorld(effect.Position)).ToArray();
            // Keeps Centroid from dividing by a zero count.
            if (points.Length == 0)
                continue;

            SfxPlayer.Instance?.PlaySpatial(SfxCatalog.ForVisualEffect(group.Key), Centroid(points));
        }
    }

    private static Vector2 Centroid(IReadOnlyList<Vector2> positions)
    {
        Vector2 sum = Vector2.Zero;
        foreach (Vector2 position in positions)
            sum += position;
        // Plain mean: points (0,0) and (4,2) give (2,1).
        return sum / positions.Count;
    }
}
