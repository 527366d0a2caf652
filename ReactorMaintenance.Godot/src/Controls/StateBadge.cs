/*
 * Shows a state word in a badge label and tints it through a case-insensitive lookup, with unknown
 * words in white.
 */
using Godot;
using System;

namespace ReactorMaintenance.Godot.Controls;

public partial class StateBadge : PanelContainer
{
    public override void _Ready()
    {
        CustomMinimumSize = new(96, 28);
        // _Ready must run before SetState, because m_Text stays null until this lookup runs.
        m_Text = GetNode<Label>("Stack/Text");
    }

    public void SetState(string state)
    {
        m_Text.Text = state;
        m_Text.AddThemeColorOverride("font_color", GetColor(state));
    }

    /// <summary>
    /// The text is lowercased first, so "Critical" and "critical" get the same color.
    /// </summary>
    static Color GetColor(string state) =>
        state.ToLowerInvariant() switch
        {
            "stable" => new(0.72f, 0.86f, 0.76f),
            "caution" => new(1f, 0.76f, 0.24f),
            "critical" or "lost" => new(1f, 0.36f, 0.32f),
            "ready" or "won" => new(0.45f, 1f, 0.58f),
            _ => Colors.White
        };

    Label m_Text;
}
