/*
 * Binds the main menu's four buttons to AppController actions, then awaits the menu show
 * animation.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Screens;

public partial class MainMenu : ScreenBase
{
    public async void Configure(AppController app, bool hasContinue)
    {
        ConfigureButton(GetNode<PrimaryButton>("%NewCampaignButton"), "New Campaign", () => CloseThen(app.StartNewCampaign));
        // Without saved progress, Continue is disabled and its tooltip explains why; with progress
        // the tooltip is empty.
        ConfigureButton(GetNode<PrimaryButton>("%ContinueCampaignButton"), "Continue Campaign", () => CloseThen(app.ShowCampaignLevelSelect), disabled: !hasContinue, tooltip: hasContinue ? "" : "No campaign progress exists yet.");
        ConfigureButton(GetNode<PrimaryButton>("%TutorialButton"), "Tutorial", () => CloseThen(app.ShowTutorial));
        // Options skips CloseThen, so the menu plays no close animation before ShowOptions runs.
        ConfigureButton(GetNode<PrimaryButton>("%OptionsButton"), "Options", app.ShowOptions);
        await UiChoreography.PlayMenuShow(this);
    }

    protected override Task PlayClose() => UiChoreography.PlayMenuClose(this);
}
