/*
 * Runs the solver on the Plant test level: a win two choices deep, the same level made unwinnable,
 * and a request with every limit out of range.
 */
using ReactorMaintenance.Simulation;

public class LevelSolverTests
{
    [Fact]
    public void SolverFindsTheShortestWinningTrace()
    {
        var level = TestLevels.Parse(TestLevels.Plant);

        var report = new LevelSolver().Solve(level, new SolverRequest { DepthLimit = 3 });

        var trace = report.ShortestWinningTraces[0];
        Assert.True(report.WinLeaves > 0);
        // Moves are not choices here: the shortest win is toggling the fuel source at (1,1), then
        // activating the reactor at (3,1).
        Assert.Equal(2, report.MinChoicesToWin);
        Assert.Equal([ESolverChoiceKind.InteractProp, ESolverChoiceKind.ActivateReactor], trace.Choices.Select(choice => choice.Kind));
        Assert.Equal([new GridPosition(1, 1), new GridPosition(3, 1)], trace.Choices.Select(choice => choice.TargetPosition));
        Assert.Empty(report.Diagnostics);
    }

    [Fact]
    public void UnwinnableLevelHasNoWinningTrace()
    {
        var level = TestLevels.Parse(TestLevels.Plant.Replace("required: fuel=1", "required: fuel=2"));

        // Depth 2 would reach the two-choice win, so the lack of a win comes from the second
        // required fuel consumer, which Plant does not have.
        var report = new LevelSolver().Solve(level, new SolverRequest { DepthLimit = 2 });

        Assert.Equal(0, report.WinLeaves);
        Assert.Null(report.MinChoicesToWin);
        Assert.Empty(report.ShortestWinningTraces);
    }

    [Fact]
    public void BadRequestReturnsDiagnosticsWithoutSearching()
    {
        var request = new SolverRequest { DepthLimit = -1, Timeout = TimeSpan.Zero, MaxParallelism = 0, RepresentativeTraceLimit = -1 };

        var report = new LevelSolver().Solve(TestLevels.Parse(TestLevels.Plant), request);

        Assert.Equal(
            [
                "Solver depth limit cannot be negative.",
                "Solver timeout must be positive.",
                "Solver max parallelism must be positive.",
                "Representative trace limit cannot be negative."
            ],
            report.Diagnostics);
        // All four diagnostics, in this order, and zero explored nodes show the request is checked
        // before any search.
        Assert.Equal(0, report.ExploredNodeCount);
    }
}
