/*
 * Advances the surface layer of a level. Resolve computes one step of fuel, water, electricity and
 * heat changes, and AdvanceDurations counts remedy block turns down. Resolve keeps one zeroed
 * SurfaceDelta per cell and lets every helper add into those deltas while reading only the
 * unchanged input surface. It then adds each delta to its cell and clamps in one final pass, so no
 * cell sees another cell's changes from the same step. Thresholds and effect sizes come from
 * Balancing.Current, and band lookups go through SimulationBands. Both entry points return a new
 * LevelState with a freshly built surface array.
 */
using System.Linq;

namespace ReactorMaintenance.Simulation;

internal static class SurfaceInteractionSystem
{
    /// <summary>One simulation step of the surface: each floor cell's own interactions and evaporation, then
    /// flow and ignition between each pair of adjacent floor cells, all read from the same state.</summary>
    public static LevelState Resolve(LevelState level)
    {
        // The deltas line up index for index with level.Surface, so level.Index(position)
        // addresses both arrays.
        var deltas = level.Surface.Select(_ => new SurfaceDelta()).ToArray();
        // Only floor cells gain deltas. Other cells still pass through Apply and Clamp with an
        // all-zero delta.
        foreach (var position in level.AllPositions().Where(level.IsFloor))
        {
            ApplySameCellInteractions(level, position, deltas);
            ApplyWaterMitigation(level, position, deltas);
            ApplyEvaporation(level, position, deltas);
            // Checking only the right and lower neighbours handles each adjacent pair once.
            // FlowBetween moves quantities in whichever direction the sign of the difference
            // gives.
            foreach (var neighbour in new[] { new GridPosition(position.X + 1, position.Y), new GridPosition(position.X, position.Y + 1) })
            {
                if (level.IsFloor(neighbour)) ApplyAdjacentInteractions(level, position, neighbour, deltas);
            }
        }

        // Clamp runs only after all contributions are summed. A value may briefly overshoot in a
        // delta, for example from evaporation plus outflow together, before it is bounded.
        return level with { Surface = level.Surface.Select((cell, index) => deltas[index].Apply(cell).Clamp()).ToArray() };
    }

    /// <summary>
    /// Each remedy block counter drops by one per call and stops at zero. For example, a counter of
    /// 2 reads 1 after one call, then 0, then stays at 0.
    /// </summary>
    public static LevelState AdvanceDurations(LevelState level)
    {
        var surface = level.Surface.Select(cell => cell with
        {
            FuelBlockTurns = System.Math.Max(0, cell.FuelBlockTurns - 1),
            WaterBlockTurns = System.Math.Max(0, cell.WaterBlockTurns - 1),
            ElectricityBlockTurns = System.Math.Max(0, cell.ElectricityBlockTurns - 1)
        }).ToArray();
        return level with { Surface = surface };
    }

    private static void ApplySameCellInteractions(
        LevelState level,
        GridPosition position,
        SurfaceDelta[] deltas)
    {
        var surface = level.GetSurface(position);
        // Fuel must exceed FuelSafe without being diluted. The two checks below are independent,
        // so a Fire prop on a charged fuel cell adds two ignition effects in the same step.
        if (IsIgnitableFuel(surface))
        {
            if (surface.Electricity > Balancing.Current.ElectricitySafe) ApplyIgnition(
                level,
                position,
                SimulationBands.Fuel(surface.Fuel),
                SimulationBands.Electricity(surface.Electricity),
                deltas);
            if (level.GetProp(position).Type == EPropType.Fire) ApplyIgnition(
                level,
                position,
                SimulationBands.Fuel(surface.Fuel),
                EBand.Critical,
                deltas);
        }
    }

    /// <summary>
    /// Water is set against fuel first and against heat second. The null column carrier marks the
    /// heat pairing.
    /// </summary>
    private static void ApplyWaterMitigation(LevelState level, GridPosition position, SurfaceDelta[] deltas)
    {
        var surface = level.GetSurface(position);
        ApplyPair(level, position, ECarrierType.Fuel, SimulationBands.Fuel(surface.Fuel), ECarrierType.Water,
            SimulationBands.Water(surface.Water), deltas);
        ApplyPair(level, position, ECarrierType.Water, SimulationBands.Water(surface.Water), null,
            SimulationBands.Heat(surface.Heat), deltas);
    }

