using Godot;
using ReactorMaintenance.Godot;

// The stand-in's engine state is static: one game runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as example/ does, on the engine stand-in, with its own user:// folder, and plays commands.</summary>
internal sealed class GameRun : IDisposable
{
    /// <summary>
    /// Searches upward from the test output folder, and throws if no parent holds the game folder.
    /// </summary>
    public static readonly string GameFolder = FindGameFolder();

    /// <summary>
    /// Each run gets its own new user folder, which Dispose deletes.
    /// </summary>
    public string UserFolder { get; } = Directory.CreateTempSubdirectory("reactor-user-").FullName;

    /// <summary>Runs the game from its start until the commands end, and returns what the loop answered.</summary>
    public string Play(string[] features, params string[] commands)
    {
        // Each feature becomes a "--feature NAME" pair, so ["editor"] gives --path RES --feature
        // editor.
        StubHost.Configure(["--path", ResFolder, .. features.SelectMany(feature => new[] { "--feature", feature })]);
        StubHost.UserPath = UserFolder;
        using var output = new StringWriter();
        // Commands are fed one per line as input, and everything the loop writes is returned.
        StubHost.Run(MainNode(), new StringReader(string.Join('\n', commands)), output);
        return output.ToString();
    }

    public string Play(params string[] commands) => Play([], commands);

    /// <summary>A command that only lets a second of frames pass (a pulse plays back in 7 x 0.25 s).</summary>
    public const string Idle = "hover GridViewport 0 0";

    /// <summary>The click command that aims at the centre of a board cell.</summary>
    public static string Cell(int x, int y, bool right = false) => $"click GridViewport {x * 48 + 24} {y * 48 + 24}" + (right ? " right" : "");

    /// <summary>The res:// folder: the game folder, or the copy that CopyGameData made.</summary>
    public string ResFolder { get; private set; } = GameFolder;

    /// <summary>Makes the main node of each run: AppController, as example/ does.</summary>
    public Func<Node> MainNode { get; init; } = () => new AppController();

    /// <summary>Runs on a temporary copy of the game folder's Data from now on, changed first by the caller.</summary>
    public void CopyGameData(Action<string> change)
    {
        ResFolder = Directory.CreateTempSubdirectory("reactor-res-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(GameFolder, "Data"), "*", SearchOption.AllDirectories))
        {
            // The path relative to the game folder keeps the Data/... layout.
            var copy = Path.Combine(ResFolder, Path.GetRelativePath(GameFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // The change runs after the copy, so it edits the copied files and not the game folder.
        change(Path.Combine(ResFolder, "Data"));
    }

    public void Dispose()
    {
        Directory.Delete(UserFolder, true);
        // The shared game folder is never deleted, only a copy made by CopyGameData.
        if (ResFolder != GameFolder)
            Directory.Delete(ResFolder, true);
    }

    private static string FindGameFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            if (Directory.Exists(Path.Combine(folder.FullName, "ReactorMaintenance.Godot")))
                return Path.Combine(folder.FullName, "ReactorMaintenance.Godot");
        }

        throw new DirectoryNotFoundException("ReactorMaintenance.Godot");
    }
}
