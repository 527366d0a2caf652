/*
 * Feeds the validator levels derived from Plant and checks exact error lists, in order, plus
 * selected warnings.
 */
using ReactorMaintenance.Simulation;

public class LevelValidatorTests
{
    [Fact]
    public void BrokenLevelReportsItsErrorsAndWarnings()
    {
        var level = TestLevels.Parse(TestLevels.Plant);
        // Each edit breaks one rule: the robot on corner wall (0,0), a door at (3,3) with floor on
        // all four sides and no electricity cell under it, a consumer on wall (0,1), heat on wall
        // (0,2), an electricity leak two cells from its access, a reactor control pointing at a
        // cell with no prop, and a negative water requirement.
        var broken = level.At(0, 0)
            .SetProp(new GridPosition(3, 3), new PropState { Type = EPropType.Door, DoorState = EDoorState.Closed })
            .SetProp(new GridPosition(0, 1), new PropState { Type = EPropType.Consumer })
            .SetSurface(new GridPosition(0, 2), new SurfaceState { Heat = 1f })
            with
            {
                Leaks = [new LeakState { Carrier = ECarrierType.Electricity, UndergroundPosition = new GridPosition(5, 3), AccessPosition = new GridPosition(5, 1) }],
                Reactors = [new ReactorState { ReactorId = 2, ControlPosition = new GridPosition(5, 2) }],
                RequiredWaterConsumers = -1
            };

        var report = new LevelValidator().Validate(broken);

        Assert.False(report.IsValid);
        // The expected list fixes the order in which the validator reports errors, so a new check
        // changes it.
        Assert.Equal(
            [
                "Robot must be in bounds on a floor cell.",
                "Prop must be placed on floor terrain.",
                "Wall cell cannot store surface hazards.",
                "Door must be surrounded by one opposing pair of wall cells.",
                "Door must have a local electricity connection.",
                "Electricity leak access must be an adjacent floor face.",
                "Reactor control position must point to a reactor control prop.",
                "Required consumer counts cannot be negative."
            ],
            report.Errors.Select(error => error.Message));
        // The fuel cell at (2,4) has no underground link to the source at (1,1), so it is flagged
        // at its own position.
        Assert.Contains(report.Warnings, warning => warning.Message == "Underground Fuel cell has no source path." && warning.Position == new GridPosition(2, 4));
        Assert.Contains(report.Warnings, warning => warning.Message == "Reactor is initially unready.");
        Assert.True(new LevelValidator().Validate(level).IsValid);
    }

    [Fact]
    public void JunctionNeedsOneFedBranchAndTwoOrThreeOutflows()
    {
        var level = TestLevels.Parse(TestLevels.Plant);
        // At (2,1) the source at (1,1) feeds the junction but only (3,1) continues the line, so
        // just the branch count fails.
        var fed = level.SetProp(new GridPosition(2, 1), new PropState { Type = EPropType.Junction, Carrier = ECarrierType.Fuel });
        // At (5,1) there is no fuel cell, so all three junction rules fail.
        var offNetwork = level.SetProp(new GridPosition(5, 1), new PropState { Type = EPropType.Junction, Carrier = ECarrierType.Fuel });

        var fedErrors = new LevelValidator().Validate(fed).Errors.Select(error => error.Message);
        var offErrors = new LevelValidator().Validate(offNetwork).Errors.Select(error => error.Message);

        Assert.Equal(["Junction must split into two or three outgoing branches."], fedErrors);
        Assert.Equal(
            [
                "Junction must sit on a Fuel underground cell.",
                "Junction must have exactly one incoming branch from a source.",
                "Junction must split into two or three outgoing branches."
            ],
            offErrors);
    }
}
