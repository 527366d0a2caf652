/*
 * Drives the engine on Plant and a small split network, checking what each robot action costs and
 * changes. Moves cost no pulse; prop, leak, junction and shield actions here each resolve one
 * pulse of StepsPerPulse steps, unless refused, which sets a status and leaves the pulse count
 * alone, or unless the level is lost mid-pulse.
 */
using ReactorMaintenance.Simulation;

public class SimulationEngineTests
{
    private readonly SimulationEngine m_Engine = new();

    [Fact]
    public void RobotMovesToFloorButNotIntoWallsOrClosedDoors()
    {
        // From (1,2), (2,2) is open floor and (0,2) is the wall column; from (3,3) the closed door
        // at (4,3) blocks.
        var level = TestLevels.Play(TestLevels.Plant);

        var moved = m_Engine.MoveRobotWithPulseTrace(level, new GridPosition(2, 2));
        var intoWall = m_Engine.MoveRobotWithPulseTrace(level, new GridPosition(0, 2));
        var intoDoor = m_Engine.MoveRobotWithPulseTrace(level.At(3, 3), new GridPosition(4, 3));

        Assert.Equal(new GridPosition(2, 2), moved.FinalState.Robot.Position);
        Assert.Empty(moved.Steps);
        Assert.Equal(0, moved.FinalState.Global.Pulse);
        Assert.Equal(new GridPosition(1, 2), intoWall.FinalState.Robot.Position);
        Assert.Equal("MOVE BLOCKED", intoWall.FinalState.Global.Status);
        Assert.Equal(new GridPosition(3, 3), intoDoor.FinalState.Robot.Position);
    }

    [Fact]
    public void PoweredDoorOpensAndLetsTheRobotThrough()
    {
        // The door sits on the electricity line along row 3, fed by the enabled source at (5,3),
        // so interacting from (3,3) opens it.
        var level = TestLevels.Play(TestLevels.Plant).At(3, 3);

        var opened = m_Engine.InteractPropWithPulseTrace(level, new GridPosition(4, 3)).FinalState;
        var through = m_Engine.MoveRobotWithPulseTrace(opened, new GridPosition(4, 3)).FinalState;

        Assert.Equal(EDoorState.Open, opened.GetProp(new GridPosition(4, 3)).DoorState);
        Assert.Equal(new GridPosition(4, 3), through.Robot.Position);
    }

    [Fact]
    public void UnpoweredDoorStaysClosed()
    {
        // Disabling that source leaves the door unpowered, so the same interaction keeps it
        // closed.
        var level = TestLevels.Play(TestLevels.Plant.Replace("5,3 flow carrier=electricity state=enabled", "5,3 flow carrier=electricity state=disabled")).At(3, 3);

        var result = m_Engine.InteractPropWithPulseTrace(level, new GridPosition(4, 3)).FinalState;

        Assert.Equal(EDoorState.Closed, result.GetProp(new GridPosition(4, 3)).DoorState);
    }

    [Fact]
    public void TogglingASourceResolvesOnePulseUntilTheReactorIsReadyAndActivationWins()
    {
        var level = TestLevels.Play(TestLevels.Plant);

        // Enabling the fuel source at (1,1) sends fuel past the consumer at (2,1) to the reactor
        // at (3,1); the trace holds one entry per step, numbered from 1.
        var toggled = m_Engine.InteractPropWithPulseTrace(level, new GridPosition(1, 1));
        var ready = toggled.FinalState;
        // Activation works from (3,2), the floor cell below the reactor.
        var won = m_Engine.InteractPropWithPulseTrace(ready.At(3, 2), new GridPosition(3, 1)).FinalState;

        Assert.Equal(1, ready.Global.Pulse);
        Assert.Equal(Balancing.Current.StepsPerPulse, toggled.Steps.Count);
        Assert.Equal(Enumerable.Range(1, Balancing.Current.StepsPerPulse), toggled.Steps.Select(step => step.Global.Step));
        Assert.True(ready.GetUnderground(new GridPosition(3, 1), ECarrierType.Fuel).Amount > 0f);
        Assert.Equal(EConsumerServiceState.Producing, ready.GetProp(new GridPosition(2, 1)).ServiceState);
        Assert.True(ready.Reactors[0].Ready);
        Assert.Equal(ELevelState.Ready, ready.Global.LevelState);
        Assert.Equal(ELevelState.Won, won.Global.LevelState);
        Assert.True(won.Reactors[0].Activated);
    }

    [Fact]
    public void ReactorIsNotReadyWhileRequiredConsumersAreMissing()
    {
        // Plant has one fuel consumer, so a requirement of two keeps the reactor unready after the
        // same toggle.
        var level = TestLevels.Play(TestLevels.Plant.Replace("required: fuel=1", "required: fuel=2"));

        var result = m_Engine.InteractProp(level, new GridPosition(1, 1));

        Assert.False(result.Reactors[0].Ready);
        Assert.NotEqual(ELevelState.Ready, result.Global.LevelState);
    }

