/*
 * Holds the tooltip text, palette and per-tile state for the button. Configure and SetSelected
 * write the state fields, and ApplyStyle and _Draw read them and the colours.
 */
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public partial class CampaignLevelGridButton : Button
{
    /// <summary>
    /// Configure shows this tooltip only for coming-soon tiles and clears the tooltip otherwise.
    /// </summary>
    public const string ComingSoonTooltip = "Rest of campaign coming soon.";

    /// <summary>
    /// Shifts the check mark's shadow 3 pixels right and down.
    /// </summary>
    private static readonly Vector2 c_CheckShadowOffset = new(3, 3);
    private static readonly Color c_Bright = new(0.16f, 0.45f, 0.42f);
    private static readonly Color c_BrightHover = new(0.20f, 0.57f, 0.52f);
    private static readonly Color c_BrightPressed = new(0.11f, 0.34f, 0.32f);
    private static readonly Color c_Frame = new(0.44f, 0.94f, 0.68f);
    private static readonly Color c_Locked = new(0.08f, 0.10f, 0.12f);
    private static readonly Color c_LockedFrame = new(0.18f, 0.21f, 0.24f);
    private static readonly Color c_LockedText = new(0.39f, 0.43f, 0.46f);
    private static readonly Color c_SelectedBorder = new(0.92f, 0.96f, 0.52f);
    private static readonly Color c_Check = new(0.28f, 0.96f, 0.28f);
    /// <summary>
    /// The alpha below 1 lets the button background show faintly through the check mark's shadow.
    /// </summary>
    private static readonly Color c_CheckShadow = new(0.02f, 0.12f, 0.05f, 0.85f);
    private static readonly Color c_ComingSoonFill = new(1.0f, 0.08f, 0.02f, 0.88f);
    private static readonly Color c_ComingSoonShadow = new(0.42f, 0.02f, 0.02f, 0.95f);
    private static readonly Color c_ComingSoonShine = new(1.0f, 0.55f, 0.08f, 0.85f);

    private bool m_ComingSoon;
    private bool m_Completed;
    /// <summary>
    /// This grows only while the tile is selected and is reset to zero each time it becomes
    /// selected.
    /// </summary>
    private double m_PulseSeconds;
    private bool m_Selected;
}
