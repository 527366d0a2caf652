using Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Godot.Controls;

namespace ReactorMaintenance.Godot.Screens;

public partial class GameWonScreen : ScreenBase
{
    /// <summary>
    /// Because this is async void, callers cannot await it, and the show animation may still be
    /// running after Configure returns.
    /// </summary>
    public async void Configure(AppController app, int completedLevels)
    {
        SfxPlayer.Instance?.PlayUi(SfxId.CampaignComplete);
        GetNode<Label>("%CompletedLabel").Text = $"All {completedLevels} handcrafted reactor incidents are resolved.";
        ConfigureButton(GetNode<PrimaryButton>("%MainMenuButton"), "Main Menu",
            () => CloseThen(app.ShowMainMenu), focusFirst: false);
        // The label and button are set up before the show animation starts, so the screen appears
        // already filled in.
        await UiChoreography.PlayStandardShow(this);
    }
}
