/*
 * Wears down underground pipes whose intensity exceeds their carrier's pressure threshold. A cell
 * whose integrity drops to the leak threshold while it still carries intensity is turned into a
 * leak. Carriers are processed in enum order. Each one works on a copied layer and leak list, and
 * the level is passed along so leaks from earlier carriers are kept.
 */
namespace ReactorMaintenance.Simulation;

internal static partial class StructuralIntegritySystem
{
    public static LevelState Resolve(LevelState level)
    {
        foreach (var carrier in Enum.GetValues<ECarrierType>())
        {
            level = ResolveCarrier(level, carrier);
        }

        return level;
    }

    private static LevelState ResolveCarrier(LevelState level, ECarrierType carrier)
    {
        var layer = level.Layer(carrier).ToArray();
        var leaks = level.Leaks.ToList();
        foreach (var position in LevelTraversal.AllPositions(level))
        {
            var index = level.Index(position);
            var cell = layer[index];
            if (!cell.IsPresent)
            {
                continue;
            }

            var integrity = DegradeIntegrity(cell, carrier);
            var state = cell.State;
            // Only cells not already leaking and with positive intensity start leaking, so each
            // pipe is recorded once.
            if (state != EUndergroundState.Leaking && integrity <= Balancing.Current.StructuralIntegrityLeakThreshold && cell.Intensity > 0f)
            {
                state = EUndergroundState.Leaking;
                leaks = UpsertLeak(leaks, level, position, carrier);
            }

            layer[index] = cell with { State = state, StructuralIntegrity = integrity };
        }

        var updated = carrier switch
        {
            ECarrierType.Fuel => level with { Fuel = layer },
            ECarrierType.Water => level with { Water = layer },
            ECarrierType.Electricity => level with { Electricity = layer },
            _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
        };
        return updated with { Leaks = leaks.ToArray() };
    }

    private static int DegradeIntegrity(UndergroundCell cell, ECarrierType carrier)
    {
        if (cell.StructuralIntegrity >= Balancing.Current.MaxStructuralIntegrity
            && cell.Intensity <= Balancing.Current.StructuralPressureThreshold(carrier))
        {
            return Balancing.Current.MaxStructuralIntegrity;
        }

        // For example, an overpressure of 0.3 with a damage scale of 10 gives ceil(3) = 3, so
        // integrity 50 falls to 47. Any positive overpressure deals at least 1.
        var overPressure = Math.Max(0f, cell.Intensity - Balancing.Current.StructuralPressureThreshold(carrier));
        if (overPressure <= 0f || cell.StructuralIntegrity >= Balancing.Current.MaxStructuralIntegrity)
        {
            // No overpressure means no damage. Out-of-range integrity is still clamped to 0
            // through the maximum.
            return Math.Clamp(cell.StructuralIntegrity, 0, Balancing.Current.MaxStructuralIntegrity);
        }

        var damage = Math.Max(1, (int)Math.Ceiling(overPressure * Balancing.Current.StructuralIntegrityDamageScale));
        return Math.Clamp(cell.StructuralIntegrity - damage, 0, Balancing.Current.MaxStructuralIntegrity);
    }
}
