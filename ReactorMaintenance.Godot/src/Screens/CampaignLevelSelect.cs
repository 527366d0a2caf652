/*
 * Shows one grid button per campaign level beside a detail panel for the selected level. Configure
 * rebuilds the grid and preselects the first unplayed level. Pressing a grid button selects that
 * level. Each accepted selection refreshes every button's state and the details. Play is disabled
 * for coming-soon levels; otherwise it closes the screen and opens the campaign intro.
 */
using Godot;
using System;
using System.Collections.Generic;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

namespace ReactorMaintenance.Godot.Screens;

public partial class CampaignLevelSelect : ScreenBase
{
    private readonly List<CampaignLevelGridButton> m_Buttons = new();
    private Label m_Flavor = null;
    private GridContainer m_Grid = null;
    private Label m_Name = null;
    private Label m_Path = null;
    private PrimaryButton m_Play = null;
    private Label m_Progress = null;
    private FrontendSession m_Session = null;
    private int m_SelectedIndex;

    public async void Configure(AppController app, FrontendSession session)
    {
        m_Session = session;
        m_Grid = GetNode<GridContainer>("%LevelGrid");
        m_Name = GetNode<Label>("%NameLabel");
        m_Progress = GetNode<Label>("%ProgressLabel");
        m_Flavor = GetNode<Label>("%FlavorLabel");
        m_Path = GetNode<Label>("%PathLabel");
        m_Play = GetNode<PrimaryButton>("%PlayButton");

        ConfigureButton(m_Play, "Play", () => CloseThen(app.ShowCampaignIntro));
        ConfigureButton(GetNode<PrimaryButton>("%BackButton"), "Back",
            () => CloseThen(app.ShowMainMenu));
        BuildGrid();
        // The clamp keeps the index in range; with 5 levels and a first-unplayed index of 5, level
        // index 4 is selected.
        SelectLevel(Math.Min(session.FirstUnplayedCampaignIndex, session.CampaignLevels.Count - 1));
        await UiChoreography.PlayStandardShow(this);
    }

    private void BuildGrid()
    {
        // QueueFree removes the old buttons only at the end of the frame. Clearing m_Buttons means
        // later updates touch only the new buttons.
        foreach (var child in m_Grid.GetChildren(false))
        {
            child.QueueFree();
        }

        m_Buttons.Clear();

        for (int index = 0; index < m_Session.CampaignLevels.Count; index++)
        {
            var button = new CampaignLevelGridButton();
            // Each lambda gets its own copy; capturing the shared loop variable would leave every
            // button selecting index Count.
            int capturedIndex = index;
            button.Pressed += () => SelectLevel(capturedIndex);
            m_Grid.AddChild(button);
            m_Buttons.Add(button);
        }
    }

    private void SelectLevel(int index)
    {
        // Coming-soon levels bypass the session so they can still be shown. Any other level the
        // session refuses leaves the previous selection and display unchanged.
        if (!IsComingSoon(index) && !m_Session.SelectCampaignLevel(index))
        {
            return;
        }

        m_SelectedIndex = index;
        UpdateGrid();
        UpdateDetails();
    }

    private void UpdateGrid()
    {
        for (int index = 0; index < m_Buttons.Count; index++)
        {
            // Buttons show 1-based numbers, while the session is queried with the 0-based index.
            m_Buttons[index].Configure(
                index + 1,
                m_Session.IsCampaignLevelCompleted(index),
                m_Session.CanSelectCampaignLevel(index),
                index == m_SelectedIndex,
                IsComingSoon(index));
        }
    }

    private void UpdateDetails()
    {
        CampaignLevel level = m_Session.CampaignLevels[m_SelectedIndex];
        m_Name.Text = level.Name;
        m_Progress.Text = $"Campaign level {m_SelectedIndex + 1} / {m_Session.CampaignLevels.Count} - {level.Id}";
        m_Flavor.Text = level.FlavorText;
        m_Path.Text = level.LevelPath;
        UpdatePlayButton();
    }

    private void UpdatePlayButton()
    {
        bool isComingSoon = IsComingSoon(m_SelectedIndex);
        m_Play.Disabled = isComingSoon;
        // The tooltip is cleared for playable levels so an old coming-soon tooltip doesn't linger.
        m_Play.TooltipText = isComingSoon ? CampaignLevelGridButton.ComingSoonTooltip : string.Empty;
    }

    private static bool IsComingSoon(int index)
    {
        return CampaignLevelAvailability.IsComingSoon(index);
    }
}
