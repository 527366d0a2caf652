/*
 * Describes one random level generation as init-only records, so a variant can be made with a
 * with-expression. The maximum size defaults are read from Balancing.Current each time a request
 * is built.
 */
namespace ReactorMaintenance.Simulation;

/// <summary>The exact inputs of one random level generation.</summary>
public sealed record LevelGenerationRequest
{
    public int Seed { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public int MaxAttempts { get; init; }
    public int SolverDepthLimit { get; init; }
    public ELevelGenerationComplexity TargetComplexity { get; init; }
    /// <summary>
    /// The carrier lists default to empty rather than null.
    /// </summary>
    public IReadOnlyList<ECarrierType> InvolvedSystems { get; init; } = [];
    public IReadOnlyList<ECarrierType> ReactorConnectedCarriers { get; init; } = [];
    public LevelGenerationConsumerCounts AvailableConsumers { get; init; } = new();
    public LevelGenerationConsumerCounts RequiredConsumers { get; init; } = new();
    public int MaxWidth { get; init; } = Balancing.Current.DefaultLevelWidth;
    public int MaxHeight { get; init; } = Balancing.Current.DefaultLevelHeight;
}

public sealed record LevelGenerationConsumerCounts
{
    public int Fuel { get; init; }
    public int Water { get; init; }
    public int Electricity { get; init; }

    /// <summary>
    /// Returns the count for one of the three carriers; any other value throws.
    /// </summary>
    public int CountFor(ECarrierType carrier) => carrier switch
    {
        ECarrierType.Fuel => Fuel,
        ECarrierType.Water => Water,
        ECarrierType.Electricity => Electricity,
        _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
    };
}
