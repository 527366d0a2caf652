namespace ReactorMaintenance.Simulation;

internal static partial class StructuralIntegritySystem
{
    /// <summary>Opens a leak where a network cell failed: fuel and water surface on their own floor cell,
    /// electricity on an adjacent floor face.</summary>
    private static List<LeakState> UpsertLeak(List<LeakState> leaks, LevelState level, GridPosition position, ECarrierType carrier)
    {
        // Electricity surfaces on the first floor neighbour in the order returned. Fuel and water
        // surface only when their own cell is floor.
        var access = carrier == ECarrierType.Electricity
            ? position.NorthSouthEastWestNeighbors().FirstOrDefault(level.IsFloor)
            : level.IsFloor(position) ? position : null;
        // Without floor access no leak is recorded.
        if (access is null)
        {
            return leaks;
        }

        // This keeps at most one leak per carrier and cell. A new failure replaces an earlier
        // entry, including one already marked repaired.
        leaks.RemoveAll(leak => leak.Carrier == carrier && leak.UndergroundPosition == position);
        leaks.Add(new LeakState { Carrier = carrier, UndergroundPosition = position, AccessPosition = access });
        return leaks;
    }
}
