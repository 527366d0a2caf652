/*
 * An RGBA overlay colour that blends linearly toward another, channel by channel and alpha
 * included. Weight 0 gives from; weight 1 gives to.
 */
namespace ReactorMaintenance.Godot.Controls;

/// <summary>A surface overlay color (0..1 channels); <c>default</c> is fully transparent.</summary>
public record struct SSurfaceOverlaySample(float R, float G, float B, float A = 1f)
{
    public static SSurfaceOverlaySample Lerp(SSurfaceOverlaySample from, SSurfaceOverlaySample to, float weight) => new(
        from.R + (to.R - from.R) * weight,
        from.G + (to.G - from.G) * weight,
        from.B + (to.B - from.B) * weight,
        from.A + (to.A - from.A) * weight);
}
