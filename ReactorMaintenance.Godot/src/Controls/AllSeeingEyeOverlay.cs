/*
 * Shows a schematic of the level grid, with a surface layer and one underground layer per carrier,
 * next to a forecast list and a cell inspector. The outer control owns the layer buttons and the
 * current mode. It renders an inner SchematicControl into a SubViewport whose texture is shown in
 * a TextureRect, and forwards pointer input from that rect to the schematic, which turns hover
 * motion into cell inspections. Configure may run before or after _Ready, so level and mode are
 * kept in fields and pushed to child controls once they exist. Closing plays an animation, raises
 * Closed and frees the node.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Controls;

public partial class AllSeeingEyeOverlay : Control
{
    /// <summary>
    /// Order in which carriers are tried when picking the starting layer: the first carrier with
    /// any underground cell in the level wins, so a level with both fuel and water pipes opens on
    /// Fuel.
    /// </summary>
    private static readonly ECarrierType[] s_InitialCarrierOrder =
    [
        ECarrierType.Electricity,
        ECarrierType.Fuel,
        ECarrierType.Water
    ];

    /// <summary>
    /// Set once Close starts, so Escape and the close button cannot run the close sequence a second
    /// time.
    /// </summary>
    private bool m_Closing;
    private CheckButton m_ElectricityLayerButton = null!;
    private ForecastList m_ForecastList = null!;
    private CheckButton m_FuelLayerButton = null!;
    private CellInspector m_Inspector = null!;
    /// <summary>
    /// Current layer. SetMode compares against it, so a layer equal to this value is never
    /// reapplied.
    /// </summary>
    private EAllSeeingEyeOverlayMode m_Mode = EAllSeeingEyeOverlayMode.Surface;
    /// <summary>
    /// Null until Configure runs; _Ready passes this field on to the children, which lets Configure
    /// come before or after _Ready.
    /// </summary>
    private LevelState? m_Level;
    private TextureRect m_Output = null!;
    private SchematicControl m_Schematic = null!;
    private CheckButton m_SurfaceLayerButton = null!;
    private SubViewport m_Viewport = null!;
    private CheckButton m_WaterLayerButton = null!;

    /// <summary>
    /// Raised with each cell the schematic reports under the pointer, after the inspector has been
    /// updated.
    /// </summary>
    public event Action<GridPosition>? CellInspected;
    public event Action? Closed;

    /// <summary>
    /// Builds the view in order: layer buttons, then viewport and output rect, then the schematic,
    /// then the side panels, and only then awaits the opening animation. ResizeViewport runs once
    /// before the schematic exists to size the viewport, and again after it is added so the
    /// schematic takes the same size. The power-up sound plays only after the show animation
    /// finishes.
    /// </summary>
    public override async void _Ready()
    {
        // Stop keeps mouse events from reaching controls beneath the overlay.
        MouseFilter = MouseFilterEnum.Stop;
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayOpen);
        BindLayerButtons();

        m_Viewport = GetNode<SubViewport>("%SchematicViewport");
        m_Output = GetNode<TextureRect>("%Output");
        // The schematic is drawn inside the SubViewport and appears only through this texture, so
        // its pointer input has to be forwarded from this rect below.
        m_Output.Texture = m_Viewport.GetTexture();
        m_Output.GuiInput += OnOutputGuiInput;

        // Keeps the viewport size matched to the rect on each layout change, so positions local to
        // the rect map onto the schematic's cells.
        m_Output.Resized += ResizeViewport;
        ResizeViewport();

        m_Schematic = new SchematicControl();
        // Updates the side inspector first, then re-raises the cell to listeners of the overlay.
        m_Schematic.CellInspected += position =>
        {
            UpdateInspector(position);
            CellInspected?.Invoke(position);
        };
        // Pushes the mode and level that Configure may already have stored before the node entered
        // the tree.
        m_Schematic.SetMode(m_Mode);
        m_Schematic.SetLevelState(m_Level);
        m_Viewport.AddChild(m_Schematic);
        ResizeViewport();

        m_ForecastList = GetNode<ForecastList>("%ForecastList");
        // With no level yet, the list gets an empty set and pulse 0.
        m_ForecastList.SetForecasts(m_Level?.Forecasts ?? [], m_Level?.Global.Pulse ?? 0);

        m_Inspector = GetNode<CellInspector>("%Inspector");
        // The inspector starts on the robot's cell, or on no cell when there is no level.
        UpdateInspector(m_Level?.Robot.Position);

        GetNode<Button>("%CloseButton").Pressed += Close;
        await UiChoreography.PlayTerminalShow(
            this,
            GetNode<CanvasItem>("Backdrop"),
            GetNode<Control>("%Output"),
            GetNode<Control>("Margin/Body/Main/SidePanel"));

        SfxPlayer.Instance?.PlayUi(SfxId.AsePowerUp);
    }

    /// <summary>
    /// Escape closes the overlay unless closing is already under way; AcceptEvent marks the key
    /// handled so it goes no further.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!m_Closing && @event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Close();
            AcceptEvent();
        }
    }

    /// <summary>
    /// Stores the level, switches without a sound to the first carrier layer present, and refreshes
    /// child controls that already exist. Before _Ready those are null and the null-conditional
    /// calls skip them, leaving _Ready and BindLayerButton to pick up the stored state. SetMode
    /// does nothing if the chosen layer equals the current one.
    /// </summary>
    public void Configure(LevelState level)
    {
        m_Level = level;
        SetMode(InitialModeFor(level), playSound: false);
        m_Schematic?.SetLevelState(level);
        m_ForecastList?.SetForecasts(level.Forecasts, level.Global.Pulse);
        UpdateInspector(level.Robot.Position);
    }

    /// <summary>
    /// Does nothing until _Ready has fetched both viewport and output. The size is clamped to at
    /// least 320 by 240 and rounded up to whole pixels for the viewport, e.g. a 300.5 by 500 rect
    /// gives a 320 by 500 viewport, while the schematic gets the unrounded area.
    /// </summary>
    private void ResizeViewport()
    {
        if (m_Viewport == null || m_Output == null)
        {
            return;
        }

        var area = m_Output.Size.Max(new Vector2(320, 240));
        m_Viewport.Size = new Vector2I(Mathf.CeilToInt(area.X), Mathf.CeilToInt(area.Y));
        if (m_Schematic != null)
        {
            m_Schematic.Size = area;
        }
    }

    private void OnOutputGuiInput(InputEvent @event)
    {
        // Positions arrive local to the output rect, and the schematic is sized from that rect.
        m_Schematic?.HandlePointerInput(@event);
    }

    private void UpdateInspector(GridPosition? position)
    {
        // Passes the level and position as they are, including nulls.
        m_Inspector?.SetCellInfo(m_Level, position, true, showFullDetails: false);
    }

    /// <summary>
    /// All four buttons share one ButtonGroup, so pressing one releases the others.
    /// </summary>
    private void BindLayerButtons()
    {
        var group = new ButtonGroup();
        m_SurfaceLayerButton = BindLayerButton("%SurfaceLayerButton", EAllSeeingEyeOverlayMode.Surface, group);
        m_FuelLayerButton = BindLayerButton("%FuelLayerButton", EAllSeeingEyeOverlayMode.Fuel, group);
        m_WaterLayerButton = BindLayerButton("%WaterLayerButton", EAllSeeingEyeOverlayMode.Water, group);
        m_ElectricityLayerButton = BindLayerButton("%ElectricityLayerButton", EAllSeeingEyeOverlayMode.Electricity, group);
    }

    /// <summary>
    /// The pressed state is taken from m_Mode, so a mode stored by an earlier Configure shows on
    /// the right button.
    /// </summary>
    private CheckButton BindLayerButton(string nodePath, EAllSeeingEyeOverlayMode mode, ButtonGroup group)
    {

        var button = GetNode<CheckButton>(nodePath);
        button.ButtonGroup = group;
        button.ButtonPressed = mode == m_Mode;
        button.Pressed += () => SetMode(mode);
        return button;
    }

    /// <summary>
    /// The early return on the same mode avoids a redraw and switch sound when the active button is
    /// pressed again.
    /// </summary>
    private void SetMode(EAllSeeingEyeOverlayMode mode, bool playSound = true)
    {
        if (m_Mode == mode)
        {
            return;
        }

        m_Mode = mode;
        m_Schematic?.SetMode(m_Mode);
        UpdateLayerButtons();
        if (playSound)
        {
            SfxPlayer.Instance?.PlayUi(SfxId.AseLayerSwitch);
        }
    }

    /// <summary>
    /// Syncs the four buttons to m_Mode without emitting signals, so a mode set from code, as in
    /// Configure, shows in the buttons without re-entering SetMode.
    /// </summary>
    private void UpdateLayerButtons()
    {
        m_SurfaceLayerButton?.SetPressedNoSignal(m_Mode == EAllSeeingEyeOverlayMode.Surface);
        m_FuelLayerButton?.SetPressedNoSignal(m_Mode == EAllSeeingEyeOverlayMode.Fuel);
        m_WaterLayerButton?.SetPressedNoSignal(m_Mode == EAllSeeingEyeOverlayMode.Water);
        m_ElectricityLayerButton?.SetPressedNoSignal(m_Mode == EAllSeeingEyeOverlayMode.Electricity);
    }

    /// <summary>
    /// A level with no underground cell of any listed carrier opens on Surface.
    /// </summary>
    private static EAllSeeingEyeOverlayMode InitialModeFor(LevelState level)
    {
        var carrier = FirstPresentCarrier(level);
        return carrier switch
        {
            ECarrierType.Electricity => EAllSeeingEyeOverlayMode.Electricity,
            ECarrierType.Fuel => EAllSeeingEyeOverlayMode.Fuel,
            ECarrierType.Water => EAllSeeingEyeOverlayMode.Water,
            _ => EAllSeeingEyeOverlayMode.Surface
        };
    }

    /// <summary>
    /// Scans the whole grid once per carrier in s_InitialCarrierOrder and returns at the first
    /// present cell; a level with no pipes costs three full scans and returns null.
    /// </summary>
    private static ECarrierType? FirstPresentCarrier(LevelState level)
    {
        foreach (var carrier in s_InitialCarrierOrder)
        {
            for (var y = 0; y < level.Height; y++)
            {
                for (var x = 0; x < level.Width; x++)
                {
                    if (level.GetUnderground(new GridPosition(x, y), carrier).IsPresent)
                    {
                        return carrier;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Sets the guard before awaiting, so calls during the animation return at once; the close
    /// button is disabled as well. Closed is raised only after the animation, and QueueFree then
    /// removes the overlay.
    /// </summary>
    private async void Close()
    {
        if (m_Closing)
        {
            return;
        }

        m_Closing = true;
        SfxPlayer.Instance?.PlayUi(SfxId.AsePowerDown);
        SfxPlayer.Instance?.PlayUi(SfxId.OverlayClose);
        GetNode<Button>("%CloseButton").Disabled = true;
        await UiChoreography.PlayTerminalClose(this);
        Closed?.Invoke();
        QueueFree();
    }

    private sealed partial class SchematicControl : Control
    {
        /// <summary>
        /// Width of the band around the grid kept free for row and column numbers; GetLayout keeps
        /// the grid origin at least this far from the top and left edges.
        /// </summary>
        private const float c_CoordinateMargin = 28.0f;
        /// <summary>
        /// Sentinel for no hovered cell; SetHoveredCell maps a null position to it.
        /// </summary>
        private static readonly GridPosition c_InvalidPosition = new(-1, -1);
        private static readonly Color c_BackgroundColor = new(0.000f, 0.015f, 0.010f, 1.0f);
        private static readonly Color c_CellLineColor = new(0.18f, 0.45f, 0.27f, 0.22f);
        private static readonly Color c_CoordinateColor = new(0.55f, 1.00f, 0.72f, 0.78f);
        private static readonly Color c_DisabledColor = new(0.22f, 0.27f, 0.25f, 1.0f);
        private static readonly Color c_ElectricityColor = new(1.00f, 0.86f, 0.20f, 1.0f);
        private static readonly Color c_FloorColor = new(0.000f, 0.000f, 0.000f, 1.0f);
        private static readonly Color c_FuelColor = new(1.00f, 0.18f, 0.16f, 1.0f);
        private static readonly Color c_HoverColor = new(0.58f, 0.95f, 0.78f, 0.65f);
        private static readonly Color c_LabelBackgroundColor = new(0.000f, 0.015f, 0.010f, 0.74f);
        private static readonly Color c_LeakColor = new(1.00f, 0.08f, 0.04f, 1.0f);
        private static readonly Color c_ReadyColor = new(0.46f, 0.95f, 0.52f, 1.0f);
        private static readonly Color c_RobotColor = new(0.92f, 1.00f, 0.96f, 1.0f);
        private static readonly Color c_WallColor = new(0.05f, 0.78f, 0.22f, 1.0f);
        private static readonly Color c_WallGhostColor = new(0.05f, 0.70f, 0.20f, 0.20f);
        private static readonly Color c_WaterColor = new(0.16f, 0.72f, 1.00f, 1.0f);
        private GridPosition m_Hovered = c_InvalidPosition;
        private LevelState? m_Level;
        private EAllSeeingEyeOverlayMode m_Mode = EAllSeeingEyeOverlayMode.Surface;

        public event Action<GridPosition>? CellInspected;

        /// <summary>
        /// ClipContents keeps markers and the hover label from drawing outside the control.
        /// </summary>
        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            ClipContents = true;
        }

        /// <summary>
        /// Paints back to front: background, then the chosen layer, then coordinate labels and
        /// finally the hover outline and label, so the hover box stays on top. A carrier from the
        /// semantics mapping selects the underground view; no carrier means the surface view.
        /// </summary>
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), c_BackgroundColor);
            if (m_Level == null)
            {
                return;
            }

            var layout = GetLayout();
            if (AllSeeingEyeOverlaySemantics.CarrierFor(m_Mode) is { } carrier)
            {
                DrawUndergroundMode(layout, carrier);
            }
            else
            {
                DrawSurfaceMode(layout);
            }

            DrawCoordinates(layout);
            DrawHover(layout);
        }

        public override void _GuiInput(InputEvent @event)
        {
            HandlePointerInput(@event);
        }

        /// <summary>
        /// Called both from this control's own _GuiInput and from the overlay's output rect. Motion
        /// updates the hovered cell; a left press is only marked handled, and other events pass
        /// through.
        /// </summary>
        public void HandlePointerInput(InputEvent @event)
        {
            if (m_Level == null)
            {
                return;
            }

            if (@event is InputEventMouseMotion motion)
            {
                SetHoveredCell(ScreenToCell(motion.Position));
                return;
            }

            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                AcceptEvent();
            }
        }

        /// <summary>
        /// Keeps the current hover if it is still inside the new level; otherwise, as on the first
        /// call when the hover is the sentinel, moves it to the robot's cell. This path does not
        /// raise CellInspected.
        /// </summary>
        public void SetLevelState(LevelState? level)
        {
            m_Level = level;
            if (level != null && !IsValidCell(m_Hovered))
            {
                m_Hovered = level.Robot.Position;
            }
            QueueRedraw();
        }

        public void SetMode(EAllSeeingEyeOverlayMode mode)
        {
            m_Mode = mode;
            QueueRedraw();
        }

        /// <summary>
        /// Three passes over the grid: terrain fills with outlines, then prop markers, then
        /// unrepaired leaks, and the robot last, so each pass sits on top of the one before.
        /// </summary>
        private void DrawSurfaceMode(SGridLayout layout)
        {
            if (m_Level == null)
            {
                return;
            }

            foreach (var position in AllPositions())
            {
                var cellRect = layout.CellRect(position);
                var color = m_Level.GetTerrain(position) == ECellTerrain.Wall ? c_WallColor : c_FloorColor;
                DrawRect(cellRect, color);
                DrawRect(cellRect, c_CellLineColor, false, 1.0f);
            }

            foreach (var position in AllPositions())
            {
                var prop = m_Level.GetProp(position);
                var marker = AllSeeingEyeOverlaySemantics.MarkerFor(prop);
                if (marker != EAllSeeingEyeMarker.None)
                {
                    DrawMarker(layout.CellRect(position), marker, PropColor(prop), prop.IsEnabled, PropPowerStatusSemantics.StatusFor(m_Level, position));
                }
            }

            // Leak markers go at each leak's access position in its carrier colour, in the enabled
            // colour and with no power dot.
            foreach (var leak in m_Level.Leaks.Where(leak => !leak.Repaired))
            {
                DrawMarker(layout.CellRect(leak.AccessPosition), EAllSeeingEyeMarker.Fire, CarrierColor(leak.Carrier), true, EPropPowerStatus.None);
            }

            DrawRobot(layout);
        }

        /// <summary>
        /// Walls appear only as a faint ghost so pipes stay readable. Passes follow in order:
        /// connecting lines, node dots with leak rings on leaking cells, relevant props, open leaks
        /// of this carrier, then the robot.
        /// </summary>
        private void DrawUndergroundMode(SGridLayout layout, ECarrierType carrier)
        {
            if (m_Level == null)
            {
                return;
            }

            foreach (var position in AllPositions())
            {
                var cellRect = layout.CellRect(position);
                if (m_Level.GetTerrain(position) == ECellTerrain.Wall)
                {
                    DrawRect(cellRect, c_WallGhostColor);
                }

                DrawRect(cellRect, c_CellLineColor, false, 1.0f);
            }

            var pipeColor = CarrierColor(carrier);
            // Scales with the cell but is never thinner than 3 pixels: a 68-pixel cell gives 8.16.
            var lineWidth = Math.Max(3.0f, layout.CellSize * 0.12f);
            foreach (var position in AllPositions())
            {
                if (!m_Level.GetUnderground(position, carrier).IsPresent)
                {
                    continue;
                }

                // Only the right and lower neighbours are linked, so each adjacent pair of present
                // cells gets one line, not two.
                DrawConnection(layout, carrier, position, new GridPosition(position.X + 1, position.Y), pipeColor, lineWidth);
                DrawConnection(layout, carrier, position, new GridPosition(position.X, position.Y + 1), pipeColor, lineWidth);
            }

            foreach (var position in AllPositions())
            {
                var cell = m_Level.GetUnderground(position, carrier);
                if (!cell.IsPresent)
                {
                    continue;
                }

                DrawCircle(layout.CellCenter(position), Math.Max(3.0f, layout.CellSize * 0.08f), pipeColor);
                if (cell.State == EUndergroundState.Leaking)
                {
                    DrawMarker(layout.CellRect(position), EAllSeeingEyeMarker.Source, c_LeakColor, true, EPropPowerStatus.None);
                }
            }

            foreach (var position in AllPositions())
            {
                var prop = m_Level.GetProp(position);
                if (ShouldDrawUndergroundProp(position, prop, carrier))
                {
                    DrawMarker(layout.CellRect(position), AllSeeingEyeOverlaySemantics.MarkerFor(prop), PropColor(prop), prop.IsEnabled, PropPowerStatusSemantics.StatusFor(m_Level, position));
                }
            }

            foreach (var leak in m_Level.Leaks.Where(leak => !leak.Repaired && leak.Carrier == carrier))
            {
                DrawMarker(layout.CellRect(leak.AccessPosition), EAllSeeingEyeMarker.Fire, pipeColor, true, EPropPowerStatus.None);
            }

            DrawRobot(layout);
        }

        /// <summary>
        /// Checks bounds before reading the neighbour, since the right and lower neighbours of edge
        /// cells lie outside the grid.
        /// </summary>
        private void DrawConnection(SGridLayout layout, ECarrierType carrier, GridPosition from, GridPosition to, Color color, float lineWidth)
        {
            if (m_Level == null || !m_Level.InBounds(to) || !m_Level.GetUnderground(to, carrier).IsPresent)
            {
                return;
            }

            DrawLine(layout.CellCenter(from), layout.CellCenter(to), color, lineWidth);
        }

        /// <summary>
        /// Flow props and isolation valves show only on their own carrier's layer; consumers and
        /// reactor controls show on any layer with a pipe under them. All other prop types are
        /// hidden underground.
        /// </summary>
        private bool ShouldDrawUndergroundProp(GridPosition position, PropState prop, ECarrierType carrier)
        {
            if (m_Level == null)
            {
                return false;
            }

            return prop.Type switch
            {
                EPropType.Flow => prop.Carrier == carrier,
                EPropType.IsolationValve => prop.Carrier == carrier,
                EPropType.Consumer => m_Level.GetUnderground(position, carrier).IsPresent,
                EPropType.ReactorControl => m_Level.GetUnderground(position, carrier).IsPresent,
                _ => false
            };
        }

        /// <summary>
        /// Draws inside the cell inset by 20% of its width; a 68-pixel cell gives a 40.8-pixel box
        /// and radius 14.688. Disabled props use the grey disabled colour, and the power dot is
        /// drawn last so it lies on top of the shape.
        /// </summary>
        private void DrawMarker(Rect2 cellRect, EAllSeeingEyeMarker marker, Color color, bool enabled, EPropPowerStatus powerStatus)
        {
            if (marker == EAllSeeingEyeMarker.None)
            {
                return;
            }

            var rect = Inset(cellRect, 0.20f);
            var center = rect.GetCenter();
            var radius = rect.Size.X * 0.36f;
            var drawColor = enabled ? color : c_DisabledColor;

            switch (marker)
            {
                case EAllSeeingEyeMarker.Source:
                    DrawCircle(center, radius, drawColor);
                    // Background colour over the centre turns the filled shape into a ring; the
                    // isolation valve and terminal markers use the same step.
                    DrawCircle(center, radius * 0.45f, c_BackgroundColor);
                    break;
                case EAllSeeingEyeMarker.IsolationValve:
                    DrawRect(rect, drawColor);
                    DrawRect(Inset(rect, 0.25f), c_BackgroundColor);
                    break;
                case EAllSeeingEyeMarker.ReactorControl:
                    DrawPolygon(Diamond(center, radius), [drawColor]);
                    break;
                case EAllSeeingEyeMarker.Consumer:
                    DrawArc(center, radius, 0.0f, Mathf.Tau, 32, drawColor, Math.Max(2.0f, rect.Size.X * 0.08f));
                    DrawCircle(center, radius * 0.25f, drawColor);
                    break;
                case EAllSeeingEyeMarker.Door:
                    DrawPolygon(Triangle(center, radius), [drawColor]);
                    // The background-coloured diagonal cuts across the filled triangle.
                    DrawLine(new Vector2(center.X - radius, center.Y + radius), new Vector2(center.X + radius, center.Y - radius), c_BackgroundColor, Math.Max(2.0f, rect.Size.X * 0.08f));
                    break;
                case EAllSeeingEyeMarker.SprinklerValve:
                    DrawCircle(center, radius, drawColor, false, Math.Max(2.0f, rect.Size.X * 0.08f));
                    DrawLine(new Vector2(center.X - radius, center.Y), new Vector2(center.X + radius, center.Y), drawColor, Math.Max(2.0f, rect.Size.X * 0.08f));
                    DrawLine(new Vector2(center.X, center.Y - radius), new Vector2(center.X, center.Y + radius), drawColor, Math.Max(2.0f, rect.Size.X * 0.08f));
                    break;
                case EAllSeeingEyeMarker.SprinklerControl:
                    DrawArc(center, radius, Mathf.Pi, Mathf.Tau, 18, drawColor, Math.Max(2.0f, rect.Size.X * 0.08f));
                    break;
                case EAllSeeingEyeMarker.Fire:
                    DrawLine(new Vector2(center.X - radius, center.Y), new Vector2(center.X + radius, center.Y), drawColor, Math.Max(2.0f, rect.Size.X * 0.12f));
                    DrawLine(new Vector2(center.X, center.Y - radius), new Vector2(center.X, center.Y + radius), drawColor, Math.Max(2.0f, rect.Size.X * 0.12f));
                    break;
                case EAllSeeingEyeMarker.Terminal:
                    DrawPolygon(Diamond(center, radius), [drawColor]);
                    DrawCircle(center, radius * 0.42f, c_BackgroundColor);
                    break;
                case EAllSeeingEyeMarker.RemedySupply:
                    DrawLine(new Vector2(rect.Position.X, center.Y), new Vector2(rect.End.X, center.Y), drawColor, Math.Max(3.0f, rect.Size.X * 0.12f));
                    break;
            }

            DrawPowerStatusDot(rect, powerStatus);
        }

        /// <summary>
        /// The text box is 40% of the width and starts 20% left of centre, so the centred "R" sits
        /// over the cell centre; font size grows with the cell but is at least 10.
        /// </summary>
        private void DrawRobot(SGridLayout layout)
        {
            if (m_Level == null)
            {
                return;
            }

            var rect = Inset(layout.CellRect(m_Level.Robot.Position), 0.18f);
            var center = rect.GetCenter();
            DrawCircle(center, rect.Size.X * 0.36f, c_RobotColor);
            DrawCircle(center, rect.Size.X * 0.18f, c_BackgroundColor);
            DrawString(ThemeDB.FallbackFont, center + new Vector2(-rect.Size.X * 0.20f, rect.Size.Y * 0.11f), "R", HorizontalAlignment.Center, rect.Size.X * 0.4f, (int)Math.Max(10.0f, rect.Size.Y * 0.34f), c_RobotColor);
        }

        /// <summary>
        /// The dot sits near the rect's top-left corner; Powered is green and any other status
        /// except None uses the leak red.
        /// </summary>
        private void DrawPowerStatusDot(Rect2 rect, EPropPowerStatus status)
        {
            if (status == EPropPowerStatus.None)
            {
                return;
            }

            var color = status == EPropPowerStatus.Powered ? c_ReadyColor : c_LeakColor;
            var center = rect.Position + new Vector2(rect.Size.X * 0.15f, rect.Size.Y * 0.15f);
            var radius = Math.Max(3.0f, rect.Size.X * 0.10f);
            DrawCircle(center, radius, color);
            DrawCircle(center, radius, c_BackgroundColor, false, Math.Max(1.0f, radius * 0.18f));
        }

        /// <summary>
        /// Column numbers go above and below the grid, row numbers in the margin band to the left
        /// and right. Font size is 34% of the cell clamped to 16..24, e.g. a 68-pixel cell gives
        /// 23. Row labels move down by 35% of the font size because DrawString places the baseline,
        /// not the middle.
        /// </summary>
        private void DrawCoordinates(SGridLayout layout)
        {
            if (m_Level == null)
            {
                return;
            }

            var font = ThemeDB.FallbackFont;
            var fontSize = (int)Math.Max(16.0f, Math.Min(24.0f, layout.CellSize * 0.34f));
            var gridRect = layout.GridRect(m_Level.Width, m_Level.Height);
            for (var x = 0; x < m_Level.Width; x++)
            {
                var label = x.ToString();
                var centerX = layout.CellRect(new GridPosition(x, 0)).GetCenter().X;
                DrawString(font, new Vector2(centerX - layout.CellSize / 2.0f, gridRect.Position.Y - 8.96f), label, HorizontalAlignment.Center, layout.CellSize, fontSize, c_CoordinateColor);
                DrawString(font, new Vector2(centerX - layout.CellSize / 2.0f, gridRect.End.Y + 19.04f), label, HorizontalAlignment.Center, layout.CellSize, fontSize, c_CoordinateColor);
            }

            for (var y = 0; y < m_Level.Height; y++)
            {
                var label = y.ToString();
                var centerY = layout.CellRect(new GridPosition(0, y)).GetCenter().Y + fontSize * 0.35f;
                DrawString(font, new Vector2(gridRect.Position.X - c_CoordinateMargin, centerY), label, HorizontalAlignment.Center, c_CoordinateMargin, fontSize, c_CoordinateColor);
                DrawString(font, new Vector2(gridRect.End.X, centerY), label, HorizontalAlignment.Center, c_CoordinateMargin, fontSize, c_CoordinateColor);
            }
        }

        /// <summary>
        /// Nothing is drawn while the hover is the sentinel or outside the level.
        /// </summary>
        private void DrawHover(SGridLayout layout)
        {
            if (!IsValidCell(m_Hovered))
            {
                return;
            }

            var hoverRect = layout.CellRect(m_Hovered);
            DrawRect(hoverRect, c_HoverColor, false, 2.0f);
            DrawHoveredCellLabel(hoverRect, m_Hovered);
        }

        /// <summary>
        /// Lists "Robot" and the prop label for the cell, and draws nothing if both are absent. The
        /// backing box is the cell inset by 4% and moved up one cell height, and the lines are
        /// centred in it. E.g. cell 68: font max(16, min(24, 16.32)) = 16, line height 18; with two
        /// lines the first baseline is the cell centre minus 18, minus 68, plus 16.
        /// </summary>
        private void DrawHoveredCellLabel(Rect2 cellRect, GridPosition position)
        {
            if (m_Level == null)
            {
                return;
            }

            var labelEntries = new List<string>();
            if (m_Level.Robot.Position == position)
            {
                labelEntries.Add("Robot");
            }

            var prop = m_Level.GetProp(position);
            if (prop.Type != EPropType.None)
            {
                labelEntries.Add(PropLabel(prop));
            }

            if (labelEntries.Count == 0)
            {
                return;
            }

            var font = ThemeDB.FallbackFont;
            var fontSize = (int)Math.Max(16.0f, Math.Min(24.0f, cellRect.Size.Y * 0.24f));
            var lineHeight = fontSize + 2;
            var rect = Inset(cellRect, 0.04f);
            var aboveCellPosition = rect.Position;
            aboveCellPosition.Y = rect.Position.Y - cellRect.Size.Y;
            rect = new Rect2(aboveCellPosition, rect.Size);

            var totalHeight = lineHeight * labelEntries.Count;
            var startY = cellRect.GetCenter().Y - totalHeight * 0.5f - cellRect.Size.Y + fontSize;
            DrawRect(rect, c_LabelBackgroundColor);
            foreach (var label in labelEntries)
            {
                DrawString(font, new Vector2(rect.Position.X, startY), label, HorizontalAlignment.Center, rect.Size.X, fontSize, c_RobotColor);
                startY += lineHeight;
            }
        }

        /// <summary>
        /// Fits the grid into the control minus the margin on each side, with square cells of whole
        /// pixels and at least 12; the grid is centred but never closer than the margin to the
        /// top-left. A width or height of zero counts as 1 for the division. E.g. an 800 by 600
        /// control and a 10 by 8 level: available 744 by 544, cell floor(min(74.4, 68)) = 68, grid
        /// 680 by 544, origin (60, 28).
        /// </summary>
        private SGridLayout GetLayout()
        {
            if (m_Level == null)
            {
                return new SGridLayout(24.0f, new Vector2(c_CoordinateMargin, c_CoordinateMargin));
            }

            var available = new Vector2(Math.Max(1.0f, Size.X - c_CoordinateMargin * 2.0f), Math.Max(1.0f, Size.Y - c_CoordinateMargin * 2.0f));
            var cellSize = Mathf.Floor(Math.Min(available.X / Math.Max(1, m_Level.Width), available.Y / Math.Max(1, m_Level.Height)));
            cellSize = Math.Max(12.0f, cellSize);
            var gridSize = new Vector2(m_Level.Width * cellSize, m_Level.Height * cellSize);
            var origin = ((Size - gridSize) / 2.0f).Max(new Vector2(c_CoordinateMargin, c_CoordinateMargin));
            return new SGridLayout(cellSize, origin);
        }

        /// <summary>
        /// Inverse of CellRect with the same layout: with origin (60, 28) and 68-pixel cells, point
        /// (200, 100) gives cell (2, 1). Points off the grid give null.
        /// </summary>
        private GridPosition? ScreenToCell(Vector2 point)
        {
            if (m_Level == null)
            {
                return null;
            }

            var layout = GetLayout();
            var position = new GridPosition(
                Mathf.FloorToInt((point.X - layout.Origin.X) / layout.CellSize),
                Mathf.FloorToInt((point.Y - layout.Origin.Y) / layout.CellSize));
            return m_Level.InBounds(position) ? position : null;
        }

        /// <summary>
        /// Motion within the same cell does nothing. A new valid cell raises CellInspected, while
        /// leaving the grid clears the hover without raising it.
        /// </summary>
        private void SetHoveredCell(GridPosition? position)
        {
            var nextHovered = position ?? c_InvalidPosition;
            if (nextHovered == m_Hovered)
            {
                return;
            }

            m_Hovered = nextHovered;
            if (position != null)
            {
                CellInspected?.Invoke(position);
            }
            QueueRedraw();
        }

        private bool IsValidCell(GridPosition position)
        {
            return m_Level != null && m_Level.InBounds(position);
        }

        /// <summary>
        /// Row-major order, top row first; yields nothing when there is no level.
        /// </summary>
        private IEnumerable<GridPosition> AllPositions()
        {
            if (m_Level == null)
            {
                yield break;
            }

            for (var y = 0; y < m_Level.Height; y++)
            {
                for (var x = 0; x < m_Level.Width; x++)
                {
                    yield return new GridPosition(x, y);
                }
            }
        }

        /// <summary>
        /// Insets all four sides by a fraction of the width only, which suits the square cells used
        /// here.
        /// </summary>
        private static Rect2 Inset(Rect2 rect, float fraction)
        {
            var inset = rect.Size.X * fraction;
            return new Rect2(rect.Position + new Vector2(inset, inset), rect.Size - new Vector2(inset * 2.0f, inset * 2.0f));
        }

        /// <summary>
        /// Points top, right, bottom, left, each at radius from the centre.
        /// </summary>
        private static Vector2[] Diamond(Vector2 center, float radius)
        {
            return
            [
                new Vector2(center.X, center.Y - radius),
                new Vector2(center.X + radius, center.Y),
                new Vector2(center.X, center.Y + radius),
                new Vector2(center.X - radius, center.Y)
            ];
        }

        /// <summary>
        /// Apex above the centre, base corners at radius below it.
        /// </summary>
        private static Vector2[] Triangle(Vector2 center, float radius)
        {
            return
            [
                new Vector2(center.X, center.Y - radius),
                new Vector2(center.X + radius, center.Y + radius),
                new Vector2(center.X - radius, center.Y + radius)
            ];
        }

        private static Color CarrierColor(ECarrierType carrier)
        {
            return carrier switch
            {
                ECarrierType.Fuel => c_FuelColor,
                ECarrierType.Water => c_WaterColor,
                ECarrierType.Electricity => c_ElectricityColor,
                _ => Colors.White
            };
        }

        private static Color PropColor(PropState prop)
        {
            return prop.Type switch
            {
                EPropType.Flow => CarrierColor(prop.Carrier),
                EPropType.Consumer => new Color(0.52f, 0.70f, 1.00f, 1.0f),
                EPropType.Junction => new Color(0.76f, 0.56f, 1.00f, 1.0f),
                EPropType.AllSeeingEyeTerminal => new Color(0.28f, 1.00f, 0.76f, 1.0f),
                EPropType.IsolationValve => CarrierColor(prop.Carrier),
                EPropType.SprinklerControl => new Color(0.18f, 0.84f, 1.00f, 1.0f),
                EPropType.SprinklerValve => new Color(0.20f, 0.58f, 0.90f, 1.0f),
                EPropType.RemedySupply => new Color(0.46f, 0.95f, 0.52f, 1.0f),
                EPropType.ReactorControl => new Color(1.00f, 0.32f, 0.34f, 1.0f),
                EPropType.Door => new Color(0.90f, 0.72f, 0.42f, 1.0f),
                EPropType.Fire => new Color(1.00f, 0.38f, 0.10f, 1.0f),
                _ => Colors.Gray
            };
        }

        /// <summary>
        /// Flow, valve and supply labels include the enum name of their carrier or remedy; unmapped
        /// types use their enum name.
        /// </summary>
        private static string PropLabel(PropState prop)
        {
            return prop.Type switch
            {
                EPropType.Flow => $"{prop.Carrier} Flow",
                EPropType.Consumer => "Consumer",
                EPropType.Junction => "Junction",
                EPropType.AllSeeingEyeTerminal => "Eye Terminal",
                EPropType.IsolationValve => $"{prop.Carrier} Valve",
                EPropType.SprinklerControl => "Sprinkler Control",
                EPropType.SprinklerValve => "Sprinkler Valve",
                EPropType.RemedySupply => $"{prop.RemedyType} Supply",
                EPropType.ReactorControl => "Reactor Control",
                EPropType.Door => "Door",
                EPropType.Fire => "Open Flame",
                _ => prop.Type.ToString()
            };
        }

        /// <summary>
        /// Origin is the top-left corner of cell (0, 0); cells are squares of CellSize laid out
        /// left to right and top to bottom.
        /// </summary>
        private readonly record struct SGridLayout(float CellSize, Vector2 Origin)
        {
            public Rect2 GridRect(int width, int height)
            {
                return new Rect2(Origin, new Vector2(width * CellSize, height * CellSize));
            }

            public Rect2 CellRect(GridPosition position)
            {
                return new Rect2(Origin + new Vector2(position.X * CellSize, position.Y * CellSize), new Vector2(CellSize, CellSize));
            }

            public Vector2 CellCenter(GridPosition position)
            {
                return CellRect(position).GetCenter();
            }
        }
    }
}
