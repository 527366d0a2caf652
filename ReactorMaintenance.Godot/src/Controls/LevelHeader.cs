/*
 * Shows a level's title, its place in the level sequence, a state badge and a summary line in one
 * row. _Ready looks up the four children by node name, so SetLevel only works once the node is
 * ready.
 */
using System;
using Godot;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public partial class LevelHeader : HBoxContainer
{
    private StateBadge m_Badge = null;
    private Label m_Progress = null;
    private Label m_Summary = null;
    private Label m_Title = null;

    public override void _Ready()
    {
        m_Title = GetNode<Label>("Title");
        m_Progress = GetNode<Label>("Progress");
        m_Badge = GetNode<StateBadge>("Badge");
        m_Summary = GetNode<Label>("Summary");
    }

    public void SetLevel(string title, int levelNumber, int levelCount, ELevelState state)
    {
        m_Title.Text = title;
        m_Progress.Text = $"Level {levelNumber} / {levelCount}";
        m_Badge.SetState(StateToString(state));
        // The summary is the same fixed text on every call, whatever arguments are passed.
        m_Summary.Text = "Heat: nominal | Reactor: offline";
    }

    /// <summary>
    /// Maps each of the six named states to badge text; any other enum value shows "Unknown".
    /// </summary>
    private static string StateToString(ELevelState state) => state switch
    {
        ELevelState.Stable => "Stable",
        ELevelState.Caution => "Caution",
        ELevelState.Critical => "Critical",
        ELevelState.Ready => "Ready",
        ELevelState.Lost => "Lost",
        ELevelState.Won => "Won",
        _ => "Unknown"
    };
}
