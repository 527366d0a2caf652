/*
 * Runs turns over immutable LevelState records. Each action gets a resolve callback, and calling
 * it runs a pulse: the pulse count rises, then up to StepsPerPulse steps each chain the systems in
 * a fixed order, stopping once the level is won or lost, and then surface durations advance.
 * Moving the robot is given no callback, so it never runs a pulse. Forecasts are rebuilt only
 * while powered terminal access is active. Forecasting resolves pulses with forecasts off, so it
 * cannot recurse back into itself.
 */
namespace ReactorMaintenance.Simulation;

/// <summary>The state after an action, and the state after every simulation step of the pulse it resolved.</summary>
public sealed record PulseTrace(LevelState FinalState, IReadOnlyList<LevelState> Steps);

/// <summary>The turn engine: takes the player's actions and resolves a pulse after each lengthy one.</summary>
public sealed class SimulationEngine
{
    /// <summary>
    /// Settles a freshly loaded level without a pulse: propagation, consumers and reactor state,
    /// then forecasts.
    /// </summary>
    public LevelState InitializeRuntimeState(LevelState level)
    {
        var settled = NetworkPropagationSystem.Propagate(level);
        settled = ReactorSystem.DeriveState(ConsumerSystem.Resolve(settled));
        return WithForecasts(settled);
    }

    /// <summary>
    /// No pulse is resolved, so the trace carries no steps.
    /// </summary>
    public PulseTrace MoveRobotWithPulseTrace(LevelState level, GridPosition destination) =>
        new(WithForecasts(PlayerActionSystem.MoveRobot(level, destination)), []);

    /// <summary>
    /// This wrapper and the other plain wrappers return only the final state and drop the steps.
    /// </summary>
    public LevelState InteractProp(LevelState level, GridPosition targetPosition) =>
        InteractPropWithPulseTrace(level, targetPosition).FinalState;

    public PulseTrace InteractPropWithPulseTrace(LevelState level, GridPosition targetPosition) =>
        Act(resolve => PlayerActionSystem.InteractProp(level, targetPosition, resolve));

    public PulseTrace ConfigureJunctionWithPulseTrace(LevelState level, GridPosition targetPosition, int junctionMode) =>
        Act(resolve => PlayerActionSystem.ConfigureJunction(level, targetPosition, junctionMode, resolve));

    public LevelState InteractLeak(LevelState level, ECarrierType carrier, bool useRemedy) =>
        InteractLeakWithPulseTrace(level, carrier, useRemedy, null).FinalState;

    public PulseTrace InteractLeakWithPulseTrace(LevelState level, ECarrierType carrier, bool useRemedy, GridPosition? targetPosition) =>
        Act(resolve => PlayerActionSystem.InteractLeak(level, carrier, useRemedy, targetPosition, resolve));

    public LevelState ApplyHeatShield(LevelState level) => ApplyHeatShieldWithPulseTrace(level).FinalState;

    public PulseTrace ApplyHeatShieldWithPulseTrace(LevelState level) =>
        Act(resolve => PlayerActionSystem.ApplyHeatShield(level, resolve));

    /// <summary>Activates the reactor whose control the robot stands on.</summary>
    public PulseTrace ActivateReactorWithPulseTrace(LevelState level) =>
        Act(resolve => level.Reactors.Any(reactor => reactor.ControlPosition == level.Robot.Position)
            ? resolve(ReactorSystem.Activate(level))
            : ReactorSystem.Activate(level));

    /// <summary>
    /// Passes ResolvePulse with forecasts off; with them on, WithForecasts would call Forecast
    /// again for every simulated turn.
    /// </summary>
    public IReadOnlyList<Forecast> Forecast(LevelState level) =>
        ForecastSystem.Forecast(level, turn => ResolvePulse(turn, withForecasts: false).FinalState);

    /// <summary>
    /// The action decides whether to call resolve, for example only when the robot stands on a
    /// reactor control.
    /// </summary>
    private PulseTrace Act(Func<Func<LevelState, LevelState>, LevelState> action)
    {
        PulseTrace? trace = null;
        // The callback keeps the trace of the pulse it resolves, so the steps reach the caller
        // next to the action's final state.
        var final = action(acted => (trace = ResolvePulse(acted, withForecasts: true)).FinalState);
        // An action that never calls resolve yields its state unchanged, with no steps.
        return trace ?? new PulseTrace(final, []);
    }

    private PulseTrace ResolvePulse(LevelState level, bool withForecasts)
    {
        var steps = new List<LevelState>();
        // Step 0 marks the state before the first step of the new pulse.
        var current = level with { Global = level.Global with { Pulse = level.Global.Pulse + 1, Step = 0 } };
        // The end check comes before each step. With 7 steps and a loss at step 3, the trace holds
        // 3 states, and an already ended level runs none, though its pulse count still rises.
        for (var step = 1; step <= Balancing.Current.StepsPerPulse && !IsOver(current); step++)
        {
            current = ResolveStep(current with { Global = current.Global with { Step = step } });
            steps.Add(current);
        }

        // Durations advance once per pulse, even after an early end.
        current = SurfaceInteractionSystem.AdvanceDurations(current);
        return new PulseTrace(withForecasts ? WithForecasts(current) : current, steps);
    }

    private static LevelState ResolveStep(LevelState level)
    {
        // Order matters, since each system reads the previous one's output: leaks and sprinklers
        // act on the propagated network, consumers then resolve, and robot safety sees the final
        // hazards.
        level = NetworkPropagationSystem.Propagate(level);
        level = NetworkPressureDebtSystem.Apply(level);
        level = StructuralIntegritySystem.Resolve(level);
        level = LeakSystem.Inject(level);
        level = SprinklerSystem.Discharge(level);
        level = SurfaceInteractionSystem.Resolve(level);
        level = ConsumerSystem.Resolve(level);
        level = ReactorSystem.DeriveState(level);
        return RobotSafetySystem.ResolveEntry(level);
    }

    private LevelState WithForecasts(LevelState level) =>
        level with { Forecasts = level.HasActivePoweredTerminalAccess() ? Forecast(level) : [] };

    private static bool IsOver(LevelState level) => level.Global.LevelState is ELevelState.Won or ELevelState.Lost;
}
