/*
 * Holds the resource paths of UI, character, terrain and grid icon images, and builds icon
 * controls from them. CreateIcon goes through LoadTexture, so a path with no resource yields an
 * icon with no texture instead of an error.
 */
using Godot;

namespace ReactorMaintenance.Godot.Controls;

internal static class FrontendAssets
{
    public const string WaterIcon = "res://Assets/Ui/water_icon.png";
    public const string ElectricIcon = "res://Assets/Ui/electric_icon.png";
    public const string FuelIcon = "res://Assets/Ui/fuel_icon.png";
    public const string HeatShieldIcon = "res://Assets/Ui/heat_shield_icon.png";
    public const string MaintenanceRobot = "res://Assets/Characters/maintenance_robot.png";
    public const string PrimaryButtonAccent = "res://Assets/Ui/primary_button_accent.png";
    public const string ScannerEyeIcon = "res://Assets/Ui/scanner_eye_icon.png";
    public const string StateBadgeFrame = "res://Assets/Ui/state_badge_frame.png";
    public const string WrenchCursor = "res://Assets/Ui/wrench_cursor.png";
    public const string FloorTile = "res://Assets/Terrain/floor.png";
    public const string TerrainTilemap = "res://Assets/Terrain/terrain_tilemap.png";
    public const string GridElectricityIcon = "res://Assets/Grid/CarrierIcons/electricity.png";
    public const string GridFuelIcon = "res://Assets/Grid/CarrierIcons/fuel.png";
    public const string GridWaterIcon = "res://Assets/Grid/CarrierIcons/water.png";

    /// <summary>
    /// The icon keeps its aspect ratio, centered within at least the given size, and ignores the
    /// mouse so clicks reach the controls beneath it.
    /// </summary>
    public static TextureRect CreateIcon(string path, Vector2 size)
    {
        return new TextureRect
        {
            Texture = LoadTexture(path),
            CustomMinimumSize = size,
            ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    public static Texture2D LoadTexture(string path)
    {
        // Missing paths return null; existing ones are loaded with the Reuse cache mode, so
        // repeated loads of one path share the texture already in the resource cache.
        return ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
    }
}
