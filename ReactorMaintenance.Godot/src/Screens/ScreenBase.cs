/*
 * Base for menu screens that gives buttons their text, tooltip, disabled state and press callback,
 * and runs an exit animation once before a follow-up action.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Screens;

public abstract partial class ScreenBase : Control
{
    protected bool m_Closing;

    protected static PrimaryButton CreateButton(string text, Action pressed, string tooltip = "", bool disabled = false)
    {
        var button = new PrimaryButton();
        button.Configure(text, tooltip, disabled);
        button.Pressed += pressed;
        return button;
    }

    protected static void ConfigureButton(
        PrimaryButton button,
        string text,
        Action pressed,
        string tooltip = "",
        bool disabled = false,
        bool focusFirst = true)
    {
        button.Configure(text, tooltip, disabled);
        button.Pressed += pressed;
        // Each call with the default focusFirst grabs focus, so the last button configured this
        // way ends up focused.
        if (focusFirst)
            button.GrabFocus();
    }

    protected async void CloseThen(Action action)
    {
        // While m_Closing is set, further presses during the close animation are ignored, so the
        // follow-up action runs once per close.
        if (m_Closing)
        {
            return;
        }

        m_Closing = true;
        await PlayClose();
        action();
    }

    protected virtual Task PlayClose() => UiChoreography.PlayStandardClose(this);
}
