/*
 * Reads and writes level text through Godot's FileAccess, converting with LevelTextFormat in both
 * directions. Load rejects blank paths, missing files and blank content before parsing, and Save
 * refuses to write any level for which LevelValidator reports errors.
 */
using System;
using System.IO;
using ReactorMaintenance.Simulation;
using FileAccess = Godot.FileAccess;

namespace ReactorMaintenance.Godot.Data;

/// <summary>
/// Loads level data from Godot resources and saves it back.
/// </summary>
public static class LevelStateLoader
{
    public static LevelState Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Level path must not be null or empty.", nameof(path));
        }

        if (!FileAccess.FileExists(path))
        {
            throw new FileNotFoundException("Level file not found: " + path);
        }

        var content = FileAccess.GetFileAsString(path);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException("Level file is empty: " + path);
        }

        try
        {
            // An InvalidOperationException from the parser is rethrown as is; any other exception
            // is wrapped with the path and its message, keeping the original as the inner
            // exception.
            return LevelTextFormat.Parse(content);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to deserialize level from {path}: {ex.Message}", ex);
        }
    }

    public static void Save(string path, LevelState level)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Level path must not be null or empty.", nameof(path));
        }

        // Validation runs before the file is opened, because opening in Write mode would truncate
        // an existing file even if the level were then rejected.
        var report = new LevelValidator().Validate(level);
        if (!report.IsValid)
        {
            throw new InvalidOperationException(report.Errors[0].Message);
        }

        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        // Godot's FileAccess.Open returns null rather than throwing when the file cannot be
        // opened.
        if (file is null)
        {
            throw new IOException("Could not open level file for writing: " + path);
        }

        file.StoreString(LevelTextFormat.Serialize(level));
    }
}
