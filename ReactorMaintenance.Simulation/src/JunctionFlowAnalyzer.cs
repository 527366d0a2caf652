/*
 * Finds each junction prop in a level and describes how it splits its carrier's flow. A junction's
 * branches are the four neighbouring cells that carry its carrier underground. A branch that
 * reaches a Flow source of that carrier without passing back through the junction is incoming, and
 * the rest are outgoing. Errors collects each rule the junction breaks. WeightFor maps the
 * junction's mode onto the Balancing ratio presets for its outgoing count, in north, east, south,
 * west branch order.
 */
namespace ReactorMaintenance.Simulation;

/// <summary>A junction prop on its carrier's network: the branch that feeds it and the branches its ratio splits flow into.</summary>
public sealed class JunctionFlow
{
    public required GridPosition Position { get; init; }
    public required ECarrierType Carrier { get; init; }
    public required PropState Prop { get; init; }
    public required IReadOnlyList<string> Errors { get; init; }
    public GridPosition? IncomingBranch { get; init; }
    public required IReadOnlyList<GridPosition> OutgoingBranches { get; init; }
    public bool IsValid => Errors.Count == 0;

    /// <summary>The share of the junction's flow that the current ratio sends into <paramref name="branch"/>.</summary>
    public float WeightFor(GridPosition branch)
    {
        // IndexOf matches by record value equality, so any position with equal coordinates is
        // found; a branch that is not outgoing gives -1.
        var index = OutgoingBranches.ToList().IndexOf(branch);
        var presets = Balancing.Current.JunctionRatios(OutgoingBranches.Count);
        // A branch that is not outgoing, or a mode outside the presets, yields a weight of 0
        // instead of throwing.
        return index < 0 || Prop.JunctionMode < 0 || Prop.JunctionMode >= presets.Count ? 0f : presets[Prop.JunctionMode].Weights[index];
    }
}

public static class JunctionFlowAnalyzer
{
    public static IReadOnlyList<JunctionFlow> Analyze(LevelState level)
    {
        return level.AllPositions()
            .Where(position => level.GetProp(position).Type == EPropType.Junction)
            .Select(position => Analyze(level, position))
            .ToArray();
    }

    private static JunctionFlow Analyze(LevelState level, GridPosition position)
    {
        var prop = level.GetProp(position);
        var errors = new List<string>();
        var branches = Branches(position)
            .Where(branch => level.InBounds(branch) && level.GetUnderground(branch, prop.Carrier).IsPresent)
            .ToArray();
        // The junction cell is excluded from the search, so a branch that reaches the source only
        // back through the junction is not incoming. In a loop, two branches can both reach the
        // source this way, which breaks the one-incoming rule.
        var incoming = branches.Where(branch => LevelValidator.HasSourcePath(level, branch, prop.Carrier, position)).ToArray();
        var outgoing = branches.Except(incoming).ToArray();

        if (!level.GetUnderground(position, prop.Carrier).IsPresent)
            errors.Add($"Junction must sit on a {prop.Carrier} underground cell.");
        if (incoming.Length != 1)
            errors.Add("Junction must have exactly one incoming branch from a source.");
        // The mode is checked only when the outgoing count is 2 or 3, because the presets are
        // looked up by that count.
        if (outgoing.Length is not (2 or 3))
            errors.Add("Junction must split into two or three outgoing branches.");
        else if (prop.JunctionMode < 0 || prop.JunctionMode >= Balancing.Current.JunctionRatios(outgoing.Length).Count)
            errors.Add("Junction mode is outside its ratio presets.");

        return new JunctionFlow
        {
            Position = position,
            Carrier = prop.Carrier,
            Prop = prop,
            Errors = errors,
            IncomingBranch = incoming.Length == 1 ? incoming[0] : null,
            OutgoingBranches = outgoing
        };
    }

    /// <summary>North, east, south, west: the order in which ratio weights apply.</summary>
    private static IEnumerable<GridPosition> Branches(GridPosition position)
    {
        yield return new GridPosition(position.X, position.Y - 1);
        yield return new GridPosition(position.X + 1, position.Y);
        yield return new GridPosition(position.X, position.Y + 1);
        yield return new GridPosition(position.X - 1, position.Y);
    }
}
