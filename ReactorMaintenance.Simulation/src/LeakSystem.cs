/*
 * Spills fluid from each unrepaired, actively leaking underground cell onto the surface cell at
 * the leak's access position, unless that surface cell currently blocks the carrier.
 */
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static class LeakSystem
{
    public static LevelState Inject(LevelState level)
    {
        SurfaceState[] surface = level.Surface.ToArray();

        foreach (LeakState leak in level.Leaks.Where(leak => !leak.Repaired))
        {
            UndergroundCell? underground = level.GetUnderground(leak.UndergroundPosition, leak.Carrier);
            if (underground is null || underground.State != EUndergroundState.Leaking || underground.Amount <= 0f || underground.Intensity <= 0f)
            {
                continue;
            }

            int index = level.Index(leak.AccessPosition);
            if (surface[index].Blocks(leak.Carrier))
            {
                continue;
            }

            // The spill grows with the leaking cell's amount and intensity on top of a fixed base.
            float delta = Balancing.Current.LeakBaseAmount + underground.Amount * Balancing.Current.LeakAmountScale + underground.Intensity * Balancing.Current.LeakIntensityScale;
            surface[index] = surface[index].AddCarrier(leak.Carrier, delta);
        }

        // Clamping happens only after all leaks are applied, so several leaks into one cell add up
        // before being limited.
        return level with { Surface = surface.Select(cell => cell.Clamp()).ToArray() };
    }
}
