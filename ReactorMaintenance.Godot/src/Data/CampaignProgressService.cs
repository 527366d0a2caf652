using Godot;

namespace ReactorMaintenance.Godot.Data;

public sealed class CampaignProgressService : ICampaignProgressStore
{
    private const string c_Section = "campaign";
    private const string c_CampaignStartedKey = "campaign_started";
    private const string c_CampaignFinishedKey = "campaign_finished";
    private const string c_LastWonLevelIndexKey = "last_won_level_index";
    private const string c_ProgressPath = "user://campaign_progress.cfg";

    public CampaignProgress Load()
    {
        ConfigFile config = new ConfigFile();
        Error error = config.Load(c_ProgressPath);
        // When the file can't be loaded, a new CampaignProgress is returned with its own defaults.
        if (error != Error.Ok)
            return new CampaignProgress();

        // Per-key fallbacks mean not started, not finished and no level won, where -1 makes the
        // next level index 0.
        return new CampaignProgress
        {
            CampaignStarted = (bool)config.GetValue(c_Section, c_CampaignStartedKey, false),
            CampaignFinished = (bool)config.GetValue(c_Section, c_CampaignFinishedKey, false),
            LastWonLevelIndex = (int)config.GetValue(c_Section, c_LastWonLevelIndexKey, -1)
        };
    }

    public void Save(CampaignProgress progress)
    {
        // Builds the file from scratch, so it holds only these three keys after each save.
        ConfigFile config = new ConfigFile();
        config.SetValue(c_Section, c_CampaignStartedKey, progress.CampaignStarted);
        config.SetValue(c_Section, c_CampaignFinishedKey, progress.CampaignFinished);
        config.SetValue(c_Section, c_LastWonLevelIndexKey, progress.LastWonLevelIndex);
        config.Save(c_ProgressPath);
    }
}
