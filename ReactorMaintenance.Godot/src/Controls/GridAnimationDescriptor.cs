namespace ReactorMaintenance.Godot.Controls;

/// <summary>A grid sprite: one image, or a sheet of frames in columns and rows played as a loop or once.</summary>
public sealed record GridAnimationDescriptor(
    string TexturePath,
    EGridAnimationPlayback Playback,
    int FrameCount,
    int Columns,
    int Rows,
    float FramesPerSecond)
{
    /// <summary>
    /// Frames lie in one row and FramesPerSecond is 0. Playback Static always shows frame 0, so
    /// with frameCount 1 the whole texture is drawn.
    /// </summary>
    public static GridAnimationDescriptor Static(string texturePath, int frameCount) =>
        new(texturePath, EGridAnimationPlayback.Static, frameCount, frameCount, 1, 0f);

    public static GridAnimationDescriptor LoopSheet(string texturePath, int frameCount, int columns, int rows, float framesPerSecond) =>
        new(texturePath, EGridAnimationPlayback.Loop, frameCount, columns, rows, framesPerSecond);

    public static GridAnimationDescriptor OneShotSheet(string texturePath, int frameCount, int columns, int rows, float framesPerSecond) =>
        new(texturePath, EGridAnimationPlayback.OneShot, frameCount, columns, rows, framesPerSecond);
}
