/*
 * Holds the campaign's levels as a read-only ordered list.
 */
namespace ReactorMaintenance.Godot.Data;

public sealed class CampaignManifest
{
    public IReadOnlyList<CampaignLevel> Levels { get; init; }
}
