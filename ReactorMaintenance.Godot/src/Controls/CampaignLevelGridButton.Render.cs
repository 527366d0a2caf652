/*
 * Draws and styles one numbered level tile for a grid. Configure sets the label, the completed,
 * coming-soon and enabled states, and the tooltip, then restyles through ApplyStyle and asks for a
 * redraw. SetSelected turns per-frame processing on only while the tile is selected, so _Process
 * advances the pulse timer and redraws only the selected tile. _Draw paints three optional layers
 * over the button in order: a pulsing border, a red cross for coming-soon tiles, and a check mark
 * for completed ones.
 */
using System;
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public partial class CampaignLevelGridButton
{
    public override void _Ready()
    {
        FocusMode = Control.FocusModeEnum.All;
        CustomMinimumSize = new Vector2(84, 68);
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Alignment = HorizontalAlignment.Center;
        AddThemeFontSizeOverride("font_size", 20);
        ApplyStyle();
    }

    public override void _Process(double delta)
    {
        if (!m_Selected)
            return;

        m_PulseSeconds += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (m_Selected)
        {
            // The alpha swings between 0.2 and 0.9 with a period of about 1.5 s (2π / 4.2), and
            // starts at 0.55 because SetSelected resets the timer to zero.
            var pulse = 0.55f + 0.35f * Mathf.Sin((float)m_PulseSeconds * 4.2f);
            // Passing filled false draws only a 4-pixel outline, leaving the button's own stylebox
            // visible inside it.
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(c_SelectedBorder.R, c_SelectedBorder.G, c_SelectedBorder.B, pulse), false, 4);
        }

        if (m_ComingSoon)
            DrawComingSoonOverlay();

        if (!m_Completed)
            return;

        var width = Size.X;
        var height = Size.Y;
        // The points scale with the button. At the minimum size of 84×68 they are (20.2, 36.7),
        // (36.1, 49.0) and (63.8, 20.4).
        var left = new Vector2(width * 0.24f, height * 0.54f);
        var bottom = new Vector2(width * 0.43f, height * 0.72f);
        var right = new Vector2(width * 0.76f, height * 0.30f);
        // The 8-pixel shadow strokes, shifted by the offset, are drawn first so the 6-pixel green
        // strokes sit on top of them.
        DrawLine(left + c_CheckShadowOffset, bottom + c_CheckShadowOffset, c_CheckShadow, 8, true);
        DrawLine(bottom + c_CheckShadowOffset, right + c_CheckShadowOffset, c_CheckShadow, 8, true);
        DrawLine(left, bottom, c_Check, 6, true);
        DrawLine(bottom, right, c_Check, 6, true);
    }

    public void Configure(int levelNumber, bool completed, bool enabled, bool selected, bool comingSoon = false)
    {
        Text = levelNumber.ToString();
        m_Completed = completed;
        m_ComingSoon = comingSoon;
        TooltipText = comingSoon ? ComingSoonTooltip : string.Empty;
        SetSelected(selected);
        // Coming-soon tiles stay enabled even when enabled is false, so they keep the bright style
        // rather than the locked one.
        Disabled = !enabled && !comingSoon;
        // ApplyStyle chooses colours from Disabled, so it must run after Disabled is set.
        ApplyStyle();
        QueueRedraw();
    }

    public void SetSelected(bool selected)
    {
        m_Selected = selected;
        // Processing runs only while the tile is selected, so unselected tiles cost nothing per
        // frame.
        SetProcess(selected);
        if (selected)
            m_PulseSeconds = 0;
        QueueRedraw();
    }

    private void ApplyStyle()
    {
        // Disabled is only the current value. _Ready calls this before any Configure call, and
        // Configure calls it again after updating Disabled.
        var normal = Disabled ? c_Locked : c_Bright;
        var hover = Disabled ? c_Locked : c_BrightHover;
        AddThemeStyleboxOverride("normal", CreateStyle(normal, c_Frame));
        AddThemeStyleboxOverride("hover", CreateStyle(hover, c_Frame));
        AddThemeStyleboxOverride("pressed", CreateStyle(c_BrightPressed, c_SelectedBorder));
        AddThemeStyleboxOverride("disabled", CreateStyle(c_Locked, c_LockedFrame));
        AddThemeColorOverride("font_color", Disabled ? c_LockedText : Colors.White);
        AddThemeColorOverride("font_disabled_color", c_LockedText);
    }

    private static StyleBoxFlat CreateStyle(Color background, Color border) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = 2,
        BorderWidthTop = 2,
        BorderWidthRight = 2,
        BorderWidthBottom = 2,
        CornerRadiusTopLeft = 6,
        CornerRadiusTopRight = 6,
        CornerRadiusBottomRight = 6,
        CornerRadiusBottomLeft = 6,
        ContentMarginLeft = 8,
        ContentMarginTop = 8,
        ContentMarginRight = 8,
        ContentMarginBottom = 8,
    };

    private void DrawComingSoonOverlay()
    {
        // At 84×68 this gives size 68, inset 8.16, a shadow width of 14.96, a fill width of about
        // 9.9, and a shine width clamped up to 2.
        var size = MathF.Min(Size.X, Size.Y);
        var inset = size * 0.12f;
        var topLeft = new Vector2(inset, inset);
        var bottomRight = new Vector2(Size.X - inset, Size.Y - inset);
        var topRight = new Vector2(Size.X - inset, inset);
        var bottomLeft = new Vector2(inset, Size.Y - inset);

        var shadowWidth = Mathf.Max(10, size * 0.22f);
        var fillWidth = shadowWidth * 0.66f;
        var shineWidth = Mathf.Max(2, fillWidth * 0.18f);
        DrawLine(topLeft, bottomRight, c_ComingSoonShadow, shadowWidth, true);
        DrawLine(topRight, bottomLeft, c_ComingSoonShadow, shadowWidth, true);
        DrawLine(topLeft, bottomRight, c_ComingSoonFill, fillWidth, true);
        DrawLine(topRight, bottomLeft, c_ComingSoonFill, fillWidth, true);
        // The shine strokes cover only the middle 80% of each diagonal, so their ends stay inside
        // the red fill.
        DrawLine(topLeft.Lerp(bottomRight, 0.1f), topLeft.Lerp(bottomRight, 0.9f), c_ComingSoonShine, shineWidth, true);
        DrawLine(topRight.Lerp(bottomLeft, 0.1f), topRight.Lerp(bottomLeft, 0.9f), c_ComingSoonShine, shineWidth, true);
    }
}
