/*
 * Defines the immutable records that hold a whole level: positions, the underground and surface
 * layers, props, leaks, reactors, the robot's position and inventory, and the global status. Every
 * change is made by a with-copy. Record value equality lets positions and leaks act as set and
 * dictionary keys.
 */
namespace ReactorMaintenance.Simulation;

/// <summary>A cell coordinate; a reference type so that a missing position is <c>null</c>.</summary>
public sealed record GridPosition(int X, int Y)
{
    /// <summary>
    /// The distance adds the two axis distances; from (1,2) to (4,0) it is 3 + 2 = 5.
    /// </summary>
    public int ManhattanDistance(GridPosition other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);

    /// <summary>
    /// North is Y - 1. The order is north, south, east, west, which differs from the junction
    /// branch order. Neighbours may lie off the grid, so callers filter them with InBounds.
    /// </summary>
    public IEnumerable<GridPosition> NorthSouthEastWestNeighbors()
    {
        yield return new GridPosition(X, Y - 1);
        yield return new GridPosition(X, Y + 1);
        yield return new GridPosition(X + 1, Y);
        yield return new GridPosition(X - 1, Y);
    }
}

/// <summary>A whole level: its grid layers, props, leaks, reactors, robot and global state.</summary>
public sealed record LevelState
{
    public string Name { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public ECellTerrain[] Terrain { get; init; } = [];
    public UndergroundCell[] Fuel { get; init; } = [];
    public UndergroundCell[] Water { get; init; } = [];
    public UndergroundCell[] Electricity { get; init; } = [];
    public SurfaceState[] Surface { get; init; } = [];
    public PropState[] Props { get; init; } = [];
    public IReadOnlyList<LeakState> Leaks { get; init; } = [];
    public IReadOnlyList<ReactorState> Reactors { get; init; } = [];
    /// <summary>
    /// These hold how many consumers of each carrier the level requires; LevelGenerator fills them
    /// from its request.
    /// </summary>
    public int RequiredFuelConsumers { get; init; }
    public int RequiredWaterConsumers { get; init; }
    public int RequiredElectricityConsumers { get; init; }
    public RobotState Robot { get; init; } = new();
    public GlobalState Global { get; init; } = new();
    public IReadOnlyList<Forecast> Forecasts { get; init; } = [];
}

public sealed record UndergroundCell
{
    public EUndergroundState State { get; init; }
    public float Amount { get; init; }
    public float Intensity { get; init; }
    /// <summary>
    /// A new cell starts at the maximum integrity from the current Balancing.
    /// </summary>
    public int StructuralIntegrity { get; init; } = Balancing.Current.MaxStructuralIntegrity;
    /// <summary>
    /// Any state other than Absent counts as present, and CarriesFlow applies the same test.
    /// </summary>
    public bool IsPresent => State != EUndergroundState.Absent;
    public bool CarriesFlow => IsPresent;
}

public sealed record SurfaceState
{
    public float Fuel { get; init; }
    public float Water { get; init; }
    public float Electricity { get; init; }
    public float Heat { get; init; }
    public int FuelBlockTurns { get; init; }
    public int WaterBlockTurns { get; init; }
    public int ElectricityBlockTurns { get; init; }
}

public sealed record PropState
{
    public EPropType Type { get; init; }
    public ECarrierType Carrier { get; init; }
    public EPropSwitchState SwitchState { get; init; }
    public EDoorState DoorState { get; init; }
    public int JunctionMode { get; init; }
    public GridPosition? LinkedPosition { get; init; }
    public GridPosition? OutletPosition { get; init; }
    public ERemedyType RemedyType { get; init; }
    public int ReactorId { get; init; }
    public bool Active { get; init; }
    public bool Depleted { get; init; }
    public EConsumerServiceState ServiceState { get; init; }
    public EConsumerServiceState FuelServiceState { get; init; }
    public EConsumerServiceState WaterServiceState { get; init; }
    public EConsumerServiceState ElectricityServiceState { get; init; }
    public bool IsEnabled => SwitchState == EPropSwitchState.Enabled;
    /// <summary>
    /// A door is open when its DoorState is Open; any other prop is open when it is switched
    /// Enabled.
    /// </summary>
    public bool IsOpen => Type == EPropType.Door ? DoorState == EDoorState.Open : IsEnabled;

    /// <summary>
    /// Any value other than the three carriers throws.
    /// </summary>
    public EConsumerServiceState ServiceStateFor(ECarrierType carrier) => carrier switch
    {
        ECarrierType.Fuel => FuelServiceState,
        ECarrierType.Water => WaterServiceState,
        ECarrierType.Electricity => ElectricityServiceState,
        _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
    };
}

public sealed record RobotState
{
    public GridPosition Position { get; init; } = new(0, 0);
    public int HeatShields { get; init; }
    public int FuelNeutralizers { get; init; }
    public int WaterNeutralizers { get; init; }
    public int ElectricityNeutralizers { get; init; }
    public int HeatImmunitySteps { get; init; }

    /// <summary>
    /// Each remedy maps to its own counter, and HeatShield maps to the shield count; any other
    /// value throws.
    /// </summary>
    public int Count(ERemedyType remedy) => remedy switch
    {
        ERemedyType.FuelNeutralizer => FuelNeutralizers,
        ERemedyType.WaterNeutralizer => WaterNeutralizers,
        ERemedyType.ElectricityNeutralizer => ElectricityNeutralizers,
        ERemedyType.HeatShield => HeatShields,
        _ => throw new ArgumentOutOfRangeException(nameof(remedy), remedy, "Unsupported remedy.")
    };

    public RobotState Add(ERemedyType remedy, int count) => remedy switch
    {
        ERemedyType.FuelNeutralizer => this with { FuelNeutralizers = FuelNeutralizers + count },
        ERemedyType.WaterNeutralizer => this with { WaterNeutralizers = WaterNeutralizers + count },
        ERemedyType.ElectricityNeutralizer => this with { ElectricityNeutralizers = ElectricityNeutralizers + count },
        ERemedyType.HeatShield => this with { HeatShields = HeatShields + count },
        _ => throw new ArgumentOutOfRangeException(nameof(remedy), remedy, "Unsupported remedy.")
    };

    /// <summary>
    /// Spend never drops below zero. A robot holding 2 shields ends with 1, while one holding 0
    /// comes back unchanged.
    /// </summary>
    public RobotState Spend(ERemedyType remedy) => Count(remedy) > 0 ? Add(remedy, -1) : this;
}

/// <summary>
/// UndergroundPosition is the leaking network cell, and AccessPosition is the cell the solver
/// targets to repair it.
/// </summary>
public sealed record LeakState
{
    public ECarrierType Carrier { get; init; }
    public GridPosition UndergroundPosition { get; init; } = new(0, 0);
    public GridPosition AccessPosition { get; init; } = new(0, 0);
    public bool Repaired { get; init; }
}

public sealed record ReactorState
{
    public int ReactorId { get; init; }
    public GridPosition ControlPosition { get; init; } = new(0, 0);
    /// <summary>
    /// Ready gates the solver's activation choice for this reactor's control.
    /// </summary>
    public bool Ready { get; init; }
    public bool Activated { get; init; }
}

public sealed record GlobalState
{
    public ELevelState LevelState { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool TerminalLoss { get; init; }
    public int Pulse { get; init; }
    public int Step { get; init; }
}

public sealed record Forecast(EForecastKind Kind, GridPosition? Position, int Turns, string Message);
