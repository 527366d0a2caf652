/*
 * Checks, by breadth-first search over one carrier's underground network, whether a cell is linked
 * to a Flow source of that carrier. The search can be barred from one cell. The file also defines
 * the validation report records.
 */
namespace ReactorMaintenance.Simulation;

public sealed partial class LevelValidator
{
    /// <summary>Whether the carrier's network joins <paramref name="position"/> to a Flow source of that carrier.</summary>
    public static bool HasSourcePath(LevelState level, GridPosition position, ECarrierType carrier) =>
        HasSourcePath(level, position, carrier, position);

    /// <summary>The same, without passing through <paramref name="excluded"/>.</summary>
    internal static bool HasSourcePath(LevelState level, GridPosition position, ECarrierType carrier, GridPosition excluded)
    {
        // The excluded cell starts out visited, so the search never enters it. The public overload
        // excludes the start cell itself, so for that overload the exclusion has no effect.
        var visited = new HashSet<GridPosition> { excluded, position };
        var queue = new Queue<GridPosition>([position]);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The start cell is tested as a source even if it has no underground of that carrier.
            var prop = level.GetProp(current);
            if (prop.Type == EPropType.Flow && prop.Carrier == carrier)
                return true;

            foreach (var next in current.NorthSouthEastWestNeighbors())
            {
                // Only in-bounds cells with the carrier present are followed, so a source is found
                // only when it sits on the network or is the start cell.
                if (level.InBounds(next) && level.GetUnderground(next, carrier).IsPresent && visited.Add(next))
                    queue.Enqueue(next);
            }
        }

        return false;
    }
}

public sealed record ValidationReport
{
    public IReadOnlyList<ValidationIssue> Errors { get; init; } = [];
    public IReadOnlyList<ValidationIssue> Warnings { get; init; } = [];
    /// <summary>
    /// Warnings do not affect validity; only errors do.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

public sealed record ValidationIssue(string Message, GridPosition? Position = null);
