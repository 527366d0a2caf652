/*
 * Spreads one source's flow outward, breadth first, over the in-bounds cells whose underground
 * cell for the carrier carries flow. Each reached cell keeps the best amount and intensity seen
 * along any path. The layer array is then raised to those values but never lowered.
 * Balancing.Current supplies the starting values, the per-carrier falloffs and the clamp, while
 * BranchWeights and IsClosedValveBoundary decide junction splitting and valve blocking.
 */
namespace ReactorMaintenance.Simulation;

internal static partial class NetworkPropagationSystem
{
    /// <summary>Spreads one source's flow through its carrier's network: each cell away from the source loses the
    /// carrier's distance falloff, closed isolation valves bound it, and junctions split it by their ratio.</summary>
    private static void ApplySourceFlow(LevelState level, UndergroundCell[] layer, GridPosition source, ECarrierType carrier, IReadOnlyDictionary<GridPosition, JunctionFlow> junctions)
    {
        // Fuel and Water have their own falloff pairs, and every other carrier takes the
        // electricity pair.
        Balancing balancing = Balancing.Current;
        (float amountFalloff, float intensityFalloff) = carrier switch
        {
            ECarrierType.Fuel => (balancing.FuelDistanceAmountFalloff, balancing.FuelDistanceIntensityFalloff),
            ECarrierType.Water => (balancing.WaterDistanceAmountFalloff, balancing.WaterDistanceIntensityFalloff),
            _ => (balancing.ElectricityDistanceAmountFalloff, balancing.ElectricityDistanceIntensityFalloff)
        };

        // The source cell is seeded without the CarriesFlow or bounds check that its neighbours
        // must pass.
        var flow = new Dictionary<GridPosition, (float Amount, float Intensity)> { [source] = (balancing.SourceAmount, balancing.SourceIntensity) };
        var queue = new Queue<GridPosition>([source]);
        // A cell can be queued again whenever a later path strictly improves its amount or
        // intensity, so the loop ends once no path gains.
        while (queue.Count > 0)
        {
            GridPosition from = queue.Dequeue();
            (float amount, float intensity) = flow[from];
            foreach (GridPosition to in from.NorthSouthEastWestNeighbors())
            {
                if (!level.InBounds(to) || !level.GetUnderground(to, carrier).CarriesFlow || IsClosedValveBoundary(level, from, to, carrier))
                {
                    continue;
                }

                (float amountWeight, float intensityWeight) = BranchWeights(from, to, junctions);
                // For example, amount 10 with branch weight 0.5 and falloff 1 gives 4 at the next
                // cell.
                float nextAmount = amount * amountWeight - amountFalloff;
                float nextIntensity = intensity * intensityWeight - intensityFalloff;
                // An unreached cell reads as (0, 0), which the positive checks below already
                // exceed.
                flow.TryGetValue(to, out var known);
                if (nextAmount <= 0f || nextIntensity <= 0f || (nextAmount <= known.Amount && nextIntensity <= known.Intensity))
                {
                    continue;
                }

                // The merge is per component: known (5, 2) and next (4, 3) store (5, 3), and the
                // cell is queued again.
                flow[to] = (Math.Max(nextAmount, known.Amount), Math.Max(nextIntensity, known.Intensity));
                queue.Enqueue(to);
            }
        }

        // Each value is only ever raised here, so several sources on one layer combine by maximum
        // and the order of the dictionary does not matter.
        foreach ((GridPosition position, (float amount, float intensity)) in flow)
        {
            int index = level.Index(position);
            layer[index] = layer[index] with
            {
                Amount = balancing.ClampValue(Math.Max(layer[index].Amount, amount)),
                Intensity = balancing.ClampValue(Math.Max(layer[index].Intensity, intensity))
            };
        }
    }
}
