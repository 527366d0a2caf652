/*
 * Start runs app.StartRandomLevel and Back runs app.ShowMainMenu, each after the close animation,
 * and the standard show animation is awaited last.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Screens;

public partial class TutorialScreen : ScreenBase
{
    public async void Configure(AppController app)
    {
        ConfigureButton(GetNode<PrimaryButton>("%StartTutorialButton"), "Start Tutorial Level", () => CloseThen(app.StartRandomLevel));
        ConfigureButton(GetNode<PrimaryButton>("%BackButton"), "Back", () => CloseThen(app.ShowMainMenu));
        await UiChoreography.PlayStandardShow(this);
    }
}
