/*
 * A result panel that plays an opening sound and an entrance animation when ready, then shows a
 * title, a message and one button per action it is given. Pressing a button disables every button,
 * plays the close sound and animation, and only then runs that button's action. The entrance
 * animation gets whatever backdrop SetDimBackdrop stored before _Ready ran.
 */
using System;
using System.Linq;
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public partial class OutcomeOverlay : PanelContainer
{
    private HBoxContainer m_Actions = null;
    private bool m_Closing;
    private ColorRect m_Dim;
    private Label m_Message = null;
    private Label m_Title = null;

    public override async void _Ready()
    {
        CustomMinimumSize = new Vector2(420, 220);
        m_Title = GetNode<Label>("%Title");
        m_Message = GetNode<Label>("%Message");
        m_Actions = GetNode<HBoxContainer>("%Actions");
        Audio.SfxPlayer.Instance?.PlayUi(Audio.SfxId.OverlayOpen);
        await UiChoreography.PlayOutcomeShow(this, m_Title, m_Actions, m_Dim);
    }

    public void SetDimBackdrop(ColorRect dim)
    {
        m_Dim = dim;
    }

    /// <summary>
    /// Uses the labels and container found in _Ready, so it must be called after the node is ready.
    /// Old buttons are queued for freeing, so they remain children until the end of the frame.
    /// </summary>
    protected void Configure(string title, string message, System.Collections.Generic.IReadOnlyList<(string Text, Action Action)> actions)
    {
        m_Title.Text = title;
        m_Message.Text = message;
        foreach (var child in m_Actions.GetChildren(false)) child.QueueFree();
        foreach (var action in actions)
        {
            var button = new PrimaryButton();
            button.Configure(action.Text);
            button.Pressed += () => CloseThen(action.Action);
            m_Actions.AddChild(button);
        }
    }

    private async void CloseThen(Action action)
    {
        // m_Closing is never cleared, so only the first press on any button starts a close. Later
        // presses, including presses during the animation, are ignored.
        if (m_Closing) return;
        m_Closing = true;
        foreach (var child in m_Actions.GetChildren(false).OfType<Button>()) child.Disabled = true;
        Audio.SfxPlayer.Instance?.PlayUi(Audio.SfxId.OverlayClose);
        await UiChoreography.PlayOutcomeClose(this, m_Dim);
        action();
    }
}
