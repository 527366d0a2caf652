/*
 * Holds one campaign level's id, display texts and level file path.
 */
namespace ReactorMaintenance.Godot.Data;

public sealed class CampaignLevel
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string FlavorText { get; init; }
    public string LevelPath { get; init; }
}
