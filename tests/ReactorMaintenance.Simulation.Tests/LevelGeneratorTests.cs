/*
 * Checks the generator end to end: a seed profile expands into a request the validator accepts,
 * the generated level passes level validation and the solver finds a win, and its text survives a
 * parse and reserialize. Other tests pin output to the seed and expect diagnostics, not a level,
 * for a bad request.
 */
using ReactorMaintenance.Simulation;

public class LevelGeneratorTests
{
    /// <summary>
    /// Only seed and complexity vary; name, attempt count and solver depth are fixed for every
    /// test.
    /// </summary>
    private static LevelGenerationRequest Expand(int seed, ELevelGenerationComplexity complexity) =>
        new PlayerSeedProfileExpander().Expand(new PlayerSeedProfile
        {
            Seed = seed,
            DisplayName = "Random Maintenance Shift",
            MaxAttempts = 10,
            SolverDepthLimit = 5,
            TargetComplexity = complexity
        });

    [Theory]
    [InlineData(ELevelGenerationComplexity.Low)]
    [InlineData(ELevelGenerationComplexity.Medium)]
    [InlineData(ELevelGenerationComplexity.High)]
    public void SeedProfileExpandsIntoAnAcceptedRequest(ELevelGenerationComplexity complexity)
    {
        var report = new LevelGenerationRequestValidator().Validate(Expand(11, complexity));

        Assert.Empty(report.Errors);
    }

    [Fact]
    public void GeneratedLevelValidatesIsWinnableAndRoundTripsAsText()
    {
        var request = Expand(7, ELevelGenerationComplexity.Medium);

        var result = new LevelGenerator().Generate(request);

        Assert.True(result.Succeeded, string.Join("\n", result.Diagnostics));
        var level = result.Level!;
        Assert.Equal(request.DisplayName, level.Name);
        Assert.Empty(new LevelValidator().Validate(level).Errors);
        // The solver needs the state built by InitializeRuntimeState, and uses the request's own
        // depth limit.
        var solved = new LevelSolver().Solve(
            new SimulationEngine().InitializeRuntimeState(level),
            new SolverRequest { DepthLimit = request.SolverDepthLimit, MaxParallelism = 1 });
        Assert.True(solved.WinLeaves > 0);
        var text = LevelTextFormat.Serialize(level);
        // Comparing texts, not objects, checks that Parse keeps everything Serialize writes.
        Assert.Equal(text, LevelTextFormat.Serialize(LevelTextFormat.Parse(text)));
    }

    [Fact]
    public void SameSeedGivesTheSameLevelAndAnotherSeedAnother()
    {
        // Serialized text is compared, so a repeat seed must reproduce every written detail.
        string Generate(int seed) => LevelTextFormat.Serialize(new LevelGenerator().Generate(Expand(seed, ELevelGenerationComplexity.Low)).Level!);

        Assert.Equal(Generate(3), Generate(3));
        Assert.NotEqual(Generate(3), Generate(4));
    }

    [Fact]
    public void InvalidRequestReturnsItsDiagnosticsAndNoLevel()
    {
        // Two faults are built in, an empty system list and a required fuel consumer, and both
        // messages must come back.
        var request = new LevelGenerationRequest
        {
            Seed = 1,
            DisplayName = "Broken",
            MaxAttempts = 3,
            SolverDepthLimit = 4,
            InvolvedSystems = [],
            RequiredConsumers = new LevelGenerationConsumerCounts { Fuel = 1 }
        };

        var result = new LevelGenerator().Generate(request);

        Assert.False(result.Succeeded);
        Assert.Null(result.Level);
        Assert.Contains("Generation request must involve at least one carrier system.", result.Diagnostics);
        Assert.Contains("Fuel required consumers cannot exceed available consumers.", result.Diagnostics);
    }
}
