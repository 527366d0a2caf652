/*
 * Applies editor tools, drags and deletes to a freshly parsed test plant and checks the LevelState
 * that comes back. Apply fixes every command field except tool, cell and carrier, so calls differ
 * only in what they name, and a command that changes nothing returns the very same instance. Moves
 * and deletes report Success, a Reason and the resulting Level.
 */
using ReactorMaintenance.Simulation;

public class LevelEditorTests
{
    /// <summary>
    /// A cell without a prop, as the failed prop delete shows, and the default target of the
    /// placing tools.
    /// </summary>
    private static readonly GridPosition s_Cell = new(5, 1);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own parse of the
    /// plant.
    /// </summary>
    private readonly LevelState m_Level = TestLevels.Parse(TestLevels.Plant);

    private LevelState Apply(EEditorTool tool, GridPosition? position = null, ECarrierType carrier = ECarrierType.Fuel) =>
        LevelEditor.Apply(m_Level, position ?? s_Cell, new EditorToolCommand { Tool = tool, Carrier = carrier, RemedyType = ERemedyType.WaterNeutralizer, RequiredConsumers = 5, StructuralIntegrity = 4 });

    [Fact]
    public void EachToolChangesTheClickedCell()
    {
        Assert.Same(m_Level, Apply(EEditorTool.Cursor));
        Assert.Equal(ECellTerrain.Wall, Apply(EEditorTool.Wall).GetTerrain(s_Cell));
        Assert.Equal(ECellTerrain.Floor, Apply(EEditorTool.Floor, new GridPosition(4, 2)).GetTerrain(new GridPosition(4, 2)));
        Assert.Equal(EUndergroundState.Intact, Apply(EEditorTool.Underground, carrier: ECarrierType.Water).GetUnderground(s_Cell, ECarrierType.Water).State);
        Assert.Equal(new PropState { Type = EPropType.Flow, Carrier = ECarrierType.Water, SwitchState = EPropSwitchState.Enabled }, Apply(EEditorTool.Flow, carrier: ECarrierType.Water).GetProp(s_Cell));
        Assert.Equal(EPropType.IsolationValve, Apply(EEditorTool.IsolationValve).GetProp(s_Cell).Type);
        Assert.Equal(EPropType.Consumer, Apply(EEditorTool.Consumer).GetProp(s_Cell).Type);
        Assert.Equal(EPropType.Junction, Apply(EEditorTool.Junction).GetProp(s_Cell).Type);
        Assert.Equal(EPropType.AllSeeingEyeTerminal, Apply(EEditorTool.AllSeeingEyeTerminal).GetProp(s_Cell).Type);
        Assert.Equal(EPropType.Fire, Apply(EEditorTool.Fire).GetProp(s_Cell).Type);
        Assert.Equal(ERemedyType.WaterNeutralizer, Apply(EEditorTool.RemedySupply).GetProp(s_Cell).RemedyType);
        Assert.Equal(EDoorState.Open, Apply(EEditorTool.Door, new GridPosition(4, 3)).GetProp(new GridPosition(4, 3)).DoorState);
        // Surface hazard applied a second time, to the first result, leaves fuel 2 on the cell.
        Assert.Equal(2f, LevelEditor.Apply(Apply(EEditorTool.SurfaceHazard), s_Cell, new EditorToolCommand { Tool = EEditorTool.SurfaceHazard }).GetSurface(s_Cell).Fuel);
        Assert.Equal(1f, Apply(EEditorTool.Heat).GetSurface(s_Cell).Heat);
        Assert.Equal(EPropSwitchState.Enabled, Apply(EEditorTool.PropState, new GridPosition(1, 1)).GetProp(new GridPosition(1, 1)).SwitchState);
        Assert.Equal(s_Cell, Apply(EEditorTool.Robot).Robot.Position);
        Assert.Equal(1, Apply(EEditorTool.RequiredConsumers).RequiredFuelConsumers);
        Assert.Equal(4, Apply(EEditorTool.StructuralIntegrity, new GridPosition(1, 1)).GetUnderground(new GridPosition(1, 1), ECarrierType.Fuel).StructuralIntegrity);

        // At (4,1) the door is placed closed with an electricity line under it, unlike the open
        // door at (4,3).
        var door = Apply(EEditorTool.Door, new GridPosition(4, 1));
        Assert.Equal(EDoorState.Closed, door.GetProp(new GridPosition(4, 1)).DoorState);
        Assert.True(door.GetUnderground(new GridPosition(4, 1), ECarrierType.Electricity).IsPresent);

        // A new control gets reactor id 2 after the plant's reactor 1; placed on (3,1), which
        // holds reactor 1's control, it leaves one reactor, id 2, at that cell.
        var reactor = Apply(EEditorTool.ReactorControl);
        Assert.Equal(new ReactorState { ReactorId = 2, ControlPosition = s_Cell }, reactor.Reactors[^1]);
        var replaced = Apply(EEditorTool.ReactorControl, new GridPosition(3, 1));
        Assert.Equal(new ReactorState { ReactorId = 2, ControlPosition = new GridPosition(3, 1) }, replaced.Reactors.Single());

        // The leak records s_Cell as both its underground and its access cell, and the fuel line
        // there becomes Leaking.
        var leak = Apply(EEditorTool.Leak);
        Assert.Equal(new LeakState { Carrier = ECarrierType.Fuel, UndergroundPosition = s_Cell, AccessPosition = s_Cell }, leak.Leaks[^1]);
        Assert.Equal(EUndergroundState.Leaking, leak.GetUnderground(s_Cell, ECarrierType.Fuel).State);

        // With no electricity line at (7,3), the leak tool returns the state unchanged; once the
        // cell is wired, the leak's access cell is (6,3), next to it.
        var electricLeak = Apply(EEditorTool.Leak, new GridPosition(7, 3), ECarrierType.Electricity);
        Assert.Same(m_Level, electricLeak);
        var wired = LevelEditor.Apply(m_Level, new GridPosition(7, 3), new EditorToolCommand { Tool = EEditorTool.Underground, Carrier = ECarrierType.Electricity });
        Assert.Equal(new GridPosition(6, 3), LevelEditor.Apply(wired, new GridPosition(7, 3), new EditorToolCommand { Tool = EEditorTool.Leak, Carrier = ECarrierType.Electricity }).Leaks[^1].AccessPosition);

        // A sprinkler valve at (7,2) gets a water line and an outlet at (6,2); a sprinkler control
        // placed afterwards links to that valve.
        var valve = Apply(EEditorTool.SprinklerValve, new GridPosition(7, 2));
        Assert.Equal(new GridPosition(6, 2), valve.GetProp(new GridPosition(7, 2)).OutletPosition);
        Assert.True(valve.GetUnderground(new GridPosition(7, 2), ECarrierType.Water).IsPresent);
        var control = LevelEditor.Apply(valve, s_Cell, new EditorToolCommand { Tool = EEditorTool.SprinklerControl });
        Assert.Equal(new GridPosition(7, 2), control.GetProp(s_Cell).LinkedPosition);
    }

