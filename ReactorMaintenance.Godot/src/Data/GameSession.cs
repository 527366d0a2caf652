/*
 * Wraps one level's state for the Godot layer: each player action goes to SimulationEngine, whose
 * returned trace replaces LevelState, and the session then records the trace steps and feedback
 * strings and raises events. Initialize must run before any other member, because almost every
 * member dereferences LevelState and Retry relies on the snapshot taken there. That snapshot is a
 * serialized round-trip of the initialized level and serves as the restart point; SaveLevel
 * refreshes it. Editor calls go through LevelEditor and replace the state only when they succeed,
 * and CheckOutcome raises LevelWon or LevelLost after the state events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Data;

public sealed class GameSession
{
    private readonly SimulationEngine m_Engine = new();
    private readonly LevelValidator m_Validator = new();
    /// <summary>
    /// Null until Initialize runs; Retry dereferences it with the null-forgiving operator.
    /// </summary>
    private LevelState? m_StartSnapshot;

    public event StateChangedHandler? LevelStateChanged;
    public event StateChangedHandler? RobotMoved;
    public event StateChangedHandler? PulseAdvanced;
    public event StateChangedHandler? LevelWon;
    public event StateChangedHandler? LevelLost;

    public LevelState? LevelState { get; private set; }
    /// <summary>
    /// Stays empty until the first action that produces a trace, and Retry resets it to empty.
    /// </summary>
    public IReadOnlyList<string> LastPulseFeedback { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<LevelState> LastPulseSteps { get; private set; } = Array.Empty<LevelState>();
    public string LevelPath { get; private set; } = string.Empty;

    public delegate void StateChangedHandler(GameSession sender);

    /// <summary>
    /// These pass-throughs throw NullReferenceException if read before Initialize has set
    /// LevelState.
    /// </summary>
    public GridPosition RobotPosition => LevelState!.Robot.Position;
    public GlobalState GlobalState => LevelState!.Global;
    public IReadOnlyList<Forecast> Forecasts => LevelState!.Forecasts;
    public IReadOnlyList<LeakState> Leaks => LevelState!.Leaks;
    public IReadOnlyList<ReactorState> Reactors => LevelState!.Reactors;
    public IReadOnlyList<PropState> Props => LevelState!.Props;
    public ECellTerrain[] Terrain => LevelState!.Terrain;
    public SurfaceState[] Surface => LevelState!.Surface;
    public UndergroundCell[] UndergroundFuel => LevelState!.Fuel;
    public UndergroundCell[] UndergroundWater => LevelState!.Water;
    public UndergroundCell[] UndergroundElectricity => LevelState!.Electricity;

    public void Initialize(LevelState levelState, string levelPath)
    {
        LevelState = m_Engine.InitializeRuntimeState(levelState);
        LevelPath = levelPath;
        // Round-tripping through LevelSerializer builds the snapshot from serialized data instead
        // of reusing the live LevelState instance.
        m_StartSnapshot = LevelSerializer.Deserialize(LevelSerializer.Serialize(LevelState));
        // The snapshot gets runtime initialization here, and Retry initializes it once more when
        // it is restored.
        m_StartSnapshot = m_Engine.InitializeRuntimeState(m_StartSnapshot);
    }

    public bool MoveRobot(GridPosition destination)
    {
        // A disallowed move returns false before the engine is called, so no state or event
        // changes.
        if (!LevelState!.IsMovementAllowed(LevelState.Robot.Position, destination))
        {
            return false;
        }

        var startingPosition = LevelState.Robot.Position;
        var trace = m_Engine.MoveRobotWithPulseTrace(LevelState, destination);
        // The engine result is stored even if the robot ends up where it started.
        LevelState = trace.FinalState;
        // An unchanged position counts as a refused move: it returns false, keeps the previous
        // LastPulseSteps and feedback, and raises no event, although LevelState may already have
        // been replaced.
        if (LevelState.Robot.Position == startingPosition)
        {
            return false;
        }

        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);
        // When the move ends the level, only PulseAdvanced and the outcome event fire; RobotMoved
        // and LevelStateChanged are skipped.
        if (LevelState.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            OnPulseAdvanced();
            return true;
        }

        // A normal move raises RobotMoved and then LevelStateChanged, with no PulseAdvanced and no
        // outcome check.
        RobotMoved?.Invoke(this);
        LevelStateChanged?.Invoke(this);
        return true;
    }

    public bool InteractProp(GridPosition targetPosition)
    {
        // Once the level is Won or Lost, actions are refused without calling the engine.
        if (LevelState!.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return false;
        }

        var beforePulse = LevelState.Global.Pulse;
        var trace = m_Engine.InteractPropWithPulseTrace(LevelState, targetPosition);
        LevelState = trace.FinalState;
        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);

        // An unchanged pulse counter means the action did not advance time. For example, with
        // pulse 4 before and after and the level still running, LevelStateChanged fires and the
        // method returns false even if the state changed.
        if (LevelState.Global.Pulse == beforePulse)
        {
            LevelStateChanged?.Invoke(this);
            CheckOutcome();
            return LevelState.Global.LevelState is ELevelState.Won or ELevelState.Lost;
        }

        // A pulse advance raises PulseAdvanced and then the outcome check; LevelStateChanged is
        // not raised on this path.
        OnPulseAdvanced();
        return true;
    }

    public bool ConfigureJunction(GridPosition targetPosition, int junctionMode)
    {
        if (LevelState!.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return false;
        }

        var beforePulse = LevelState.Global.Pulse;
        var trace = m_Engine.ConfigureJunctionWithPulseTrace(LevelState, targetPosition, junctionMode);
        LevelState = trace.FinalState;
        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);

        // Same pulse comparison as InteractProp: true without a pulse only if this action ended
        // the level.
        if (LevelState.Global.Pulse == beforePulse)
        {
            LevelStateChanged?.Invoke(this);
            CheckOutcome();
            return LevelState.Global.LevelState is ELevelState.Won or ELevelState.Lost;
        }

        OnPulseAdvanced();
        return true;
    }

    public bool InteractLeak(ECarrierType carrier, bool useRemedy)
    {
        // Delegates with no target position.
        return InteractLeak(carrier, useRemedy, null);
    }

    public bool InteractLeak(ECarrierType carrier, bool useRemedy, GridPosition? targetPosition)
    {
        if (LevelState!.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return false;
        }

        var beforePulse = LevelState.Global.Pulse;
        var trace = m_Engine.InteractLeakWithPulseTrace(LevelState, carrier, useRemedy, targetPosition);
        LevelState = trace.FinalState;
        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);

        // Same pulse comparison as InteractProp: true without a pulse only if this action ended
        // the level.
        if (LevelState.Global.Pulse == beforePulse)
        {
            LevelStateChanged?.Invoke(this);
            CheckOutcome();
            return LevelState.Global.LevelState is ELevelState.Won or ELevelState.Lost;
        }

        OnPulseAdvanced();
        return true;
    }

    public bool ApplyHeatShield()
    {
        if (LevelState!.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return false;
        }

        var beforePulse = LevelState.Global.Pulse;
        var trace = m_Engine.ApplyHeatShieldWithPulseTrace(LevelState);
        LevelState = trace.FinalState;
        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);

        // Same pulse comparison as InteractProp: true without a pulse only if this action ended
        // the level.
        if (LevelState.Global.Pulse == beforePulse)
        {
            LevelStateChanged?.Invoke(this);
            CheckOutcome();
            return LevelState.Global.LevelState is ELevelState.Won or ELevelState.Lost;
        }

        OnPulseAdvanced();
        return true;
    }

    public bool ActivateReactor()
    {
        if (LevelState!.Global.LevelState is ELevelState.Won or ELevelState.Lost)
        {
            return false;
        }

        var beforePulse = LevelState.Global.Pulse;
        var trace = m_Engine.ActivateReactorWithPulseTrace(LevelState);
        LevelState = trace.FinalState;
        LastPulseSteps = trace.Steps;
        LastPulseFeedback = CreatePulseFeedback(LevelState);

        // Unlike the other actions, this returns true whenever the level was still running,
        // whether or not a pulse passed.
        if (LevelState.Global.Pulse == beforePulse)
        {
            LevelStateChanged?.Invoke(this);
            CheckOutcome();
        }
        else
        {
            OnPulseAdvanced();
        }

        return true;
    }

    /// <summary>
    /// Asks the engine to compute forecasts now, whereas the Forecasts property returns the list
    /// stored in LevelState.
    /// </summary>
    public IReadOnlyList<Forecast> GetForecasts()
    {
        return m_Engine.Forecast(LevelState!);
    }

    public void Retry()
    {
        // Restores the level from the last start snapshot, clears the previous pulse data, and
        // raises only LevelStateChanged.
        LevelState = m_Engine.InitializeRuntimeState(m_StartSnapshot!);
        LastPulseSteps = Array.Empty<LevelState>();
        LastPulseFeedback = Array.Empty<string>();
        LevelStateChanged?.Invoke(this);
    }

    public void ApplyEditorTool(GridPosition position, EditorToolCommand command)
    {
        // Always replaces the state and raises LevelStateChanged; no validation happens here.
        LevelState = LevelEditor.Apply(LevelState!, position, command);
        LevelStateChanged?.Invoke(this);
    }

    public LevelEditor.MoveOccupantResult TryMoveEditorOccupant(GridPosition source, GridPosition destination)
    {
        var result = LevelEditor.TryMoveOccupant(LevelState!, source, destination);
        // On failure the result is returned unchanged and LevelState and events are left
        // untouched.
        if (!result.Success)
        {
            return result;
        }

        LevelState = result.Level!;
        LevelStateChanged?.Invoke(this);
        return result;
    }

    public LevelEditor.MoveOccupantResult TryMoveEditorOccupant(
        GridPosition source,
        GridPosition destination,
        EEditorDragSourceKind sourceKind
    )
    {
        var result = LevelEditor.TryMoveOccupant(LevelState!, source, destination, sourceKind);
        if (!result.Success)
        {
            return result;
        }

        LevelState = result.Level!;
        LevelStateChanged?.Invoke(this);
        return result;
    }

    public LevelEditor.EditResult TryDeleteEditorUnderground(GridPosition position, ECarrierType carrier)
    {
        var result = LevelEditor.TryDeleteUnderground(LevelState!, position, carrier);
        if (!result.Success)
        {
            return result;
        }

        LevelState = result.Level!;
        LevelStateChanged?.Invoke(this);
        return result;
    }

    public LevelEditor.EditResult TryDeleteEditorProp(GridPosition position)
    {
        var result = LevelEditor.TryDeleteProp(LevelState!, position);
        if (!result.Success)
        {
            return result;
        }

        LevelState = result.Level!;
        LevelStateChanged?.Invoke(this);
        return result;
    }

    public LevelEditor.EditResult TryDeleteEditorLeak(GridPosition position, ECarrierType carrier)
    {
        var result = LevelEditor.TryDeleteLeak(LevelState!, position, carrier);
        if (!result.Success)
        {
            return result;
        }

        LevelState = result.Level!;
        LevelStateChanged?.Invoke(this);
        return result;
    }

    public string ValidateForSave()
    {
        // Reports the first error if any, otherwise the first warning, otherwise the fixed valid
        // message.
        var report = m_Validator.Validate(LevelState!);
        if (!report.IsValid)
        {
            return report.Errors[0].Message;
        }

        return report.Warnings.Count > 0 ? report.Warnings[0].Message : "Level is valid.";
    }

    public void SaveLevel()
    {
        // Save throws before writing on validation or file errors, so the snapshot below is
        // refreshed only after a successful write.
        LevelStateLoader.Save(LevelPath, LevelState!);
        // After saving, Retry resets to the saved layout instead of the one loaded in Initialize.
        m_StartSnapshot = LevelSerializer.Deserialize(LevelSerializer.Serialize(LevelState!));
        m_StartSnapshot = m_Engine.InitializeRuntimeState(m_StartSnapshot);
    }

    private void OnPulseAdvanced()
    {
        PulseAdvanced?.Invoke(this);
        CheckOutcome();
    }

    private static IReadOnlyList<string> CreatePulseFeedback(LevelState level)
    {
        var feedback = new List<string>();
        // Messages are added in a fixed order: ready, the three starved carriers, wet-electric,
        // then heat.
        if (level.Global.LevelState == ELevelState.Ready)
        {
            feedback.Add("Reactor ready");
        }

        if (level.Props.Any(prop => prop.Type == EPropType.Consumer && prop.ServiceStateFor(ECarrierType.Fuel) == EConsumerServiceState.Starved))
        {
            feedback.Add("Fuel consumer starved");
        }

        if (level.Props.Any(prop => prop.Type == EPropType.Consumer && prop.ServiceStateFor(ECarrierType.Water) == EConsumerServiceState.Starved))
        {
            feedback.Add("Water consumer starved");
        }

        if (level.Props.Any(prop => prop.Type == EPropType.Consumer && prop.ServiceStateFor(ECarrierType.Electricity) == EConsumerServiceState.Starved))
        {
            feedback.Add("Electricity consumer starved");
        }

        if (level.Surface.Any(surface => surface.IsWetElectricUnsafe()))
        {
            feedback.Add("Wet-electric risk");
        }

        // A single surface cell at or above the robot heat safety threshold from Balancing.Current
        // is enough.
        if (level.Surface.Any(surface => surface.Heat >= Balancing.Current.RobotHeatSafetyThreshold))
        {
            feedback.Add("Heat danger");
        }

        // If no condition matched, the feedback is the single global status string.
        return feedback.Count > 0 ? feedback : new List<string> { level.Global.Status };
    }

    private void CheckOutcome()
    {
        // Won is checked first, so at most one outcome event fires per call.
        if (LevelState!.Global.LevelState == ELevelState.Won)
        {
            LevelWon?.Invoke(this);
        }
        else if (LevelState.Global.LevelState == ELevelState.Lost)
        {
            LevelLost?.Invoke(this);
        }
    }
}
