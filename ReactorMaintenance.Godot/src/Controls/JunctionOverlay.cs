/*
 * Shows a modal card for picking a flow-split preset for one junction prop, and reports the choice
 * back to its owner. Configure stores the level and position and starts the selection at the
 * prop's current mode. BuildOptions rebuilds the radio-style preset list each time the selection
 * changes. Apply and Cancel share one closing guard: each plays the close tween, then raises
 * Applied with the chosen mode or raises Cancelled, and frees the node. SetDimBackdrop has to be
 * called before _Ready so the show tween fades the backdrop too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public partial class JunctionOverlay : PanelContainer
{
    /// <summary>
    /// Raised once, after the close tween, with the selected preset index.
    /// </summary>
    public event Action<int>? Applied;
    public event Action? Cancelled;

    // Close-sequence re-entry guard: Apply/Cancel both pass through the
    // slide-out tween (UiChoreography.PlayJunctionClose) before signalling
    // the owner. Rapid repeat input during that window must not queue
    // a duplicate close or fire duplicate Applied/Cancelled signals.
    private bool m_Closing;

    // The dim backdrop is included in the close tween so it fades out in
    // parallel with the card; the parent owns the node, the overlay
    // borrows it solely to drive its fade.
    private ColorRect? m_Dim;

    private LevelState? m_Level;
    private GridPosition m_Position = new GridPosition(0, 0);
    /// <summary>
    /// Index into the preset list from Balancing. It starts at the prop's current mode.
    /// </summary>
    private int m_SelectedMode;

    public override async void _Ready()
    {
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayOpen);
        GetNode<Button>("%ApplyButton").Pressed += Apply;
        GetNode<Button>("%CancelButton").Pressed += Cancel;
        // BuildOptions returns early until the node is in the tree and a level is set, so
        // whichever of _Ready and Configure runs second does the real build.
        BuildOptions();
        await UiChoreography.PlayJunctionShow(this, m_Dim);
    }

    public override void _Input(InputEvent @event)
    {
        // Escape goes through Cancel, so it is subject to the same close guard. AcceptEvent stops
        // the key from reaching other nodes.
        if (@event is InputEventKey { Pressed: true } key && key.Keycode == Key.Escape)
        {
            Cancel();
            AcceptEvent();
        }
    }

    public void Configure(LevelState level, GridPosition position)
    {
        m_Level = level;
        m_Position = position;
        PropState prop = level.GetProp(position);
        m_SelectedMode = prop.JunctionMode;
        BuildOptions();
    }

    public void SetDimBackdrop(ColorRect dim)
    {
        m_Dim = dim;
    }

    private void BuildOptions()
    {
        if (!IsInsideTree() || m_Level is null)
            return;

        var title = GetNode<Label>("%Title");
        var summary = GetNode<Label>("%Summary");
        var options = GetNode<VBoxContainer>("%Options");
        // Every selection reruns BuildOptions, so the old buttons are queued for deletion before
        // new ones are added.
        foreach (Node child in options.GetChildren())
            child.QueueFree();

        JunctionFlow? flow = JunctionDisplaySemantics.FlowFor(m_Level, m_Position);
        if (flow is null || !flow.IsValid)
        {
            title.Text = "Junction";
            summary.Text = "No valid junction flow is available.";
            GetNode<Button>("%ApplyButton").Disabled = true;
            return;
        }

        IReadOnlyList<JunctionRatioPreset> presets = Balancing.Current.JunctionRatios(
            flow.OutgoingBranches.Count);
        int currentMode = flow.Prop.JunctionMode;
        title.Text = $"{flow.Carrier} Junction";
        summary.Text = $"Incoming branch: {DirectionLabel(flow.Position, flow.IncomingBranch)}";

        // Apply is enabled only when a real change is possible. If the current mode is 1,
        // selecting 1 disables it and selecting 0 enables it.
        GetNode<Button>("%ApplyButton").Disabled =
            presets.Count == 0 || m_SelectedMode == currentMode;

        // A shared ButtonGroup lets only one preset be checked at a time.
        var group = new ButtonGroup();
        for (int mode = 0; mode < presets.Count; mode++)
        {
            var option = new CheckButton
            {
                ButtonGroup = group,
                ButtonPressed = mode == m_SelectedMode,
                Text = OptionLabel(flow, mode, mode == currentMode),
                CustomMinimumSize = new Vector2(0, 34)
            };
            // A C# for loop has one shared variable, so capturing mode directly would give every
            // handler presets.Count. This copy gives each handler its own index.
            int capturedMode = mode;
            option.Pressed += () =>
            {
                m_SelectedMode = capturedMode;
                SfxPlayer.Instance?.PlayUi(SfxId.TabSwitch);
                // The rebuild refreshes the Apply button's state and the "Current" labels.
                BuildOptions();
            };
            options.AddChild(option);
        }
    }

    private static string OptionLabel(JunctionFlow flow, int mode, bool isCurrent)
    {
        IReadOnlyList<JunctionDisplaySemantics.OutflowLabel> labels =
            JunctionDisplaySemantics.OutflowLabelsFor(flow, mode);
        IEnumerable<string> outflowBits = labels.Select(label =>
            $"{DirectionLabel(flow.Position, label.BranchPosition)} {label.Text}");
        string current = isCurrent ? "Current: " : string.Empty;
        // Branch labels are joined by two spaces, and the active mode gets a "Current: " prefix.
        return current + string.Join("  ", outflowBits);
    }

    private static string DirectionLabel(GridPosition center, GridPosition? position)
    {
        if (position is null)
            return "Unknown";
        // Y grows downward, so a dy of -1 means North. With center (3,3), branch (3,2) reads
        // "North". Positions that are not adjacent fall back to plain coordinates.
        int dx = position.X - center.X;
        int dy = position.Y - center.Y;
        if (dx == 0 && dy == -1) return "North";
        if (dx == 1 && dy == 0) return "East";
        if (dx == 0 && dy == 1) return "South";
        if (dx == -1 && dy == 0) return "West";
        return $"{position.X},{position.Y}";
    }

    private async void Apply()
    {
        if (m_Closing)
            return;
        // The flag is set before the await, so repeat presses during the tween return at once.
        m_Closing = true;
        GetNode<Button>("%ApplyButton").Disabled = true;
        GetNode<Button>("%CancelButton").Disabled = true;
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayClose);
        await UiChoreography.PlayJunctionClose(this, m_Dim);
        Applied?.Invoke(m_SelectedMode);
        // The node is freed only after the signal fires, so handlers still see a live overlay.
        QueueFree();
    }

    private async void Cancel()
    {
        if (m_Closing)
            return;
        m_Closing = true;
        GetNode<Button>("%ApplyButton").Disabled = true;
        GetNode<Button>("%CancelButton").Disabled = true;
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayClose);
        await UiChoreography.PlayJunctionClose(this, m_Dim);
        Cancelled?.Invoke();
        QueueFree();
    }
}
