/*
 * Proves each level listed in the default campaign manifest, plus the fallback level, can be won.
 * Each level is parsed from the game folder, initialized by the engine and searched by LevelSolver
 * to depth 4.
 */
using System.Text.Json;
using ReactorMaintenance.Simulation;

public class CampaignDataTests
{
    public static TheoryData<string> Levels()
    {
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(GameRun.GameFolder, "Data", "default_campaign_manifest.json")));
        var paths = manifest.RootElement.GetProperty("Levels").EnumerateArray().Select(level => level.GetProperty("LevelPath").GetString()).ToList();
        // The manifest must list exactly two levels, so changing the campaign's size fails here.
        Assert.Equal(2, paths.Count);
        return new TheoryData<string>([.. paths, "res://Data/Levels/fallback.rmlvl"]);
    }

    [Theory]
    [MemberData(nameof(Levels))]
    public void SolverFindsAWinOnEachCampaignLevelAndTheFallback(string path)
    {
        var level = LevelTextFormat.Parse(File.ReadAllText(Path.Combine(GameRun.GameFolder, path["res://".Length..])));

        var report = new LevelSolver().Solve(new SimulationEngine().InitializeRuntimeState(level), new SolverRequest { DepthLimit = 4 });

        // On failure, the solver's diagnostics become the message.
        Assert.True(report.WinLeaves > 0, string.Join("\n", report.Diagnostics));
    }
}