    private static void ApplyEvaporation(
        LevelState level,
        GridPosition position,
        SurfaceDelta[] deltas)
    {
        var surface = level.GetSurface(position);
        // A dry cell neither evaporates nor gains evaporative cooling.
        if (surface.Water <= 0f) return;
        // The loss is capped at the water present, and the cooling is derived from that capped
        // amount.
        var evaporation = System.Math.Min(
            surface.Water,
            Balancing.Current.AmbientEvaporationPerStep
            + surface.Heat * Balancing.Current.HeatEvaporationScale);
        var index = level.Index(position);
        deltas[index].Water -= evaporation;
        deltas[index].Heat -= evaporation * Balancing.Current.EvaporationCoolingScale;
    }

    private static void ApplyAdjacentInteractions(
        LevelState level,
        GridPosition a,
        GridPosition b,
        SurfaceDelta[] deltas)
    {
        var surfaceA = level.GetSurface(a);
        var surfaceB = level.GetSurface(b);
        // Each quantity uses its own FlowInteraction effect. Ignition then reads the same pre-step
        // surfaces, so this step's flow does not affect it.
        FlowBetween(level, a, b, surfaceA.Fuel, surfaceB.Fuel, Balancing.Current.FlowInteraction(ESurfaceQuantity.Fuel), deltas);
        FlowBetween(level, a, b, surfaceA.Water, surfaceB.Water, Balancing.Current.FlowInteraction(ESurfaceQuantity.Water), deltas);
        FlowBetween(level, a, b, surfaceA.Electricity, surfaceB.Electricity, Balancing.Current.FlowInteraction(ESurfaceQuantity.Electricity), deltas);
        FlowBetween(level, a, b, surfaceA.Heat, surfaceB.Heat, Balancing.Current.FlowInteraction(ESurfaceQuantity.Heat), deltas);
        ApplyAdjacentIgnition(level, a, b, surfaceA, surfaceB, deltas);
    }

    private static void ApplyPair(
        LevelState level,
        GridPosition position,
        ECarrierType? rowCarrier,
        EBand rowBand,
        ECarrierType? colCarrier,
        EBand colBand,
        SurfaceDelta[] deltas)
    {
        ApplyEffect(level, position, Balancing.Current.SameCellInteraction(rowCarrier, rowBand, colCarrier, colBand), deltas);
    }

    /// <summary>
    /// The verb decides which delta fields move. Conduct and Ignite use SecondaryAmount for the
    /// quantity they consume.
    /// </summary>
    private static void ApplyEffect(
        LevelState level,
        GridPosition position,
        SurfaceInteractionEffect effect,
        SurfaceDelta[] deltas)
    {
        var index = level.Index(position);
        switch (effect.Verb)
        {
            case ESurfaceInteractionVerb.Warm:
                deltas[index].Heat += effect.Amount;
                break;
            case ESurfaceInteractionVerb.Dilute:
                deltas[index].Fuel -= effect.Amount;
                break;
            case ESurfaceInteractionVerb.Quench:
                deltas[index].Heat -= effect.Amount;
                break;
            case ESurfaceInteractionVerb.Conduct:
                deltas[index].Heat += effect.Amount;
                deltas[index].Electricity -= effect.SecondaryAmount;
                break;
            case ESurfaceInteractionVerb.Ignite:
                deltas[index].Heat += effect.Amount;
                deltas[index].Fuel -= effect.SecondaryAmount;
                break;
        }
    }

    private static void ApplyAdjacentIgnition(
        LevelState level,
        GridPosition a,
        GridPosition b,
        SurfaceState surfaceA,
        SurfaceState surfaceB,
        SurfaceDelta[] deltas)
    {
        // Flames and electrified water ignite the neighbour's fuel in both directions of the pair.
        // A flame always counts as a Critical source.
        if (IsOpenFlame(level, a) && IsIgnitableFuel(surfaceB)) ApplyIgnition(level, b, SimulationBands.Fuel(surfaceB.Fuel), EBand.Critical, deltas);
        if (IsOpenFlame(level, b) && IsIgnitableFuel(surfaceA)) ApplyIgnition(level, a, SimulationBands.Fuel(surfaceA.Fuel), EBand.Critical, deltas);
        if (IsElectricWater(surfaceA) && IsIgnitableFuel(surfaceB)) ApplyElectricWaterIgnition(level, b, deltas);
        if (IsElectricWater(surfaceB) && IsIgnitableFuel(surfaceA)) ApplyElectricWaterIgnition(level, a, deltas);
    }

    private static bool IsIgnitableFuel(SurfaceState surface)
    {
        // For example, fuel 4 with water 1 is ignitable. Fuel 4 with water 4.5 is not, because the
        // water is above WaterSafe and at least equals the fuel.
        return surface.Fuel > Balancing.Current.FuelSafe && !IsDilutedFuel(surface);
    }

