/*
 * Fills the shared outcome overlay for a cleared level, choosing the message and the button list
 * by canContinue.
 */
using Godot;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

namespace ReactorMaintenance.Godot.Screens;

public partial class WinOverlay : OutcomeOverlay
{
    public void Configure(CampaignLevel level, Action cancel, Action nextLevel, Action mainMenu, string continueLabel = "Continue", bool canContinue = true)
    {
        var message = canContinue
            ? $"{level.Name} is stabilized. Continue loads the next campaign level or campaign completion screen."
            : $"{level.Name} is stabilized. Stay tuned for more levels soon.";
        var actions = new List<(string Label, Action Action)>
        {
            ("Cancel", cancel)
        };
        // Buttons come out as Cancel, the continue label, then Main Menu; with canContinue false
        // only Cancel and Main Menu remain and nextLevel goes unused.
        if (canContinue)
        {
            actions.Add((continueLabel, nextLevel));
        }
        actions.Add(("Main Menu", mainMenu));
        Configure("Reactor Online", message, actions);
    }
}
