/*
 * Shows a titled list of forecast lines in a panel, one colored label per forecast, or a single
 * explanation when forecasts cannot be shown. _Ready finds the item container and starts with an
 * empty list. Callers then replace the whole content through SetForecasts or SetUnavailable, each
 * of which rebuilds it from scratch.
 */
using System.Collections.Generic;
using Godot;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public partial class ForecastList : PanelContainer
{
    private VBoxContainer m_Items;

    public override void _Ready()
    {
        // The container may sit directly under the panel or inside a Scroll node; if neither
        // exists GetNode fails, so m_Items must be set here before either setter runs.
        m_Items = GetNodeOrNull<VBoxContainer>("Items") ?? GetNode<VBoxContainer>("Scroll/Items");
        SetForecasts(System.Array.Empty<Forecast>(), 0);
    }

    public void SetForecasts(IReadOnlyList<Forecast> forecasts, int currentPulse)
    {
        // QueueFree defers deletion to the end of the frame, so the old labels stay until then
        // while the new ones are appended after them.
        foreach (var child in m_Items.GetChildren())
            child.QueueFree();

        m_Items.AddChild(new Label { Text = "Forecasts" });
        // An empty list leaves only the header label.
        foreach (var forecast in forecasts) {
            var label = new Label { Text = ForecastTextFormatter.Format(forecast, currentPulse), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            ApplyForecastColor(label, forecast.Kind);
            m_Items.AddChild(label);
        }
    }

    public void SetUnavailable(string reason)
    {
        foreach (var child in m_Items.GetChildren())
            child.QueueFree();

        m_Items.AddChild(new Label { Text = "Forecasts" });
        m_Items.AddChild(new Label { Text = reason, AutowrapMode = TextServer.AutowrapMode.WordSmart });
    }

    private static void ApplyForecastColor(Label label, EForecastKind kind)
    {
        // Kinds without a listed color fall back to white.
        var color = kind switch {
            EForecastKind.TerminalLoss => new Color(1.0f, 0.36f, 0.32f),
            EForecastKind.ConsumerStarved => new Color(1.0f, 0.6f, 0.2f),
            EForecastKind.StructuralIntegrity => new Color(1.0f, 0.8f, 0.2f),
            EForecastKind.HazardGrowth => new Color(0.6f, 0.8f, 1.0f),
            EForecastKind.ReactorReady => new Color(0.45f, 1.0f, 0.58f),
            _ => Colors.White,
        };
        label.AddThemeColorOverride("font_color", color);
    }
}
