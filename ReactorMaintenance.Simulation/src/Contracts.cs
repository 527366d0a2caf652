/*
 * Declares the shared enumerations that the simulation and its editor use to name terrain, prop
 * kinds, carriers, surface quantities, hazard bands, level and consumer states, remedies,
 * forecasts, solver choices, difficulty and level generation settings, and editor tools. The enums
 * hold no behaviour of their own. In the surface step, band values and interaction verbs decide
 * which change a cell receives.
 */
namespace ReactorMaintenance.Simulation;

public enum ECellTerrain
{
    Floor,
    Wall
}

public enum EPropType
{
    None,
    Flow,
    IsolationValve,
    Consumer,
    Junction,
    Door,
    AllSeeingEyeTerminal,
    SprinklerControl,
    SprinklerValve,
    RemedySupply,
    ReactorControl,
    /// <summary>
    /// SurfaceInteractionSystem treats a cell holding this prop as an open flame. Ignitable fuel on
    /// that cell or on an adjacent floor cell is ignited at the Critical band.
    /// </summary>
    Fire
}

public enum EUndergroundState
{
    Absent,
    Intact,
    Leaking
}

/// <summary>
/// SurfaceInteractionSystem passes a null carrier where it pairs water with heat, since heat has no
/// carrier member here.
/// </summary>
public enum ECarrierType
{
    Fuel,
    Water,
    Electricity
}

/// <summary>
/// Heat exists only as a surface quantity, next to the three carriers. FlowBetween uses the
/// quantity to choose which delta field moves.
/// </summary>
public enum ESurfaceQuantity
{
    Fuel,
    Water,
    Electricity,
    Heat
}

/// <summary>
/// ApplyEffect acts only on Warm, Dilute, Quench, Conduct and Ignite. An effect carrying any other
/// verb adds nothing to a cell's delta there.
/// </summary>
public enum ESurfaceInteractionVerb
{
    Hold,
    Flow,
    Dilute,
    Warm,
    Quench,
    Evaporate,
    Conduct,
    Ignite
}

/// <summary>
/// Bands rank a quantity against that quantity's Safe, Caution and Critical thresholds. An ignition
/// source that is a flame is always ranked Critical.
/// </summary>
public enum EBand
{
    Safe,
    Caution,
    Critical
}

public enum ELevelState
{
    Stable,
    Caution,
    Critical,
    Ready,
    Lost,
    Won
}

public enum ERemedyType
{
    FuelNeutralizer,
    WaterNeutralizer,
    ElectricityNeutralizer,
    HeatShield
}

public enum EConsumerServiceState
{
    Unknown,
    Disabled,
    Starved,
    Supplied,
    Producing
}

public enum EPropPowerStatus
{
    None,
    Powered,
    Unpowered
}

public enum EPropSwitchState
{
    Disabled,
    Enabled
}

public enum EDoorState
{
    Open,
    Closed
}

public enum ENetworkValueKind
{
    Amount,
    Intensity
}

public enum EForecastKind
{
    TerminalLoss,
    ReactorReady,
    ConsumerStarved,
    HazardGrowth,
    StructuralIntegrity
}

public enum EConventionSeverity
{
    Advisory,
    Violation
}

public enum ESolverChoiceKind
{
    InteractProp,
    RepairLeak,
    UseLeakRemedy,
    ApplyHeatShield,
    ActivateReactor
}

public enum EDifficultyBand
{
    Unsolved,
    Trivial,
    Low,
    Moderate,
    High
}

public enum ELevelGenerationComplexity
{
    Low,
    Medium,
    High
}

public enum ELevelGenerationProgressionStage
{
    Early,
    Mid,
    Late
}

public enum EAllSeeingEyeMarker
{
    None,
    Source,
    Consumer,
    Junction,
    Terminal,
    IsolationValve,
    SprinklerControl,
    SprinklerValve,
    RemedySupply,
    ReactorControl,
    Door,
    Fire
}

public enum EAllSeeingEyeOverlayMode
{
    Surface,
    Fuel,
    Water,
    Electricity
}

public enum EEditorTool
{
    Cursor,
    Floor,
    Wall,
    Underground,
    Flow,
    IsolationValve,
    Consumer,
    Junction,
    Door,
    AllSeeingEyeTerminal,
    SprinklerControl,
    SprinklerValve,
    RemedySupply,
    ReactorControl,
    Leak,
    SurfaceHazard,
    Heat,
    Fire,
    PropState,
    Robot,
    RequiredConsumers,
    StructuralIntegrity
}

public enum EEditorDragSourceKind
{
    None,
    Robot,
    Prop,
    LeakUnderground,
    LeakAccess
}
