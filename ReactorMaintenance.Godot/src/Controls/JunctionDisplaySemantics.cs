/*
 * Finds a junction's analysed flow and labels each outgoing branch with the percentage that a
 * chosen ratio preset sends into it.
 */
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class JunctionDisplaySemantics
{
    /// <summary>An outgoing branch and the share of the flow that a ratio sends into it.</summary>
    public sealed record OutflowLabel(GridPosition BranchPosition, string Text);

    public static JunctionFlow? FlowFor(LevelState level, GridPosition position) =>
        JunctionFlowAnalyzer.Analyze(level).FirstOrDefault(flow => flow.Position == position);

    public static IReadOnlyList<OutflowLabel> OutflowLabelsFor(JunctionFlow flow, int mode)
    {
        // mode indexes the presets for this branch count. Weights match branches by position, so a
        // weight of 0.25 reads 25%.
        IReadOnlyList<float> weights = Balancing.Current.JunctionRatios(flow.OutgoingBranches.Count)[mode].Weights;
        return flow.OutgoingBranches
            .Select((branch, index) => new OutflowLabel(branch, $"{MathF.Round(weights[index] * 100f)}%"))
            .ToArray();
    }
}