    [Fact]
    public void ClosedIsolationValveStopsTheFlow()
    {
        // A closed valve takes the consumer's place at (2,1); fuel then stays at the source and
        // (3,1) gets none.
        var level = TestLevels.Play(TestLevels.Plant.Replace("""
            1,2 robot
            """, """
            1,2 robot
            2,1 valve carrier=fuel state=closed
            """).Replace("2,1 consumer state=enabled\n", ""));

        var result = m_Engine.InteractProp(level, new GridPosition(1, 1));

        Assert.True(result.GetUnderground(new GridPosition(1, 1), ECarrierType.Fuel).Amount > 0f);
        Assert.Equal(0f, result.GetUnderground(new GridPosition(3, 1), ECarrierType.Fuel).Amount);
    }

    [Fact]
    public void ReachableLeakIsRepaired()
    {
        // From (2,3) the robot is next to the leak at (2,4); the false flag asks for no remedy,
        // and the repair costs one pulse.
        var level = TestLevels.Play(TestLevels.Plant).At(2, 3);

        var trace = m_Engine.InteractLeakWithPulseTrace(level, ECarrierType.Fuel, false, new GridPosition(2, 4));

        Assert.True(trace.FinalState.Leaks[0].Repaired);
        Assert.Equal(EUndergroundState.Intact, trace.FinalState.GetUnderground(new GridPosition(2, 4), ECarrierType.Fuel).State);
        Assert.Equal(1, trace.FinalState.Global.Pulse);
    }

    [Fact]
    public void RemedyIsPickedUpAndAHeatShieldApplied()
    {
        // Picking up the remedy at (1,4) and applying the shield are separate actions, one pulse
        // each, hence pulse 2.
        var level = TestLevels.Play(TestLevels.Plant).At(1, 3);

        var picked = m_Engine.InteractProp(level, new GridPosition(1, 4));
        var shielded = m_Engine.ApplyHeatShield(picked);

        Assert.Equal(1, picked.Robot.HeatShields);
        Assert.True(picked.GetProp(new GridPosition(1, 4)).Depleted);
        Assert.Equal(0, shielded.Robot.HeatShields);
        Assert.Equal(Balancing.Current.HeatShieldSteps, shielded.Robot.HeatImmunitySteps);
        Assert.Equal(2, shielded.Global.Pulse);
    }

    [Fact]
    public void RefusedActionsLeaveThePulseUnchanged()
    {
        var level = TestLevels.Play(TestLevels.Plant);

        // Each call is refused: the door is out of reach from (1,2), no leak is reachable from
        // there, no shield is held, the remedy flag is set with none held, and a fire is not
        // interactive.
        var farProp = m_Engine.InteractPropWithPulseTrace(level, new GridPosition(4, 3));
        var noLeak = m_Engine.InteractLeakWithPulseTrace(level, ECarrierType.Fuel, false, null);
        var noShield = m_Engine.ApplyHeatShieldWithPulseTrace(level);
        var noRemedy = m_Engine.InteractLeakWithPulseTrace(level.At(2, 3), ECarrierType.Fuel, true, null);
        var notInteractive = m_Engine.InteractPropWithPulseTrace(TestLevels.Play(TestLevels.Plant.Replace("1,2 robot", "1,2 robot\n2,2 fire")), new GridPosition(2, 2));
        // A refusal does not block later play: the toggle after it still runs one pulse.
        var toggledAfterRefusal = m_Engine.InteractProp(notInteractive.FinalState, new GridPosition(1, 1));

        Assert.All(new[] { farProp, noLeak, noShield, noRemedy, notInteractive }, trace =>
        {
            Assert.Equal(0, trace.FinalState.Global.Pulse);
            Assert.Empty(trace.Steps);
        });
        Assert.Equal("PROP OUT OF REACH", farProp.FinalState.Global.Status);
        Assert.Equal("NO REACHABLE LEAK", noLeak.FinalState.Global.Status);
        Assert.Equal("NO REMEDY", noRemedy.FinalState.Global.Status);
        Assert.Equal("PROP NOT INTERACTIVE", notInteractive.FinalState.Global.Status);
        Assert.Equal(1, toggledAfterRefusal.Global.Pulse);
    }

    [Fact]
    public void BurningFuelReachingTerminalHeatLosesTheLevelAndStopsThePulse()
    {
        // Adds a burning fuel cell at (6,4) by appending a surface section and inserting an
        // entities section with a fire ahead of it.
        var level = TestLevels.Play(TestLevels.Plant + """

            [surface]
            6,4 fuel=7 heat=9

            """.Replace("[surface]", "[entities]\n6,4 fire\n\n[surface]")).At(2, 3);

        // With no position given, the robot at (2,3) still reaches the leak at (2,4), and the
        // repair's pulse ends in a terminal loss from the fire.
        var trace = m_Engine.InteractLeakWithPulseTrace(level, ECarrierType.Fuel, false, null);

        Assert.Equal(ELevelState.Lost, trace.FinalState.Global.LevelState);
        Assert.True(trace.FinalState.Global.TerminalLoss);
        // The pulse stops at the loss, before its full step count, and a later interaction is
        // refused with NO CONTROL.
        Assert.True(trace.Steps.Count < Balancing.Current.StepsPerPulse);
        Assert.Equal("NO CONTROL", m_Engine.InteractPropWithPulseTrace(trace.FinalState, new GridPosition(2, 4)).FinalState.Global.Status);
    }

