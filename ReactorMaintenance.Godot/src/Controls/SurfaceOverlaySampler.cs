/*
 * Turns surface fuel, water and heat amounts into an overlay color with alpha. It can read a
 * single cell or blend the 3×3 floor neighbourhood, weighted toward a corner point. Each amount is
 * divided by maxValue, clamped to 0–1 and raised to the fourth root so that small amounts stay
 * visible. Fuel and water mix into a liquid tint by their relative strength, and heat then pulls
 * the color toward orange.
 */
using System;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public static class SurfaceOverlaySampler
{
    public static SSurfaceOverlaySample SampleCell(SurfaceState surface, float maxValue) =>
        Sample(surface.Fuel, surface.Water, surface.Heat, maxValue);

    public static SSurfaceOverlaySample SampleNeighborhood(
        LevelState level,
        GridPosition position,
        float cornerX,
        float cornerY,
        float maxValue)
    {
        float fuel = 0f;
        float water = 0f;
        float heat = 0f;
        float totalWeight = 0f;
        for (int offsetY = -1; offsetY <= 1; offsetY++)
        for (int offsetX = -1; offsetX <= 1; offsetX++)
        {
            GridPosition neighbor = new(position.X + offsetX, position.Y + offsetY);
            if (!level.IsFloor(neighbor))
                continue;

            // cornerX and cornerY are measured in cell offsets from the center cell. Neighbours
            // closer to that point weigh more. For example, distance 0 gives 1/0.35 ≈ 2.86, and
            // distance 1 gives 1/1.35 ≈ 0.74.
            float distance = MathF.Sqrt(
                MathF.Pow(offsetX - cornerX, 2f) + MathF.Pow(offsetY - cornerY, 2f));
            float weight = 1f / MathF.Max(0.25f, distance + 0.35f);
            SurfaceState surface = level.GetSurface(neighbor);
            fuel += surface.Fuel * weight;
            water += surface.Water * weight;
            heat += surface.Heat * weight;
            totalWeight += weight;
        }

        // When no neighbour is floor, the result is the default all-zero sample, whose alpha is 0.
        return totalWeight > 0f
            ? Sample(fuel / totalWeight, water / totalWeight, heat / totalWeight, maxValue)
            : default;
    }

    static SSurfaceOverlaySample Sample(float fuel, float water, float heat, float maxValue)
    {
        float denominator = MathF.Max(0.001f, maxValue);
        // For example, fuel 1 with maxValue 16 gives 0.0625, and its fourth root is 0.5.
        float fuelStrength = MathF.Pow(Math.Clamp(fuel / denominator, 0f, 1f), 0.25f);
        float waterStrength = MathF.Pow(Math.Clamp(water / denominator, 0f, 1f), 0.25f);
        float heatStrength = MathF.Pow(Math.Clamp(heat / denominator, 0f, 1f), 0.25f);
        float liquidAlpha = Math.Clamp(fuelStrength + waterStrength, 0f, 1f);

        SSurfaceOverlaySample color = MixFluids(fuelStrength, waterStrength);
        // Alpha is the larger of liquid coverage and heat, so a dry but hot cell still shows.
        SSurfaceOverlaySample withLiquid = new(color.R, color.G, color.B, MathF.Max(liquidAlpha, heatStrength));
        SSurfaceOverlaySample heated = SSurfaceOverlaySample.Lerp(withLiquid, c_HeatColor, heatStrength);
        // Lerp also blends alpha toward the heat color. This restores the alpha that comes from
        // the amounts.
        heated.A = withLiquid.A;
        return heated;
    }

    static SSurfaceOverlaySample MixFluids(float fuelStrength, float waterStrength)
    {
        float total = fuelStrength + waterStrength;
        if (total <= 0f)
            return default;
        // The tint depends only on the ratio between the two fluids. For example, equal strengths
        // land halfway between the fuel and water colors.
        float fuelMix = fuelStrength / total;
        return new(
            c_FuelColor.R * fuelMix + c_WaterColor.R * (1f - fuelMix),
            c_FuelColor.G * fuelMix + c_WaterColor.G * (1f - fuelMix),
            c_FuelColor.B * fuelMix + c_WaterColor.B * (1f - fuelMix),
            1f);
    }

    static readonly SSurfaceOverlaySample c_FuelColor = new(0.42f, 0.02f, 0.03f);
    static readonly SSurfaceOverlaySample c_WaterColor = new(0.02f, 0.07f, 0.34f);
    static readonly SSurfaceOverlaySample c_HeatColor = new(1f, 0.36f, 0f);
}
