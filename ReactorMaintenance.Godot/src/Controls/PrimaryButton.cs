/*
 * A wide button with a fixed minimum size that plays a sound on hover and on press, and a
 * different sound when it is clicked while disabled.
 */
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public partial class PrimaryButton : Button
{
    public override void _Ready()
    {
        FocusMode = FocusModeEnum.All;
        CustomMinimumSize = new Vector2(220, 44);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        ExpandIcon = true;
        IconAlignment = HorizontalAlignment.Left;
        // Hovering a disabled button makes no sound.
        MouseEntered += () => { if (!Disabled) Audio.SfxPlayer.Instance?.PlayUi(Audio.SfxId.ButtonHover); };
        Pressed += () => Audio.SfxPlayer.Instance?.PlayUi(Audio.SfxId.ButtonPress);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A disabled button does not emit Pressed, so the left mouse-down here plays the
        // disabled-click sound instead; releases and other buttons are ignored.
        if (Disabled && @event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && button.Pressed) Audio.SfxPlayer.Instance?.PlayUi(Audio.SfxId.ButtonDisabled);
    }

    public void Configure(string text, string tooltip = "", bool disabled = false)
    {
        Text = text;
        TooltipText = tooltip;
        Disabled = disabled;
    }
}
