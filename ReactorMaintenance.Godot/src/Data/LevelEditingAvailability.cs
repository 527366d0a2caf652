namespace ReactorMaintenance.Godot.Data;

/// <summary>Level editing is offered where the "editor" feature is present, as in a run from the Godot editor.</summary>
public static class LevelEditingAvailability
{
    /// <summary>
    /// hasFeature answers Godot feature tags, for example OS.HasFeature.
    /// </summary>
    public static bool IsAvailable(Func<string, bool> hasFeature) => hasFeature("editor");
}