    [Fact]
    public void EnteringAnElectrifiedCellLosesTheLevel()
    {
        var level = TestLevels.Play(TestLevels.Plant + """

            [surface]
            2,2 electricity=7

            """);

        // Stepping onto surface electricity at (2,2) ends the level at once.
        var result = m_Engine.MoveRobotWithPulseTrace(level, new GridPosition(2, 2)).FinalState;

        Assert.Equal(ELevelState.Lost, result.Global.LevelState);
        Assert.Equal("UNSAFE ENTRY LOSS", result.Global.Status);
    }

    [Fact]
    public void ForecastsAreKeptOnlyWhileTheRobotHasPoweredTerminalAccess()
    {
        // From (6,2) the robot reaches the eye terminal at (6,3), which sits on the powered
        // electricity line.
        var level = TestLevels.Play(TestLevels.Plant).At(6, 2);

        var used = m_Engine.InteractProp(level, new GridPosition(6, 3));
        var away = m_Engine.MoveRobotWithPulseTrace(used, new GridPosition(5, 2)).FinalState;
        // Two moves, to (5,2) and then (5,1), take the robot away from the terminal, and the
        // stored forecasts are cleared.
        away = m_Engine.MoveRobotWithPulseTrace(away, new GridPosition(5, 1)).FinalState;

        Assert.True(used.HasActivePoweredTerminalAccess());
        // With the fuel source still disabled, the consumer at (2,1) is forecast to starve; the
        // stored list matches a fresh Forecast call.
        Assert.Contains(used.Forecasts, forecast => forecast.Kind == EForecastKind.ConsumerStarved && forecast.Position == new GridPosition(2, 1));
        Assert.Equal(used.Forecasts, m_Engine.Forecast(used));
        Assert.False(away.HasActivePoweredTerminalAccess());
        Assert.Empty(away.Forecasts);
    }

    [Fact]
    public void JunctionSplitsFlowByItsRatio()
    {
        // Fuel from the source at (1,2) reaches the junction at (3,2), which has three outflows:
        // north (3,1), east (4,2) and south (3,3).
        var level = TestLevels.Play("""
            name: Split
            size: 7 5
            required: fuel=0 coolant=0 electricity=0

            [terrain]
            #######
            #.....#
            #.....#
            #.....#
            #######

            [fuel]
            .......
            ...=...
            .====..
            ...=...
            .......

            [entities]
            1,2 flow carrier=fuel state=enabled
            3,2 junction carrier=fuel mode=0
            4,3 robot

            """);
        GridPosition north = new(3, 1), east = new(4, 2), south = new(3, 3);

        // The robot at (4,3) targets (4,2), a plain fuel cell, so the call is refused with NO
        // JUNCTION.
        var reconfigured = m_Engine.ConfigureJunctionWithPulseTrace(level, east, 3);
        var evenSplit = m_Engine.ConfigureJunctionWithPulseTrace(level.At(4, 2), new GridPosition(3, 2), 3).FinalState;

        // Runtime initialization already runs the enabled source: with mode 0, north gets nothing
        // while east and south get equal amounts.
        Assert.Equal(0f, level.GetUnderground(north, ECarrierType.Fuel).Amount);
        Assert.True(level.GetUnderground(east, ECarrierType.Fuel).Amount > 0f);
        Assert.Equal(level.GetUnderground(east, ECarrierType.Fuel).Amount, level.GetUnderground(south, ECarrierType.Fuel).Amount);
        Assert.Equal("NO JUNCTION", reconfigured.FinalState.Global.Status);
        // After mode 3 and one pulse, north holds the same nonzero amount as east.
        Assert.Equal(3, evenSplit.GetProp(new GridPosition(3, 2)).JunctionMode);
        Assert.Equal(1, evenSplit.Global.Pulse);
        Assert.Equal(evenSplit.GetUnderground(east, ECarrierType.Fuel).Amount, evenSplit.GetUnderground(north, ECarrierType.Fuel).Amount);
        Assert.True(evenSplit.GetUnderground(north, ECarrierType.Fuel).Amount > 0f);
    }

    [Fact]
    public void WeakenedCellUnderPressureStartsLeakingOntoTheSurface()
    {
        // Integrity 3 on the fuel cell at (2,1) weakens it, so fuel pressure from the toggle turns
        // it into an unrepaired leak with fuel spilling onto the surface above.
        var level = TestLevels.Play(TestLevels.Plant + """

            [integrity]
            fuel 2,1=3

            """);

        var result = m_Engine.InteractProp(level, new GridPosition(1, 1));

        Assert.Equal(EUndergroundState.Leaking, result.GetUnderground(new GridPosition(2, 1), ECarrierType.Fuel).State);
        Assert.Contains(result.Leaks, leak => leak.Carrier == ECarrierType.Fuel && leak.AccessPosition == new GridPosition(2, 1) && !leak.Repaired);
        Assert.True(result.GetSurface(new GridPosition(2, 1)).Fuel > 0f);
    }
}
