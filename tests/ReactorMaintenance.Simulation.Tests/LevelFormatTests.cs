/*
 * Parses the test plant's text and checks that it serializes back unchanged, and that each listed
 * bad line fails with its exact message. It also checks that JSON keeps a played level apart from
 * its transient flow, and that JSON of another version or of an invalid level is refused.
 */
using ReactorMaintenance.Simulation;

public class LevelFormatTests
{
    [Fact]
    public void LevelTextParsesAndSerializesBackToTheSameText()
    {
        var level = LevelTextFormat.Parse(TestLevels.Plant);

        Assert.Equal(TestLevels.Plant, LevelTextFormat.Serialize(level));
        Assert.Equal(8, level.Width);
        Assert.Equal(EPropType.Door, level.GetProp(new GridPosition(4, 3)).Type);
        Assert.Equal(Balancing.Current.MaxStructuralIntegrity, level.GetUnderground(new GridPosition(1, 1), ECarrierType.Fuel).StructuralIntegrity);
        Assert.Equal(new ReactorState { ReactorId = 1, ControlPosition = new GridPosition(3, 1) }, Assert.Single(level.Reactors));
    }

    /// <summary>
    /// Each case swaps one line of the plant text for its replacement; the last case adds a second
    /// door at (3,2), and parsing fails on the door wall rule.
    /// </summary>
    [Theory]
    [InlineData("1,1 flow carrier=fuel state=disabled", "1,1 pump carrier=fuel", "Unknown entity type 'pump'.")]
    [InlineData("[leaks]", "[pipes]", "Unknown section '[pipes]'.")]
    [InlineData("#...#..#", "#..#..#", "Grid row '#..#..#' is not 8 glyphs wide.")]
    [InlineData("4,3 door state=closed", "4,3 door state=closed\n3,2 door state=closed", "Door must be surrounded by one opposing pair of wall cells.")]
    public void BadLineIsRefusedWithItsMessage(string line, string replacement, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(() => LevelTextFormat.Parse(TestLevels.Plant.Replace(line, replacement)));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void LevelRoundTripsThroughJsonWithoutItsTransientFlow()
    {
        var engine = new SimulationEngine();
        // Interacting with (1,1) changes the level before it is saved; its text form and Global
        // must come back from JSON unchanged.
        var played = engine.InteractProp(TestLevels.Play(TestLevels.Plant), new GridPosition(1, 1));

        var loaded = LevelSerializer.Deserialize(LevelSerializer.Serialize(played));

        Assert.Equal(LevelTextFormat.Serialize(played), LevelTextFormat.Serialize(loaded));
        Assert.Equal(played.Global, loaded.Global);
        // The fuel amount at (2,1) reads 0 after loading.
        Assert.Equal(0f, loaded.GetUnderground(new GridPosition(2, 1), ECarrierType.Fuel).Amount);
    }

    [Fact]
    public void JsonOfAnotherVersionOrAnInvalidLevelIsRefused()
    {
        var json = LevelSerializer.Serialize(TestLevels.Parse(TestLevels.Plant));
        var invalid = LevelSerializer.Serialize(TestLevels.Parse(TestLevels.Plant).At(0, 0));

        // The version in the JSON is rewritten from 5 to 4, and the message names both numbers.
        var version = Assert.Throws<InvalidOperationException>(() => LevelSerializer.Deserialize(json.Replace("\"Version\": 5", "\"Version\": 4")));
        // Deserializing validates the level, and this one fails the robot placement rule.
        var robot = Assert.Throws<InvalidOperationException>(() => LevelSerializer.Deserialize(invalid));

        Assert.Equal("Unsupported level file version 4. Expected 5.", version.Message);
        Assert.Equal("Robot must be in bounds on a floor cell.", robot.Message);
    }
}
