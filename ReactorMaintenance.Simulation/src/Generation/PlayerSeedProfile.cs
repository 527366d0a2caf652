namespace ReactorMaintenance.Simulation;

/// <summary>What a player picks for a random level; the carriers and consumer counts come from the seed.</summary>
public sealed record PlayerSeedProfile
{
    public int Seed { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public int MaxAttempts { get; init; }
    public int SolverDepthLimit { get; init; }
    public ELevelGenerationComplexity TargetComplexity { get; init; }
}

/// <summary>Turns a seed profile into exact generation inputs that the request validator accepts: more carriers and
/// consumers as the complexity rises, at least one reactor-connected carrier, never more required than available.</summary>
public sealed class PlayerSeedProfileExpander
{
    public LevelGenerationRequest Expand(PlayerSeedProfile profile)
    {
        // Seeded like the request, but from its own Random, so the same profile always expands to
        // the same request.
        var random = new Random(profile.Seed);
        var complexity = (int)profile.TargetComplexity;
        var carriers = Enum.GetValues<ECarrierType>();
        random.Shuffle(carriers);
        // Complexity 0 takes exactly one carrier. Higher complexity takes that many plus 0 or 1,
        // and Take stops at the number of carriers.
        var involved = carriers.Take(Math.Max(1, complexity) + random.Next(complexity == 0 ? 1 : 2)).Order().ToArray();
        // Each involved carrier feeds the reactor on a coin flip. The fallback's index is drawn
        // before the flips, even when unused, so at least one carrier is always connected.
        var reactor = involved.Where(_ => random.Next(2) == 0).DefaultIfEmpty(involved[random.Next(involved.Length)]).Order().ToArray();
        // Each carrier gets one consumer, or one or two when complexity is nonzero and at most two
        // carriers are involved.
        var available = involved.ToDictionary(carrier => carrier, _ => 1 + random.Next(complexity == 0 || involved.Length > 2 ? 1 : 2));
        // Required is 0..available inclusive, so it never exceeds available.
        var required = involved.ToDictionary(carrier => carrier, carrier => random.Next(available[carrier] + 1));
        return new LevelGenerationRequest
        {
            Seed = profile.Seed,
            DisplayName = profile.DisplayName,
            MaxAttempts = profile.MaxAttempts,
            SolverDepthLimit = profile.SolverDepthLimit,
            TargetComplexity = profile.TargetComplexity,
            InvolvedSystems = involved,
            ReactorConnectedCarriers = reactor,
            AvailableConsumers = Counts(available),
            RequiredConsumers = Counts(required)
        };
    }

    /// <summary>
    /// Carriers not involved count 0.
    /// </summary>
    private static LevelGenerationConsumerCounts Counts(Dictionary<ECarrierType, int> counts) => new()
    {
        Fuel = counts.GetValueOrDefault(ECarrierType.Fuel),
        Water = counts.GetValueOrDefault(ECarrierType.Water),
        Electricity = counts.GetValueOrDefault(ECarrierType.Electricity)
    };
}