    [Fact]
    public void DragMovesTheRobotPropsAndLeaks()
    {
        // Moves the robot from (1,2) to (2,2), the reactor control from (3,1) to s_Cell and the
        // fuel leak from (2,4) to (3,4), then tries to move the control onto (4,2), which is not
        // floor.
        var robot = LevelEditor.TryMoveOccupant(m_Level, new GridPosition(1, 2), new GridPosition(2, 2));
        var prop = LevelEditor.TryMoveOccupant(m_Level, new GridPosition(3, 1), s_Cell);
        var leak = LevelEditor.TryMoveOccupant(m_Level, new GridPosition(2, 4), new GridPosition(3, 4));
        var ontoWall = LevelEditor.TryMoveOccupant(m_Level, new GridPosition(3, 1), new GridPosition(4, 2));

        Assert.Equal(new GridPosition(2, 2), robot.Level.Robot.Position);
        Assert.Equal(EPropType.ReactorControl, prop.Level.GetProp(s_Cell).Type);
        Assert.Equal(s_Cell, prop.Level.Reactors[0].ControlPosition);
        Assert.Equal(new GridPosition(3, 4), leak.Level.Leaks.Single().UndergroundPosition);
        // Moving the leak takes its fuel line along, so none is left at (2,4).
        Assert.False(leak.Level.GetUnderground(new GridPosition(2, 4), ECarrierType.Fuel).IsPresent);
        Assert.False(ontoWall.Success);
        Assert.Equal("Prop destination must be a floor cell.", ontoWall.Reason);
    }

    [Fact]
    public void DeletesRemoveUndergroundPropsAndLeaks()
    {
        // Deleting the fuel line at (2,4) also drops the leak on it.
        var underground = LevelEditor.TryDeleteUnderground(m_Level, new GridPosition(2, 4), ECarrierType.Fuel);
        var reactor = LevelEditor.TryDeleteProp(m_Level, new GridPosition(3, 1));
        var leak = LevelEditor.TryDeleteLeak(m_Level, new GridPosition(2, 4), ECarrierType.Fuel);
        var nothing = LevelEditor.TryDeleteProp(m_Level, s_Cell);
        var wired = Apply(EEditorTool.Underground, new GridPosition(7, 3), ECarrierType.Electricity);
        var electricLeak = LevelEditor.Apply(wired, new GridPosition(7, 3), new EditorToolCommand { Tool = EEditorTool.Leak, Carrier = ECarrierType.Electricity });
        // The electricity leak is deleted through its access cell (6,3); the leak list matches the
        // plant's again and the cable stays, now Intact.
        var cable = LevelEditor.TryDeleteLeak(electricLeak, new GridPosition(6, 3), ECarrierType.Electricity);

        Assert.Empty(underground.Level.Leaks);
        Assert.False(underground.Level.GetUnderground(new GridPosition(2, 4), ECarrierType.Fuel).IsPresent);
        Assert.Empty(reactor.Level.Reactors);
        Assert.Equal(EPropType.None, reactor.Level.GetProp(new GridPosition(3, 1)).Type);
        Assert.Empty(leak.Level.Leaks);
        Assert.Equal(m_Level.Leaks, cable.Level.Leaks);
        Assert.Equal(EUndergroundState.Intact, cable.Level.GetUnderground(new GridPosition(7, 3), ECarrierType.Electricity).State);
        Assert.False(nothing.Success);
        Assert.Equal("No prop exists at this cell.", nothing.Reason);
    }
}
