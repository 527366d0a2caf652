namespace ReactorMaintenance.Simulation;

public static partial class LevelEditor
{
    /// <summary>An electric leak starts in a wall cell over the electricity network and surfaces on an adjacent floor face.</summary>
    public static bool IsValidElectricityLeakSource(LevelState level, GridPosition position)
    {
        return level.InBounds(position)
            && level.GetTerrain(position) == ECellTerrain.Wall
            && level.GetUnderground(position, ECarrierType.Electricity).IsPresent
            && FloorFaces(level, position).Any();
    }

    public static GridPosition BestElectricityLeakAccess(LevelState level, GridPosition undergroundPosition)
    {
        // Takes the first floor face in neighbour order. With none, returns the underground cell
        // itself.
        return FloorFaces(level, undergroundPosition).FirstOrDefault() ?? undergroundPosition;
    }

    /// <summary>Keeps a moved electric leak's access face where it was, or on the same side of the new source, when that is a floor face.</summary>
    public static GridPosition BestElectricityLeakAccess(LevelState level, GridPosition undergroundPosition, GridPosition previousAccess, GridPosition previousUnderground)
    {
        // Same offset from the new source as before: underground (3,2) with access (3,3), moved to
        // (5,2), gives (5,3).
        var sameSide = new GridPosition(
            undergroundPosition.X + previousAccess.X - previousUnderground.X,
            undergroundPosition.Y + previousAccess.Y - previousUnderground.Y);
        var faces = FloorFaces(level, undergroundPosition).ToArray();
        // Prefers the old face, then the same side, then any floor face.
        return faces.Contains(previousAccess) ? previousAccess
            : faces.Contains(sameSide) ? sameSide
            : BestElectricityLeakAccess(level, undergroundPosition);
    }

    /// <summary>A sprinkler valve is wall-mounted on the water network and waters its first adjacent floor cell.</summary>
    private static LevelState SetSprinklerValve(LevelState level, GridPosition position)
    {
        // With no adjacent floor there is no outlet, and the level is left unchanged.
        var outlet = FloorFaces(level, position).FirstOrDefault();
        if (outlet is null)
        {
            return level;
        }

        return SetWallProp(SetUnderground(level, position, ECarrierType.Water), position, new PropState
        {
            Type = EPropType.SprinklerValve,
            Carrier = ECarrierType.Water,
            OutletPosition = outlet
        });
    }

    private static MoveOccupantResult TryMoveSprinklerValve(LevelState level, GridPosition source, GridPosition destination, PropState prop)
    {
        // Sprinkler valves move only onto empty wall cells.
        if (level.GetTerrain(destination) != ECellTerrain.Wall || level.GetProp(destination).Type != EPropType.None)
        {
            return MoveOccupantResult.Failed(level, "Sprinkler valve destination must be an empty wall cell.");
        }

        var outlet = FloorFaces(level, destination).FirstOrDefault();
        if (outlet is null)
        {
            return MoveOccupantResult.Failed(level, "Sprinkler valve destination needs an adjacent floor outlet.");
        }

        // The outlet is recomputed for the new cell. Water underground is laid at the destination
        // and left at the source.
        var next = SetUnderground(level.SetProp(source, new PropState()), destination, ECarrierType.Water)
            .SetProp(destination, prop with { OutletPosition = outlet });
        // Controls linked to the old cell follow the valve.
        var props = next.Props.Select(candidate => candidate.LinkedPosition == source ? candidate with { LinkedPosition = destination } : candidate).ToArray();
        return MoveOccupantResult.Succeeded(next with { Props = props });
    }

    private static IEnumerable<GridPosition> FloorFaces(LevelState level, GridPosition position)
    {
        return position.NorthSouthEastWestNeighbors().Where(level.IsFloor);
    }
}

/// <summary>The editor tool applied by a click, with the options that tool reads.</summary>
public sealed record EditorToolCommand
{
    public EEditorTool Tool { get; init; }
    public ECarrierType Carrier { get; init; }
    public ERemedyType RemedyType { get; init; }
    public int RequiredConsumers { get; init; }
    public int StructuralIntegrity { get; init; } = Balancing.Current.MaxStructuralIntegrity;
}
