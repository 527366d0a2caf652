/*
 * Draws a level board and turns mouse input on it into events. SetLevelState stores the level and
 * caches the requirement indicators of its props. AnimateRobotMove and ShowPulseEffects start
 * time-based animations; _Process advances them with one running clock and ends them when they
 * finish. _Draw paints in layers: floor with surface hazards or walls, then underground networks,
 * props, open leaks, indicators, pulse effects, the robot and the hover frame, so each layer
 * covers the ones before it. _GuiInput maps pointer positions to cells and raises hover, click,
 * interaction, drop and right-click events, leaving the game logic to whoever handles them.
 */
using Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

/// <summary>
/// The level board. Cell (x, y) is the square of c_CellSize pixels whose top-left corner is at
/// (x * c_CellSize, y * c_CellSize) from the board's top-left corner; (-1, -1) stands for no cell.
/// </summary>
public partial class GridViewport : Control
{
    /// <summary>
    /// Side of a cell in pixels. Every cell-to-pixel conversion and the control's minimum size
    /// scale by it.
    /// </summary>
    private const int c_CellSize = 48;
    /// <summary>
    /// Robot slide speed in cells per second, handed to RobotMovementTiming to get a move's
    /// duration.
    /// </summary>
    private const float c_RobotCellsPerSecond = 6f;
    /// <summary>
    /// Scales the alpha of every surface hazard sample, so the floor tile stays partly visible
    /// beneath it.
    /// </summary>
    private const float c_SurfaceOpacity = 0.75f;
    /// <summary>
    /// Sentinel for no cell. HoveredCell, m_PressedCell and the result of CellAt are compared
    /// against it.
    /// </summary>
    private static readonly Vector2I c_NoCell = new(-1, -1);
    /// <summary>
    /// The floor, prop, indicator, effect and robot colours are drawn only as plain fallbacks when
    /// a texture is missing. Walls and the hover frame always use their colours.
    /// </summary>
    private static readonly Color c_FloorColor = new(0.16f, 0.17f, 0.18f);
    private static readonly Color c_WallColor = new(0.05f, 0.06f, 0.07f);
    private static readonly Color c_PropColor = new(0.70f, 0.72f, 0.68f);
    private static readonly Color c_IndicatorColor = new(1f, 0.60f, 0.20f);
    private static readonly Color c_EffectColor = new(1f, 1f, 1f, 0.35f);
    private static readonly Color c_RobotColor = new(0.92f, 1f, 0.96f);
    private static readonly Color c_HoverColor = new(0.58f, 0.95f, 0.78f, 0.8f);

    /// <summary>
    /// Texture cache keyed by path, filled by TextureAt.
    /// </summary>
    private readonly Dictionary<string, Texture2D> m_Textures = new();
    /// <summary>
    /// Positions of props whose requirement indicator cycles through two or more states. Rebuilt on
    /// each SetLevelState.
    /// </summary>
    private readonly Dictionary<GridPosition, IReadOnlyList<EPropRequirementIndicatorState>> m_Indicators = new();
    /// <summary>
    /// Running pulse effects, each with the clock value at which it began.
    /// </summary>
    private readonly List<(PulseVisualEffect Effect, double Start)> m_Effects = new();
    private LevelState? m_Level;
    /// <summary>
    /// Seconds summed in _Process. It is the single clock for robot slides, effect ages, looping
    /// sheets and indicator cycling.
    /// </summary>
    private double m_Time;
    /// <summary>
    /// Set only while a slide runs. DrawRobot interpolates between the two ends, and _Process
    /// clears them when the slide ends.
    /// </summary>
    private GridPosition? m_RobotFrom;
    private GridPosition? m_RobotTo;
    private double m_RobotMoveStart;
    private float m_RobotMoveSeconds;
    /// <summary>
    /// Cell under the last left-button press. It is compared on release to tell a drag from a
    /// click.
    /// </summary>
    private Vector2I m_PressedCell = c_NoCell;

    public event Action<Vector2I>? OnCellHovered;
    public event Action<Vector2I>? OnGridClicked;
    public event Action<Vector2I>? OnPropInteractClicked;
    public event Action<Vector2I>? OnLeakInteractClicked;
    /// <summary>
    /// Carries the source cell, the drop cell and the kind of thing at the source, when a left drag
    /// ends on a different cell in editor mode.
    /// </summary>
    public event Action<Vector2I, Vector2I, EEditorDragSourceKind>? EditorCellDropped;
    public event Action<Vector2I>? EditorCellRightClicked;
    /// <summary>
    /// Raised by _Process once the current robot slide has run its full duration.
    /// </summary>
    public event Action? MovementAnimationFinished;

