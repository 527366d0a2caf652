/*
 * Fills the intro screen for one campaign level with its name, its position such as "Campaign
 * level 3 / 10" and its flavour text, then plays the show animation. Begin loads the current level
 * and Back returns to the main menu. Either button first disables both buttons, so neither can be
 * pressed again while the close animation runs.
 */
using Godot;
using System.Threading.Tasks;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

namespace ReactorMaintenance.Godot.Screens;

public partial class CampaignIntro : ScreenBase
{
    public async void Configure(AppController app, CampaignLevel level, int levelNumber, int levelCount)
    {
        var title = GetNode<Label>("%TitleLabel");
        var progress = GetNode<Label>("%ProgressLabel");
        var flavor = GetNode<Label>("%FlavorLabel");
        var actions = GetNode<Control>("Margin/Body/Actions");
        title.Text = level.Name;
        progress.Text = $"Campaign level {levelNumber} / {levelCount}";
        flavor.Text = level.FlavorText;
        ConfigureButton(GetNode<PrimaryButton>("%BeginButton"), "Begin", () => CloseAndDisable(app.LoadCurrentLevel));
        ConfigureButton(GetNode<PrimaryButton>("%BackButton"), "Back", () => CloseAndDisable(app.ShowMainMenu));
        // Configure is async void, so its caller resumes at the first await and never observes
        // when the animation finishes.
        await UiChoreography.PlayCampaignIntroShow(this, title, progress, flavor, actions);
    }

    protected override Task PlayClose()
    {
        return UiChoreography.PlayCampaignIntroClose(this);
    }

    private void CloseAndDisable(System.Action action)
    {
        GetNode<PrimaryButton>("%BeginButton").Disabled = true;
        GetNode<PrimaryButton>("%BackButton").Disabled = true;
        CloseThen(action);
    }
}
