// Starts the game as the engine would: AppController is the main node of the Godot engine stand-in's loop.
// Options: --path DIR (the res:// folder; by default the game folder ReactorMaintenance.Godot) and --feature NAME.
using Godot;

// If the caller passes --path, the arguments are used as they are. Otherwise the found game folder
// is put in front of them.
string[] options = args.Contains("--path") ? args : ["--path", FindGameFolder(), .. args];
StubHost.Configure(options);
return StubHost.Run(new ReactorMaintenance.Godot.AppController());

static string FindGameFolder()
{
    foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "ReactorMaintenance.Godot")))
                return Path.Combine(folder.FullName, "ReactorMaintenance.Godot");
    // If no parent folder holds the game folder, the current directory is used.
    return Directory.GetCurrentDirectory();
}
