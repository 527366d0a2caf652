/*
 * A confirm/cancel panel. Configure plays an open sound, sets the title and message, and rebuilds
 * the action row with new confirm and cancel buttons that raise Confirmed or Canceled. The dialog
 * never closes itself; it only raises these events.
 */
using Godot;
using ReactorMaintenance.Godot.Audio;
using System;

namespace ReactorMaintenance.Godot.Controls;

public partial class ConfirmDialog : PanelContainer
{
    public event Action? Confirmed;
    public event Action? Canceled;

    public void Configure(string title, string message, string confirmText = "Confirm")
    {
        SfxPlayer.Instance?.PlayUi(SfxId.ConfirmDialogOpen);
        GetNode<Label>("%Title").Text = title;
        GetNode<Label>("%Message").Text = message;
        var actions = GetNode<HBoxContainer>("%Actions");
        // QueueFree removes the old buttons at the end of the frame, so calling Configure again
        // replaces them instead of piling up more buttons.
        foreach (var child in actions.GetChildren())
        {
            child.QueueFree();
        }

        var confirm = new PrimaryButton();
        confirm.Configure(confirmText);
        confirm.Pressed += () => Confirmed?.Invoke();
        actions.AddChild(confirm);

        var cancel = new PrimaryButton();
        cancel.Configure("Cancel");
        cancel.Pressed += () => Canceled?.Invoke();
        actions.AddChild(cancel);
    }
}