    private static bool IsDilutedFuel(SurfaceState surface)
    {
        return surface.Fuel > 0f && surface.Water > Balancing.Current.WaterSafe && surface.Water >= surface.Fuel;
    }

    private static bool IsElectricWater(SurfaceState surface)
    {
        return surface.Water > Balancing.Current.WaterSafe && surface.Electricity > Balancing.Current.ElectricitySafe;
    }

    private static bool IsOpenFlame(LevelState level, GridPosition position)
    {
        return level.GetProp(position).Type == EPropType.Fire;
    }

    private static void ApplyIgnition(
        LevelState level,
        GridPosition position,
        EBand fuelBand,
        EBand ignitionBand,
        SurfaceDelta[] deltas)
    {
        ApplyEffect(level, position, Balancing.Current.IgnitionInteraction(fuelBand, ignitionBand), deltas);
    }

    /// <summary>
    /// Fixed amounts apply here, independent of any band.
    /// </summary>
    private static void ApplyElectricWaterIgnition(LevelState level, GridPosition position, SurfaceDelta[] deltas)
    {
        var index = level.Index(position);
        deltas[index].Heat += Balancing.Current.ElectricWaterIgnitionHeat;
        deltas[index].Fuel -= Balancing.Current.ElectricWaterIgnitionFuelConsumption;
    }

    private static void FlowBetween(
        LevelState level,
        GridPosition a,
        GridPosition b,
        float valueA,
        float valueB,
        SurfaceInteractionEffect effect,
        SurfaceDelta[] deltas)
    {
        // A positive difference moves the quantity from a to b, and a negative one moves it from b
        // to a. For example, fuel 4 against 2 with an Amount of 0.25 moves 0.5 from a to b.
        var delta = valueA - valueB;
        // Differences under 0.01 are ignored, so nearly level cells stop exchanging.
        if (System.Math.Abs(delta) < 0.01f) return;
        var transfer = delta * effect.Amount;
        // Only electricity is scaled by the wetness and dilution of the two cells.
        if (effect.Quantity == ESurfaceQuantity.Electricity) transfer *= ElectricityFlowMultiplier(level.GetSurface(a), level.GetSurface(b));
        var indexA = level.Index(a);
        var indexB = level.Index(b);
        // The same transfer is subtracted from one cell and added to the other, so flow conserves
        // the pair's sum before clamping.
        switch (effect.Quantity)
        {
            case ESurfaceQuantity.Fuel:
                deltas[indexA].Fuel -= transfer;
                deltas[indexB].Fuel += transfer;
                break;
            case ESurfaceQuantity.Water:
                deltas[indexA].Water -= transfer;
                deltas[indexB].Water += transfer;
                break;
            case ESurfaceQuantity.Electricity:
                deltas[indexA].Electricity -= transfer;
                deltas[indexB].Electricity += transfer;
                break;
            case ESurfaceQuantity.Heat:
                deltas[indexA].Heat -= transfer;
                deltas[indexB].Heat += transfer;
                break;
        }
    }

    private static float ElectricityFlowMultiplier(SurfaceState a, SurfaceState b)
    {
        // Dilution is tested first, so a pair that is both wet and diluted uses the diluted
        // multiplier. The normal balancing gives 0.35 for diluted, 3 for wet and 1 otherwise.
        if (IsDilutedFuel(a) || IsDilutedFuel(b)) return Balancing.Current.DilutedFuelElectricityFlowMultiplier;
        return a.Water > Balancing.Current.WaterSafe || b.Water > Balancing.Current.WaterSafe ? Balancing.Current.WetElectricityFlowMultiplier : 1f;
    }

    /// <summary>
    /// Mutable accumulator for one cell. All four fields start at zero, and helpers add into them.
    /// </summary>
    private sealed class SurfaceDelta
    {
        public float Fuel { get; set; }

        public float Water { get; set; }

        public float Electricity { get; set; }

        public float Heat { get; set; }

        /// <summary>
        /// Adds each accumulated change onto the cell's value. The with-expression keeps every
        /// other field of the surface, such as block turns, unchanged.
        /// </summary>
        public SurfaceState Apply(SurfaceState surface) => surface with
        {
            Fuel = surface.Fuel + Fuel,
            Water = surface.Water + Water,
            Electricity = surface.Electricity + Electricity,
            Heat = surface.Heat + Heat
        };
    }
}
