using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace ReactorMaintenance.Godot.Data;

public static class CampaignRepository
{
    private const string c_DefaultManifestPath = "res://Data/default_campaign_manifest.json";

    public static CampaignManifest LoadDefault()
    {
        string json = FileAccess.GetFileAsString(c_DefaultManifestPath);
        // Empty or whitespace-only text from GetFileAsString goes straight to the fallback instead
        // of the parser.
        if (string.IsNullOrWhiteSpace(json))
            return CreateFallback();

        CampaignManifest? manifest = JsonSerializer.Deserialize<CampaignManifest>(json, s_Options);
        // A null manifest, null Levels or zero levels all fall back, so callers always receive at
        // least one level.
        return manifest?.Levels is { Count: > 0 }
            ? manifest
            : CreateFallback();
    }

    /// <summary>
    /// Builds a single level whose LevelPath points at a fallback level file.
    /// </summary>
    private static CampaignManifest CreateFallback() =>
        new CampaignManifest
        {
            Levels = new[]
            {
                new CampaignLevel
                {
                    Id = "fallback",
                    Name = "Fallback Reactor",
                    FlavorText = "A placeholder level loaded because the campaign manifest was unavailable.",
                    LevelPath = "res://Data/Levels/fallback.rmlvl"
                }
            }
        };

    private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
