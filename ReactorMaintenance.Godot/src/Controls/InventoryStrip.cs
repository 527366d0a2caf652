/*
 * Shows the robot's four remedy counts as icon and label pairs in one row. _Ready adds the pairs
 * in a fixed order. SetInventory only rewrites label text, so the labels stay blank until it is
 * first called.
 */
using Godot;

namespace ReactorMaintenance.Godot.Controls;

/// <summary>The robot's carried remedies: an icon and a count for each.</summary>
public partial class InventoryStrip : HBoxContainer
{
    private readonly Label m_Fuel = new();
    private readonly Label m_Water = new();
    private readonly Label m_Electricity = new();
    private readonly Label m_HeatShields = new();

    public override void _Ready()
    {
        AddItem(FrontendAssets.FuelIcon, m_Fuel);
        AddItem(FrontendAssets.WaterIcon, m_Water);
        AddItem(FrontendAssets.ElectricIcon, m_Electricity);
        AddItem(FrontendAssets.HeatShieldIcon, m_HeatShields);
    }

    public void SetInventory(int fuel, int water, int electricity, int heatShields)
    {
        m_Fuel.Text = $"Fuel neutralizer {fuel}";
        m_Water.Text = $"Water neutralizer {water}";
        m_Electricity.Text = $"Electricity neutralizer {electricity}";
        m_HeatShields.Text = $"Heat shield {heatShields}";
    }

    private void AddItem(string iconPath, Label count)
    {
        // Each icon is 24 by 24 pixels and comes just before its label.
        AddChild(FrontendAssets.CreateIcon(iconPath, new Vector2(24, 24)));
        AddChild(count);
    }
}
