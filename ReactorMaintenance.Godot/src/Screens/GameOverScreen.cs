/*
 * One screen layout serves both a failed level and a level that could not be loaded. Each
 * Configure method sets the title and summary, wires Retry to retry the current level and Main
 * Menu to return, closing the screen first, then starts the standard show animation.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

namespace ReactorMaintenance.Godot.Screens;

public partial class GameOverScreen : ScreenBase
{
    public void Configure(AppController app, CampaignLevel level)
    {
        GetNode<Label>("%TitleLabel").Text = "Game Over";
        GetNode<Label>("%SummaryLabel").Text = "Failed level: " + level.Name;
        ConfigureButton(GetNode<PrimaryButton>("%RetryButton"), "Retry Current Level",
            () => CloseThen(app.RetryCurrentLevel));
        ConfigureButton(GetNode<PrimaryButton>("%MainMenuButton"), "Main Menu",
            () => CloseThen(app.ShowMainMenu));
        // The returned task is discarded, so Configure doesn't wait for the animation to finish.
        ShowAsync();
    }

    public void ConfigureLoadError(AppController app, CampaignLevel level, string message)
    {
        GetNode<Label>("%TitleLabel").Text = "Level Load Error";
        GetNode<Label>("%SummaryLabel").Text = level.Name + ": " + message;
        ConfigureButton(GetNode<PrimaryButton>("%RetryButton"), "Retry",
            () => CloseThen(app.RetryCurrentLevel));
        ConfigureButton(GetNode<PrimaryButton>("%MainMenuButton"), "Main Menu",
            () => CloseThen(app.ShowMainMenu));
        ShowAsync();
    }

    private System.Threading.Tasks.Task ShowAsync()
    {
        return UiChoreography.PlayStandardShow(this);
    }
}
