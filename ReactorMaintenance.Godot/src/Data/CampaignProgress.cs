/*
 * Records campaign progress; an index of -1 means no level has been won.
 */
namespace ReactorMaintenance.Godot.Data;

public sealed record CampaignProgress
{
    public bool CampaignStarted { get; init; }
    public bool CampaignFinished { get; init; }
    public int LastWonLevelIndex { get; init; } = -1;
}
