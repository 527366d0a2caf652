/*
 * Reads and writes levels as indented JSON wrapped in a versioned envelope, with enums written as
 * strings. Saving stamps the current version. Loading rejects any other version, zeroes transient
 * flow through the normalizer, then validates and throws on the first error.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReactorMaintenance.Simulation;

public static class LevelSerializer
{
    private const int c_CurrentVersion = 5;

    private static readonly JsonSerializerOptions s_Options = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    public static string Serialize(LevelState level)
    {
        var file = new LevelFile { Version = c_CurrentVersion, Level = level };
        return JsonSerializer.Serialize(file, s_Options);
    }

    public static LevelState Deserialize(string json)
    {
        // A JSON null literal deserializes to null and is rejected here with the same message as a
        // missing level.
        LevelFile file = JsonSerializer.Deserialize<LevelFile>(json, s_Options) ?? throw new InvalidOperationException("Level file did not contain a level.");
        if (file.Version != c_CurrentVersion)
        {
            throw new InvalidOperationException($"Unsupported level file version {file.Version}. Expected {c_CurrentVersion}.");
        }
        LevelState level = file.Level ?? throw new InvalidOperationException("Level file did not contain a level.");
        // Normalizing runs before validation, so the validator sees zeroed flow rather than the
        // saved amounts.
        level = LevelRuntimeStateNormalizer.ClearTransientFlow(level);

        ValidationReport report = new LevelValidator().Validate(level);
        if (!report.IsValid)
        {
            // Only the first error's message is thrown, and any other errors are dropped.
            throw new InvalidOperationException(report.Errors[0].Message);
        }

        return level;
    }

    private sealed record LevelFile
    {
        public int Version { get; init; }
        public LevelState Level { get; init; }
    }
}