    public bool ShowFuelLayer { get; set; }
    public bool ShowWaterLayer { get; set; }
    public bool ShowElectricityLayer { get; set; }
    /// <summary>The underground layer in front, drawn strongest; null when the surface is.</summary>
    public ECarrierType? ActiveUndergroundLayer { get; set; }
    /// <summary>
    /// When set, left drags between cells raise EditorCellDropped, and every left click raises
    /// OnGridClicked instead of an interaction.
    /// </summary>
    public bool EditorDragEnabled { get; set; }
    /// <summary>
    /// While set, button events are ignored, but hover tracking continues.
    /// </summary>
    public bool InputLocked { get; set; }
    public Vector2I HoveredCell { get; private set; } = c_NoCell;

    /// <summary>
    /// Replaces the drawn level, resizes the control to fit the board and rebuilds the indicator
    /// cache. For example, a 10 by 8 level asks for at least 480 by 384 pixels.
    /// </summary>
    public void SetLevelState(LevelState level)
    {
        m_Level = level;
        CustomMinimumSize = new Vector2(level.Width * c_CellSize, level.Height * c_CellSize);
        m_Indicators.Clear();
        foreach (GridPosition position in AllPositions(level))
        {
            if (level.GetProp(position).Type == EPropType.None)
                continue;
            IReadOnlyList<EPropRequirementIndicatorState> states = PropRequirementIndicatorSemantics.StatesFor(level, position);
            // Only props with two or more states are kept, and only those indicators are drawn.
            if (states.Count > 1)
                m_Indicators[position] = states;
        }

        QueueRedraw();
    }

    /// <summary>The centre of a cell in canvas coordinates, where its sounds play.</summary>
    public Vector2 GridPositionToWorld(GridPosition position) => GlobalPosition + CellCenter(position);

    /// <summary>Whether a click on the cell would act on a reachable leak or a prop next to the robot.</summary>
    public bool IsInteractionTarget(Vector2I cell)
    {
        // An unset level, or any out-of-bounds cell including the (-1, -1) sentinel, is never a
        // target.
        if (m_Level is null || !m_Level.InBounds(new GridPosition(cell.X, cell.Y)))
            return false;
        GridPosition position = new(cell.X, cell.Y);
        // Leaks are checked before props, the same order Click uses.
        return m_Level.ReachableLeakAt(m_Level.Robot.Position, position) is not null || IsPropNextToRobot(position);
    }

    /// <summary>Slides the robot from one cell to the other, then raises MovementAnimationFinished.</summary>
    public void AnimateRobotMove(GridPosition from, GridPosition to)
    {
        // While the slide runs, DrawRobot ignores the level's robot position and uses these two
        // cells instead.
        m_RobotFrom = from;
        m_RobotTo = to;
        m_RobotMoveStart = m_Time;
        m_RobotMoveSeconds = RobotMovementTiming.DurationSeconds(from, to, c_RobotCellsPerSecond);
        // The step sound plays at the destination cell.
        SfxPlayer.Instance?.PlaySpatial(SfxId.RobotStep, GridPositionToWorld(to));
        QueueRedraw();
    }

    public void ShowPulseEffects(LevelState before, LevelState after)
    {
        // Each effect found between the two states starts its animation at the current clock.
        foreach (PulseVisualEffect effect in PulseVisualEffectDetector.Detect(before, after))
            m_Effects.Add((effect, m_Time));
        QueueRedraw();
    }

