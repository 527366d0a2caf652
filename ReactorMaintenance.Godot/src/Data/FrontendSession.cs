using System.Collections.Generic;

namespace ReactorMaintenance.Godot.Data;

/// <summary>
/// Tracks which level the front end will play next: a campaign level chosen by index, or a separate
/// random-shift level. It also keeps campaign progress consistent with the manifest. Progress is
/// loaded from an ICampaignProgressStore at construction and normalized, then written back by
/// SaveProgress after each change. Without a store, an in-memory one keeps progress only for this
/// session's lifetime. Selection methods move CampaignIndex, while MarkCurrentLevelWon and
/// CompleteCampaign raise LastWonLevelIndex, from which the next playable index, one past it, is
/// derived.
/// </summary>
public sealed class FrontendSession
{
    private readonly CampaignManifest m_Campaign;
    private readonly ICampaignProgressStore m_ProgressStore;
    private CampaignLevel m_RandomLevel = new CampaignLevel
    {
        Id = "random-maintenance",
        Name = "Random Maintenance Shift",
        FlavorText = "Generate a seed-driven maintenance shift before starting.",
        LevelPath = string.Empty
    };

    public FrontendSession(CampaignManifest campaign)
        : this(campaign, new MemoryCampaignProgressStore())
    {
    }

    public FrontendSession(CampaignManifest campaign, ICampaignProgressStore progressStore)
    {
        m_Campaign = campaign;
        m_ProgressStore = progressStore;
        Progress = NormalizeProgress(progressStore.Load());
        // Starts on the first unwon level; for example, LastWonLevelIndex 2 gives CampaignIndex 3.
        // When every level is won, this equals Levels.Count, which is one past the end of Levels.
        CampaignIndex = NextCampaignIndex;
    }

    public void StartNewCampaign()
    {
        IsRandomLevel = false;
        CampaignIndex = 0;
        // Discards all earlier wins and marks the campaign started at index 0.
        Progress = new CampaignProgress
        {
            CampaignStarted = true,
            CampaignFinished = false,
            LastWonLevelIndex = -1
        };
        SaveProgress();
    }

    public bool ContinueCampaign()
    {
        // HasContinue is false when the campaign is not started, is finished, or has every level
        // won.
        if (!HasContinue)
            return false;

        IsRandomLevel = false;
        CampaignIndex = NextCampaignIndex;
        return true;
    }

    public bool SelectCampaignLevel(int levelIndex)
    {
        if (!CanSelectCampaignLevel(levelIndex))
            return false;

        IsRandomLevel = false;
        CampaignIndex = levelIndex;
        return true;
    }

    public void StartRandomLevel() => IsRandomLevel = true;

    public void SetRandomLevel(CampaignLevel level) => m_RandomLevel = level;

    public void MarkCurrentLevelWon()
    {
        if (IsRandomLevel)
            return;

        // Max stops a replayed earlier level from lowering progress; for example, winning index 1
        // with LastWonLevelIndex 3 leaves it at 3.
        Progress = Progress with
        {
            CampaignStarted = true,
            LastWonLevelIndex = System.Math.Max(Progress.LastWonLevelIndex, CampaignIndex)
        };
        // SaveProgress normalizes first, so winning the last level also sets CampaignFinished.
        SaveProgress();
    }

    public void AdvanceToNextLevel()
    {
        // Stays on the current level when no later level exists.
        if (HasNextLevel)
            CampaignIndex++;
    }

    public void CompleteCampaign()
    {
        IsRandomLevel = false;
        CampaignIndex = 0;
        // Raises LastWonLevelIndex to at least the final level's index, so every level reports as
        // completed.
        Progress = new CampaignProgress
        {
            CampaignStarted = true,
            CampaignFinished = true,
            LastWonLevelIndex = System.Math.Max(Progress.LastWonLevelIndex, m_Campaign.Levels.Count - 1)
        };
        SaveProgress();
    }

    private CampaignProgress NormalizeProgress(CampaignProgress progress)
    {
        // Pulls stored indices below -1 up to -1.
        int lastWonLevelIndex = System.Math.Max(-1, progress.LastWonLevelIndex);
        // An empty manifest counts as finished and not started, which turns off Continue and level
        // selection.
        if (m_Campaign.Levels.Count == 0)
        {
            return progress with
            {
                CampaignStarted = false,
                CampaignFinished = true,
                LastWonLevelIndex = -1
            };
        }

        // The campaign counts as finished once the last index is won; for example, with 5 levels,
        // LastWonLevelIndex 4 finishes it.
        bool campaignFinished = progress.CampaignFinished ||
            lastWonLevelIndex >= m_Campaign.Levels.Count - 1;
        return progress with
        {
            CampaignFinished = campaignFinished,
            LastWonLevelIndex = lastWonLevelIndex
        };
    }

    private void SaveProgress()
    {
        Progress = NormalizeProgress(Progress);
        m_ProgressStore.Save(Progress);
    }

    public bool IsCampaignLevelCompleted(int levelIndex) =>
        levelIndex >= 0 && levelIndex <= Progress.LastWonLevelIndex;

    /// <summary>
    /// Only indices up to the first unwon level can be chosen, and only while the campaign is
    /// started and not yet finished.
    /// </summary>
    public bool CanSelectCampaignLevel(int levelIndex) =>
        Progress.CampaignStarted && levelIndex >= 0 &&
        levelIndex < m_Campaign.Levels.Count &&
        levelIndex <= FirstUnplayedCampaignIndex &&
        !Progress.CampaignFinished;

    public bool HasContinue => Progress is { CampaignStarted: true, CampaignFinished: false } &&
        NextCampaignIndex < m_Campaign.Levels.Count;

    public int FirstUnplayedCampaignIndex => NextCampaignIndex;

    public IReadOnlyList<CampaignLevel> CampaignLevels => m_Campaign.Levels;

    public bool IsRandomLevel { get; private set; }

    public int CampaignIndex { get; private set; }

    public CampaignLevel CurrentLevel => IsRandomLevel ? m_RandomLevel : m_Campaign.Levels[CampaignIndex];

    /// <summary>
    /// A random shift reports itself as level 1 of 1.
    /// </summary>
    public int LevelNumber => IsRandomLevel ? 1 : CampaignIndex + 1;

    public int LevelCount => IsRandomLevel ? 1 : m_Campaign.Levels.Count;

    public bool HasNextLevel => !IsRandomLevel && CampaignIndex + 1 < m_Campaign.Levels.Count;

    public CampaignProgress Progress { get; private set; }

    private int NextCampaignIndex => Progress.LastWonLevelIndex + 1;

    private sealed class MemoryCampaignProgressStore : ICampaignProgressStore
    {
        private CampaignProgress m_Progress = new CampaignProgress();

        public CampaignProgress Load() => m_Progress;

        public void Save(CampaignProgress progress) => m_Progress = progress;
    }
}
