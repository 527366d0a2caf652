using ReactorMaintenance.Simulation;

/// <summary>Small level texts that the tests play, edit and validate.</summary>
internal static class TestLevels
{
    /// <summary>A fuel source feeding a consumer and a reactor control; a door powered by an electricity source;
    /// a fuel leak; a heat-shield supply; an All-Seeing-Eye terminal on the electricity network.</summary>
    public const string Plant = """
        name: Plant
        size: 8 6
        required: fuel=1 coolant=0 electricity=0

        [terrain]
        ########
        #......#
        #...#..#
        #......#
        #...#..#
        ########

        [fuel]
        ........
        .===....
        ........
        ........
        ..!.....
        ........

        [electricity]
        ........
        ........
        ........
        ....===.
        ........
        ........

        [entities]
        1,1 flow carrier=fuel state=disabled
        2,1 consumer state=enabled
        3,1 reactor id=1
        1,2 robot
        4,3 door state=closed
        5,3 flow carrier=electricity state=enabled
        6,3 eye
        1,4 remedy kind=heat

        [leaks]
        fuel under=2,4 access=2,4

        """;

    /// <summary>
    /// Parses without runtime initialisation.
    /// </summary>
    public static LevelState Parse(string text) => LevelTextFormat.Parse(text);

    /// <summary>
    /// The returned state already carries resolved flow, so tests can assert amounts on it
    /// directly.
    /// </summary>
    public static LevelState Play(string text) => new SimulationEngine().InitializeRuntimeState(LevelTextFormat.Parse(text));

    /// <summary>
    /// Places the robot without a move action, so no pulse or blocking check applies. `with` builds
    /// a new state and leaves the input unchanged.
    /// </summary>
    public static LevelState At(this LevelState level, int x, int y) => level with { Robot = level.Robot with { Position = new GridPosition(x, y) } };
}
