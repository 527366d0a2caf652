/*
 * Shows the splash and leaves it after 1.2 seconds or on the first pressed input, whichever comes
 * first, raising Started once the close animation finishes.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Screens;

public partial class SplashScreen : ScreenBase
{
    private bool m_Transitioned;

    public event Action? Started;

    public override async void _Ready()
    {
        GetTree().CreateTimer(1.2).Timeout += Start;
        await UiChoreography.PlaySplashShow(this);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsPressed())
        {
            Start();
        }
    }

    private async void Start()
    {
        // The timer and the input handler can both call Start, and m_Transitioned lets only the
        // first call through.
        if (m_Transitioned)
        {
            return;
        }

        m_Transitioned = true;
        await UiChoreography.PlaySplashClose(this);
        Started?.Invoke();
    }
}