    /// <summary>
    /// Advances the clock and ends finished effects and slides. It redraws every frame so looping
    /// sheets keep moving.
    /// </summary>
    public override void _Process(double delta)
    {
        m_Time += delta;
        m_Effects.RemoveAll(entry =>
        {
            GridAnimationDescriptor sheet = GridAnimationRegistry.DescriptorFor(entry.Effect.Effect);
            // An effect ends once elapsed time times its frame rate reaches its frame count,
            // whatever its playback. For example, a 6-frame effect at 12 frames per second is
            // dropped after 0.5 seconds.
            return (m_Time - entry.Start) * sheet.FramesPerSecond >= sheet.FrameCount;
        });
        // m_RobotTo alone marks a running slide. Both ends are cleared before the event fires, so
        // a handler may start the next slide.
        if (m_RobotTo is not null && m_Time - m_RobotMoveStart >= m_RobotMoveSeconds)
        {
            m_RobotFrom = null;
            m_RobotTo = null;
            MovementAnimationFinished?.Invoke();
        }

        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (m_Level is null)
            return;

        // Motion updates the hover even while input is locked, and the event is not accepted.
        if (@event is InputEventMouseMotion motion)
        {
            HoveredCell = CellAt(motion.Position);
            OnCellHovered?.Invoke(HoveredCell);
            return;
        }

        // Only left and right button events go further, and none while input is locked.
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right } button || InputLocked)
            return;

        Vector2I cell = CellAt(button.Position);
        // A right press over a cell raises EditorCellRightClicked; a right release does nothing.
        if (button.ButtonIndex == MouseButton.Right)
        {
            if (button.Pressed && cell != c_NoCell)
                EditorCellRightClicked?.Invoke(cell);
        }
        else if (button.Pressed)
        {
            // A left press only records the cell, which may be the sentinel; the action happens on
            // release.
            m_PressedCell = cell;
        }
        else if (cell != c_NoCell)
        {
            // In editor mode, a release on a cell other than the pressed one is a drop. Otherwise,
            // including a release back on the pressed cell, it is a click. A release off the board
            // does nothing.
            if (EditorDragEnabled && m_PressedCell != c_NoCell && m_PressedCell != cell)
                EditorCellDropped?.Invoke(m_PressedCell, cell, LevelEditor.TopmostDragSourceKind(m_Level, new GridPosition(m_PressedCell.X, m_PressedCell.Y)));
            else
                Click(cell);
        }

        // Every left or right button event that gets past the lock is consumed, even one that
        // raised nothing.
        AcceptEvent();
    }

    public override void _Draw()
    {
        if (m_Level is null)
            return;

        LevelState level = m_Level;
        foreach (GridPosition position in AllPositions(level))
        {
            Rect2 rect = CellRect(position);
            if (level.IsFloor(position))
            {
                DrawImage(FrontendAssets.FloorTile, rect, c_FloorColor);
                DrawSurface(level, position, rect);
            }
            else
            {
                DrawRect(rect, c_WallColor);
            }
        }

        // Every carrier is visited; DrawUnderground returns early for those neither active nor
        // shown.
        foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
            DrawUnderground(level, carrier);

        foreach (GridPosition position in AllPositions(level))
        {
            PropState prop = level.GetProp(position);
            if (prop.Type != EPropType.None)
                DrawSheet(GridAnimationRegistry.DescriptorFor(prop), Inset(CellRect(position)), m_Time, c_PropColor);
        }

        // Repaired leaks are skipped. An open leak is drawn at its access cell, in its carrier's
        // colour if its texture is missing.
        foreach (LeakState leak in level.Leaks.Where(leak => !leak.Repaired))
            DrawSheet(GridAnimationRegistry.DescriptorFor(leak), Inset(CellRect(leak.AccessPosition)), m_Time, CarrierColor(leak.Carrier, 1f));

        foreach ((GridPosition position, IReadOnlyList<EPropRequirementIndicatorState> states) in m_Indicators)
        {
            // All cycling indicators share one clock and step to the next state every
            // PropRequirementIndicatorSeconds. For example, with 0.5 s steps and three states, 1.7
            // s gives index 3 mod 3 = 0.
            EPropRequirementIndicatorState state = states[(int)(m_Time / GridPlaybackTiming.PropRequirementIndicatorSeconds) % states.Count];
            if (PropRequirementIndicatorSemantics.TexturePathFor(state) is { } path)
            {
                Rect2 cellRect = CellRect(position);
                // The badge fills the top-right corner, 40 percent of the cell: 19.2 pixels
                // square, starting 28.8 pixels from the left edge.
                DrawImage(path, new Rect2(cellRect.Position + new Vector2(c_CellSize * 0.6f, 0f), new Vector2(c_CellSize * 0.4f, c_CellSize * 0.4f)), c_IndicatorColor);
            }
        }

        foreach ((PulseVisualEffect effect, double start) in m_Effects)
            DrawSheet(GridAnimationRegistry.DescriptorFor(effect.Effect), CellRect(effect.Position), m_Time - start, c_EffectColor);

        DrawRobot(level);
        if (HoveredCell != c_NoCell)
            DrawRect(CellRect(new GridPosition(HoveredCell.X, HoveredCell.Y)), c_HoverColor, false, 2f);
    }

    /// <summary>
    /// Decides what a left click means, in priority order: editor click, reachable leak, prop next
    /// to the robot, plain grid click.
    /// </summary>
    private void Click(Vector2I cell)
    {
        GridPosition position = new(cell.X, cell.Y);
        if (EditorDragEnabled)
            OnGridClicked?.Invoke(cell);
        else if (m_Level!.ReachableLeakAt(m_Level.Robot.Position, position) is not null)
            OnLeakInteractClicked?.Invoke(cell);
        else if (IsPropNextToRobot(position))
            OnPropInteractClicked?.Invoke(cell);
        else
            OnGridClicked?.Invoke(cell);
    }

    /// <summary>An open door is walked through, not interacted with.</summary>
    private bool IsPropNextToRobot(GridPosition position) =>
        m_Level!.GetProp(position) is { Type: not EPropType.None } prop && !(prop.Type == EPropType.Door && prop.IsOpen)
        && m_Level.Robot.Position.ManhattanDistance(position) == 1;

    private Vector2I CellAt(Vector2 point)
    {
        // Floor division sends negative coordinates to negative cells, which then fail InBounds.
        // For example, x = 100 gives cell 2, and x = -5 gives -1.
        Vector2I cell = new(Mathf.FloorToInt(point.X / c_CellSize), Mathf.FloorToInt(point.Y / c_CellSize));
        return m_Level!.InBounds(new GridPosition(cell.X, cell.Y)) ? cell : c_NoCell;
    }

    /// <summary>The surface hazards as a colour gradient between the cell's corners.</summary>
    private void DrawSurface(LevelState level, GridPosition position, Rect2 rect)
    {
        // The corners go clockwise from the top-left, which is the vertex order DrawPolygon
        // receives.
        Vector2[] corners = [rect.Position, new Vector2(rect.End.X, rect.Position.Y), rect.End, new Vector2(rect.Position.X, rect.End.Y)];
        Vector2 center = CellCenter(position);
        Color[] colors = corners.Select(corner =>
        {
            // Each corner is sampled at its offset from the cell centre in cell units, which is
            // -0.5 or +0.5 on each axis.
            SSurfaceOverlaySample sample = SurfaceOverlaySampler.SampleNeighborhood(
                level, position, (corner.X - center.X) / c_CellSize, (corner.Y - center.Y) / c_CellSize, Balancing.Current.MaxValue);
            return new Color(sample.R, sample.G, sample.B, sample.A * c_SurfaceOpacity);
        }).ToArray();
        // A cell whose four corner samples are all transparent draws no polygon.
        if (colors.Any(color => color.A > 0f))
            DrawPolygon(corners, colors);
    }

    /// <summary>A carrier's network as lines between neighbouring cells; the active layer opaque, other shown layers faint.</summary>
    private void DrawUnderground(LevelState level, ECarrierType carrier)
    {
        // The active layer is drawn even when its Show flag is off.
        bool active = ActiveUndergroundLayer == carrier;
        bool shown = carrier switch
        {
            ECarrierType.Fuel => ShowFuelLayer,
            ECarrierType.Water => ShowWaterLayer,
            _ => ShowElectricityLayer
        };
        if (!active && !shown)
            return;

        Color color = CarrierColor(carrier, active ? 1f : 0.45f);
        // Shifts each network diagonally by 6 pixels times one less than the carrier's enum value,
        // so overlapping layers stay apart.
        Vector2 offset = new Vector2(1f, 1f) * (((int)carrier - 1) * 6f);
        foreach (GridPosition position in AllPositions(level))
        {
            UndergroundCell cell = level.GetUnderground(position, carrier);
            if (!cell.IsPresent)
                continue;

            Vector2 center = CellCenter(position) + offset;
            // Only the right and lower neighbours are checked, so each link between two present
            // cells is drawn once.
            foreach (GridPosition next in new[] { new GridPosition(position.X + 1, position.Y), new GridPosition(position.X, position.Y + 1) })
            {
                if (level.InBounds(next) && level.GetUnderground(next, carrier).IsPresent)
                    DrawLine(center, CellCenter(next) + offset, color, 4f);
            }

            // Leaking cells get a larger dot, radius 8 against 4.
            DrawCircle(center, cell.State == EUndergroundState.Leaking ? 8f : 4f, color);
        }
    }

    private void DrawRobot(LevelState level)
    {
        Vector2 center = CellCenter(level.Robot.Position);
        // During a slide, the robot sits between the two cells at the elapsed fraction of the
        // duration, clamped to 0..1. For example, 0.1 s into a 0.2 s slide places it halfway.
        if (m_RobotFrom is not null && m_RobotTo is not null)
        {
            float progress = Math.Clamp((float)((m_Time - m_RobotMoveStart) / m_RobotMoveSeconds), 0f, 1f);
            center = CellCenter(m_RobotFrom).Lerp(CellCenter(m_RobotTo), progress);
        }

        Vector2 size = new(c_CellSize, c_CellSize);
        DrawImage(FrontendAssets.MaintenanceRobot, Inset(new Rect2(center - size / 2f, size)), c_RobotColor);
    }

    /// <summary>The frame of a sheet that <paramref name="seconds"/> of playback shows; a plain rect if the texture is missing.</summary>
    private void DrawSheet(GridAnimationDescriptor sheet, Rect2 rect, double seconds, Color fallback)
    {
        Texture2D? texture = TextureAt(sheet.TexturePath);
        if (texture is null)
        {
            DrawRect(rect, fallback);
            return;
        }

        // Loop wraps the frame index, OneShot holds the last frame, and any other playback shows
        // frame 0. For example, 8 frames at 10 fps after 1.25 s give frame 12 mod 8 = 4 for Loop,
        // and min(12, 7) = 7 for OneShot.
        int frame = sheet.Playback switch
        {
            EGridAnimationPlayback.Loop => (int)(seconds * sheet.FramesPerSecond) % sheet.FrameCount,
            EGridAnimationPlayback.OneShot => Math.Min((int)(seconds * sheet.FramesPerSecond), sheet.FrameCount - 1),
            _ => 0
        };
        // Frames run row by row across the sheet; on a 3-column sheet, frame 4 is column 1, row 1.
        Vector2 frameSize = texture.GetSize() / new Vector2(sheet.Columns, sheet.Rows);
        DrawTextureRectRegion(texture, rect, new Rect2(new Vector2(frame % sheet.Columns, frame / sheet.Columns) * frameSize, frameSize));
    }

    private void DrawImage(string path, Rect2 rect, Color fallback)
    {
        Texture2D? texture = TextureAt(path);
        if (texture is null)
            DrawRect(rect, fallback);
        else
            DrawTextureRect(texture, rect, false);
    }

    /// <summary>
    /// The first lookup of a path loads it and caches whatever comes back, so each path is loaded
    /// at most once.
    /// </summary>
    private Texture2D? TextureAt(string path)
    {
        if (!m_Textures.TryGetValue(path, out Texture2D? texture))
            m_Textures[path] = texture = FrontendAssets.LoadTexture(path);
        return texture;
    }

    /// <summary>
    /// Any carrier other than fuel and water gets the yellow used for electricity.
    /// </summary>
    private static Color CarrierColor(ECarrierType carrier, float alpha) => carrier switch
    {
        ECarrierType.Fuel => new Color(1f, 0.18f, 0.16f, alpha),
        ECarrierType.Water => new Color(0.16f, 0.72f, 1f, alpha),
        _ => new Color(1f, 0.86f, 0.20f, alpha)
    };

    private static Rect2 CellRect(GridPosition position) =>
        new(new Vector2(position.X * c_CellSize, position.Y * c_CellSize), new Vector2(c_CellSize, c_CellSize));

    private static Vector2 CellCenter(GridPosition position) =>
        new((position.X + 0.5f) * c_CellSize, (position.Y + 0.5f) * c_CellSize);

    /// <summary>
    /// Keeps the middle 80 percent of a rect, with a 10 percent margin on each side. A 48-pixel
    /// cell becomes 38.4 pixels, starting 4.8 pixels in.
    /// </summary>
    private static Rect2 Inset(Rect2 rect) =>
        new(rect.Position + rect.Size * 0.1f, rect.Size * 0.8f);

    /// <summary>
    /// Yields cells in row-major order, top row first.
    /// </summary>
    private static IEnumerable<GridPosition> AllPositions(LevelState level)
    {
        for (int y = 0; y < level.Height; y++)
            for (int x = 0; x < level.Width; x++)
                yield return new GridPosition(x, y);
    }
}
