/*
 * Runs one level's play screen. It binds the grid view, header, inspector, clock, inventory strip
 * and level-editor widgets to a GameSession, then reacts to session events by refreshing the
 * widgets, replaying pulse steps on a timer and showing win, lose, junction or terminal overlays.
 * Configure must run first, because it fills the session and widget fields that the other methods
 * read, and most handlers return early while those fields are null. Board input is gated by
 * m_InputLocked, which is held while a robot move animates, a pulse replays, or the options or
 * junction overlay is open. Ambient prop audio stops while HasBlockingOverlay is true and is
 * resynced from the live level state once no blocking overlay remains.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;

using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Screens
{
	public partial class LevelScreen : ScreenBase
	{
		/// <summary>
		/// Context handed in by Configure. Nearly every handler checks m_App or m_Session for null
		/// and does nothing until Configure has set them.
		/// </summary>
		private AppController? m_App;
		private GameSession? m_Session;
		private CampaignLevel? m_Level;
		private int m_LevelCount;
		private int m_LevelNumber;
		private bool m_IsRandomLevel;

		private GridViewport? m_GridViewport;
		private LevelHeader? m_Header;
		private CellInspector? m_Inspector;
		private AnalogClock? m_Clock;
		private InventoryStrip? m_InventoryStrip;
		private CanvasLayer? m_OverlayLayer;
		/// <summary>
		/// True while board input must be ignored. SetInputLocked keeps it in step with the grid
		/// viewport's own lock, and the click handlers and win/lose handlers check it.
		/// </summary>
		private bool m_InputLocked;
		private AllSeeingEyeOverlay? m_TerminalOverlay;
		private PulseAudioSync? m_PulseAudioSync;
		private PropAmbientAudio? m_PropAmbientAudio;
		/// <summary>
		/// Set by a prop interaction that targets an All-Seeing-Eye terminal.
		/// TryOpenPendingTerminalOverlay consumes it once the pulse playback that follows the
		/// action has finished.
		/// </summary>
		private bool m_OpenTerminalOverlayAfterPulse;
		/// <summary>
		/// Level state captured just before a player action. BeginPulsePlayback uses it as the
		/// "previous" frame of the first step, so pulse effects and audio compare against the state
		/// before the action. It is cleared once consumed or when the action is rejected.
		/// </summary>
		private LevelState? m_PulsePlaybackStartSnapshot;
		private CenterContainer? m_JunctionOverlayRoot;
		private ColorRect? m_JunctionDim;
		/// <summary>
		/// Fixed in Configure from the platform feature check. m_EditMode only counts when this is
		/// true (see IsEditModeActive).
		/// </summary>
		private bool m_EditControlsAvailable;
		private bool m_EditMode;

		private Control? m_LayerControls;
		private CheckBox? m_FuelLayerToggle;
		private CheckBox? m_WaterLayerToggle;
		private CheckBox? m_ElectricityLayerToggle;
		private OptionButton? m_ActiveLayerSelect;
		private Control? m_EditorControls;
		private OptionButton? m_ToolSelect;
		private OptionButton? m_CarrierSelect;
		private SpinBox? m_RequiredConsumersInput;
		private OptionButton? m_RemedySelect;
		private SpinBox? m_IntegrityInput;
		private Label? m_EditorStatus;
		private bool m_OutcomeVisible;
		private Texture2D? m_WrenchCursor;
		/// <summary>
		/// Pixel offset inside the wrench texture that acts as the click point.
		/// </summary>
		private static readonly Vector2 c_WrenchCursorHotspot = new(4, 4);
		/// <summary>
		/// Tracks whether the wrench is installed, so the cursor is only set or reset on a real
		/// change.
		/// </summary>
		private bool m_WrenchCursorActive;
		private bool m_OptionsOverlayOpen;

		public override void _ExitTree()
		{
			// Restores the arrow cursor so the wrench does not outlive the screen, then silences
			// any looping prop ambience.
			ResetInteractionCursor();
			m_PropAmbientAudio?.StopAll();
		}

		/// <summary>
		/// Must run before any other member is used. The grid viewport is bound before the audio
		/// helpers because both take its GridPositionToWorld mapping. Session events are subscribed
		/// only after the first UpdateUI, and the show animation is awaited last, so event wiring
		/// is complete before the await yields.
		/// </summary>
		public async void Configure(
			AppController app,
			GameSession session,
			CampaignLevel level,
			int levelNumber,
			int levelCount,
			bool isRandomLevel = false)
		{
			m_App = app;
			m_Session = session;
			m_Level = level;
			m_LevelCount = levelCount;
			m_LevelNumber = levelNumber;
			m_IsRandomLevel = isRandomLevel;
			m_OutcomeVisible = false;
			m_EditControlsAvailable = LevelEditingAvailability.IsAvailable(OS.HasFeature);
			// When the platform does not allow editing, any earlier edit mode is forced off so
			// that later checks see play mode.
			if (!m_EditControlsAvailable)
			{
				m_EditMode = false;
			}

			m_Header = GetNode<LevelHeader>("%Header");
			m_Header.SetLevel(level.Name, levelNumber, levelCount, session.LevelState.Global.LevelState);

			BindGridViewport();
			// BindGridViewport has just assigned the field. The throw only guards the null-state
			// analysis for the constructors below.
			GridViewport gridViewport = m_GridViewport ?? throw new InvalidOperationException("GridViewport is required.");
			m_PulseAudioSync = new PulseAudioSync(gridViewport.GridPositionToWorld);
			m_PropAmbientAudio = new PropAmbientAudio(gridViewport.GridPositionToWorld);
			m_PropAmbientAudio.Sync(session.LevelState);
			BindLayerControls();
			BindEditorControls();
			BindHeaderActions();

			m_Inspector = GetNode<CellInspector>("%Inspector");
			m_Clock = GetNode<AnalogClock>("%Clock");
			m_Clock.SetTimeForPulse(session.LevelState.Global.Pulse);

			m_InventoryStrip = GetNode<InventoryStrip>("%InventoryStrip");

			m_OverlayLayer = GetNode<CanvasLayer>("%OverlayLayer");

			// Runs after the inspector and inventory strip are fetched, because UpdateUI returns
			// early while either is still null.
			UpdateUI();

			m_Session.LevelStateChanged += OnLevelStateChanged;
			m_Session.RobotMoved += OnRobotMoved;
			m_Session.PulseAdvanced += OnPulseAdvanced;
			m_Session.LevelWon += OnLevelWon;
			m_Session.LevelLost += OnLevelLost;

			await UiChoreography.PlayStandardShow(this);
		}

		private void BindGridViewport()
		{
			// Reads m_Session with a null-forgiving operator, so Configure must assign the session
			// before calling this.
			m_GridViewport = GetNode<GridViewport>("%GridViewport");
			m_GridViewport.SetLevelState(m_Session!.LevelState);
			m_WrenchCursor = FrontendAssets.LoadTexture(FrontendAssets.WrenchCursor);
			m_GridViewport.OnCellHovered += OnCellHovered;
			m_GridViewport.OnGridClicked += OnGridClicked;
			m_GridViewport.OnPropInteractClicked += OnPropInteractClicked;
			m_GridViewport.OnLeakInteractClicked += OnLeakInteractClicked;
			m_GridViewport.EditorCellDropped += OnEditorCellDropped;
			m_GridViewport.EditorCellRightClicked += OnEditorCellRightClicked;
			m_GridViewport.MovementAnimationFinished += OnMovementAnimationFinished;
		}

		private void BindLayerControls()
		{
			m_LayerControls = GetNode<Control>("%LayerControls");
			m_FuelLayerToggle = GetNode<CheckBox>("%FuelLayerToggle");
			// Each toggle starts pressed and writes its state straight to the viewport's layer
			// flag. UpdateTerminalGating later ANDs those flags with terminal access.
			ConfigureLayerToggle(m_FuelLayerToggle, "Fuel", true, pressed =>
			{
				if (m_GridViewport is null) return;
				m_GridViewport.ShowFuelLayer = pressed;
				m_GridViewport.QueueRedraw();
			});

			m_WaterLayerToggle = GetNode<CheckBox>("%WaterLayerToggle");
			ConfigureLayerToggle(m_WaterLayerToggle, "Water", true, pressed =>
			{
				if (m_GridViewport is null) return;
				m_GridViewport.ShowWaterLayer = pressed;
				m_GridViewport.QueueRedraw();
			});

			m_ElectricityLayerToggle = GetNode<CheckBox>("%ElectricityLayerToggle");
			ConfigureLayerToggle(m_ElectricityLayerToggle, "Electricity", true, pressed =>
			{
				if (m_GridViewport is null) return;
				m_GridViewport.ShowElectricityLayer = pressed;
				m_GridViewport.QueueRedraw();
			});

			m_ActiveLayerSelect = GetNode<OptionButton>("%ActiveLayerSelect");
			m_ActiveLayerSelect.Clear();
			// Item ids are the carrier value plus one, which keeps id 0 free for Surface.
			m_ActiveLayerSelect.AddItem("Surface", 0);
			m_ActiveLayerSelect.AddItem("Fuel", (int)ECarrierType.Fuel + 1);
			m_ActiveLayerSelect.AddItem("Water", (int)ECarrierType.Water + 1);
			m_ActiveLayerSelect.AddItem("Electricity", (int)ECarrierType.Electricity + 1);
			// The handler switches on the selected index rather than the item id. Indexes 1 to 3
			// follow the AddItem order above, and index 0 (Surface) or any other value clears the
			// active underground layer.
			m_ActiveLayerSelect.ItemSelected += index =>
			{
				if (m_GridViewport is null) return;
				m_GridViewport.ActiveUndergroundLayer = index switch
				{
					1 => ECarrierType.Fuel,
					2 => ECarrierType.Water,
					3 => ECarrierType.Electricity,
					_ => null
				};
				m_GridViewport.QueueRedraw();
			};
		}

		/// <summary>
		/// Sets the initial text and pressed state before attaching the handler, so that initial
		/// setup is not forwarded to the callback.
		/// </summary>
		private static void ConfigureLayerToggle(CheckBox toggle, string text, bool pressed, Action<bool> toggled)
		{
			toggle.Text = text;
			toggle.ButtonPressed = pressed;
			toggle.Toggled += value => toggled(value);
		}

		private void BindHeaderActions()
		{
			ConfigureButton(GetNode<PrimaryButton>("%RestartLevelButton"), "Restart Level", () =>
			{
				m_App?.RetryCurrentLevel();
			});
			ConfigureButton(GetNode<PrimaryButton>("%MainMenuButton"), "Main Menu", () =>
			{
				m_App?.ShowMainMenu();
			});
			ConfigureButton(GetNode<PrimaryButton>("%OptionsButton"), "Options", OpenOptionsOverlay);
		}

		/// <summary>
		/// Options overlay: board input locks and ambient audio pauses; closing the overlay
		/// restores both.
		/// </summary>
		private void OpenOptionsOverlay()
		{
			// Without an app controller no overlay can open, so nothing is locked or paused.
			if (m_App is null)
			{
				return;
			}

			SetInputLocked(true);
			m_OptionsOverlayOpen = true;
			PauseAmbient();
			// The close callback undoes the three steps above. It clears the options flag before
			// ResumeAmbient, because ResumeAmbient only resyncs audio once HasBlockingOverlay is
			// false.
			m_App.ShowOptionsOverlay(() =>
			{
				m_OptionsOverlayOpen = false;
				SetInputLocked(false);
				ResumeAmbient();
			});
		}

		/// <summary>
		/// Rejected actions must never leave the pulse-playback state within actionable
		/// reach (the terminal overlay would open later without a pulse).
		/// </summary>
		private bool RunAction(Func<bool> action)
		{
			// On success, the pending terminal flag and start snapshot stay set for the pulse
			// playback the action triggers.
			if (action())
			{
				return true;
			}

			m_OpenTerminalOverlayAfterPulse = false;
			m_PulsePlaybackStartSnapshot = null;
			if (m_Session is not null)
			{
				// Shows the session's own status text for the rejection, or a generic message when
				// that status is null.
				SetEditorStatus(m_Session.LevelState.Global.Status ?? "Action unavailable.");
			}

			return false;
		}

		private void BindEditorControls()
		{
			m_EditorControls = GetNode<Control>("%EditorControls");
			m_EditorControls.Visible = m_EditControlsAvailable;

			CheckBox editToggle = GetNode<CheckBox>("%EditToggle");
			editToggle.Text = "Edit";
			editToggle.ButtonPressed = IsEditModeActive;
			editToggle.Disabled = !m_EditControlsAvailable;
			editToggle.TooltipText = "Apply level editor tools on grid clicks";
			// While editing is unavailable, the handler snaps m_EditMode back to false whatever
			// the toggle reports. Otherwise it refreshes the controls and UI, and the status shows
			// save validation text in edit mode.
			editToggle.Toggled += pressed =>
			{
				if (!m_EditControlsAvailable)
				{
					m_EditMode = false;
					UpdateEditModeControls();
					return;
				}

				m_EditMode = pressed;
				UpdateEditModeControls();
				UpdateUI();
				SetEditorStatus(IsEditModeActive ? CurrentValidationText() : "Play mode");
			};

			m_ToolSelect = GetNode<OptionButton>("%ToolSelect");
			m_ToolSelect.Clear();
			foreach (EEditorTool tool in Enum.GetValues<EEditorTool>())
			{
				// Item ids are the enum's numeric values, which SelectedEnum reads back through
				// GetSelectedId.
				m_ToolSelect.AddItem(EditorToolLabel(tool), (int)tool);
			}
			m_ToolSelect.Select(0);

			m_CarrierSelect = GetNode<OptionButton>("%CarrierSelect");
			m_CarrierSelect.Clear();
			foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
			{
				m_CarrierSelect.AddItem(carrier.ToString(), (int)carrier);
			}
			// Changing the carrier reloads the spin box with that carrier's required-consumer
			// count.
			m_CarrierSelect.ItemSelected += _ => UpdateRequiredConsumersInput();

			m_RequiredConsumersInput = GetNode<SpinBox>("%RequiredConsumersInput");
			m_RequiredConsumersInput.MinValue = 0;
			// Temporary upper bound. UpdateRequiredConsumersInput replaces it with the number of
			// consumer props in the level.
			m_RequiredConsumersInput.MaxValue = 99;
			m_RequiredConsumersInput.Step = 1;
			m_RequiredConsumersInput.Rounded = true;
			m_RequiredConsumersInput.TooltipText = "Required consumers for the selected carrier";

			m_RemedySelect = GetNode<OptionButton>("%RemedySelect");
			m_RemedySelect.Clear();
			foreach (ERemedyType remedy in Enum.GetValues<ERemedyType>())
			{
				m_RemedySelect.AddItem(remedy.ToString(), (int)remedy);
			}

			m_IntegrityInput = GetNode<SpinBox>("%IntegrityInput");
			m_IntegrityInput.MinValue = 0;
			// Both the range and the starting value come from the current balancing maximum, so a
			// fresh integrity edit applies full integrity.
			m_IntegrityInput.MaxValue = Balancing.Current.MaxStructuralIntegrity;
			m_IntegrityInput.Step = 1;
			m_IntegrityInput.Value = Balancing.Current.MaxStructuralIntegrity;
			m_IntegrityInput.Rounded = true;
			m_IntegrityInput.TooltipText = "Structural integrity for the selected carrier network cell";

			ConfigureButton(GetNode<PrimaryButton>("%SaveJsonButton"), "Save JSON", SaveEditedLevel, "Validate and save this level JSON");
			m_EditorStatus = GetNode<Label>("%EditorStatus");
			m_EditorStatus.Text = "Play mode";

			UpdateEditModeControls();
		}

		private void UpdateEditModeControls()
		{
			// Layer controls appear only in edit mode, and editor drag is enabled only then. The
			// cursor is re-evaluated because the wrench is never shown in edit mode.
			bool editMode = IsEditModeActive;
			if (m_EditorControls is not null)
			{
				m_EditorControls.Visible = m_EditControlsAvailable;
			}

			if (m_LayerControls is not null)
			{
				m_LayerControls.Visible = editMode;
			}

			if (m_GridViewport is not null)
			{
				m_GridViewport.EditorDragEnabled = editMode;
			}

			UpdateCurrentInteractionCursor();
		}

		private void SaveEditedLevel()
		{
			// Saving only happens in active edit mode.
			if (m_Session is null || !IsEditModeActive)
			{
				return;
			}

			try
			{
				m_Session.SaveLevel();
				SetEditorStatus("Saved " + m_Session.LevelPath);
			}
			catch (Exception exception)
			{
				// Save failures are turned into status text rather than propagated, so the screen
				// stays usable after a failed save.
				SetEditorStatus(exception.Message);
			}
		}

		private void UpdateUI()
		{
			if (m_Session is null || m_Inspector is null || m_InventoryStrip is null)
			{
				return;
			}

			LevelState level = m_Session.LevelState;
			// Prefers the campaign level's name and falls back to the name stored in the level
			// state.
			m_Header?.SetLevel(m_Level?.Name ?? level.Name, m_LevelNumber, m_LevelCount, level.Global.LevelState);
			m_Clock?.SetTimeForPulse(level.Global.Pulse);
			// Recomputes layer availability for the new state before the viewport receives it.
			UpdateTerminalGating(level);
			m_GridViewport?.SetLevelState(level);
			// The inspector is reset to the robot's current cell on every refresh.
			UpdateInspector(new Vector2I(level.Robot.Position.X, level.Robot.Position.Y));
			m_InventoryStrip.SetInventory(
				m_Session.LevelState.Robot.FuelNeutralizers,
				m_Session.LevelState.Robot.WaterNeutralizers,
				m_Session.LevelState.Robot.ElectricityNeutralizers,
				m_Session.LevelState.Robot.HeatShields);
			UpdateRequiredConsumersInput();
		}

		private void UpdateInspector(Vector2I cell)
		{
			if (m_Session is null || m_Inspector is null)
			{
				return;
			}

			LevelState level = m_Session.LevelState;
			// Off-grid cells clear the inspector instead of showing stale data.
			GridPosition position = new(cell.X, cell.Y);
			if (!level.InBounds(position))
			{
				m_Inspector.SetCellInfo(null, null);
				return;
			}

			m_Inspector.SetCellInfo(level, position, CanInspectUnderground(level), IsEditModeActive);
		}

		private void OnLevelStateChanged(GameSession sender)
		{
			SyncAmbient(sender.LevelState);
			UpdateUI();
		}

		private void OnRobotMoved(GameSession sender)
		{
			SyncAmbient(sender.LevelState);
			UpdateUI();
		}

		private void OnPulseAdvanced(GameSession sender)
		{
			SyncAmbient(sender.LevelState);
			// The outcome check is passed as the completion callback, so a win or loss caused by a
			// pulse is shown only after every step has been replayed.
			BeginPulsePlayback(
				sender.LastPulseSteps,
				() => ShowTerminalOutcome(sender.LevelState.Global.LevelState));
		}

		private void OnLevelWon(GameSession sender)
		{
			// Ignored while input is locked. During pulse playback, the completion callback from
			// OnPulseAdvanced shows the outcome through ShowTerminalOutcome instead.
			if (m_InputLocked)
			{
				return;
			}

			SfxPlayer.Instance?.PlayUi(SfxId.LevelWon);
			ShowOutcomeOverlay(ELevelState.Won);
		}

		private void OnLevelLost(GameSession sender)
		{
			if (m_InputLocked)
			{
				return;
			}

			SfxPlayer.Instance?.PlayUi(SfxId.LevelLost);
			ShowOutcomeOverlay(ELevelState.Lost);
		}

		private void ShowOutcomeOverlay(ELevelState state)
		{
			// m_OutcomeVisible stops a second overlay when both the session event and the playback
			// completion report the same result.
			if (m_OutcomeVisible || m_App is null || m_Level is null || m_OverlayLayer is null)
			{
				return;
			}

			m_OutcomeVisible = true;
			ResetInteractionCursor();
			PauseAmbient();

			ColorRect dim = UiChoreography.CreateDimBackdrop();
			m_OverlayLayer.AddChild(dim);

			CenterContainer center = new()
			{
				AnchorRight = 1.0f,
				AnchorBottom = 1.0f
			};

			if (state == ELevelState.Won)
			{
				// The win is recorded before the overlay appears, whichever button the player
				// chooses afterwards.
				m_App.RecordCurrentLevelWin();
				WinOverlay overlay = ResourceLoader.Load<PackedScene>("res://Scenes/WinOverlay.tscn").Instantiate<WinOverlay>();
				overlay.SetDimBackdrop(dim);
				center.AddChild(overlay);
				m_OverlayLayer.AddChild(center);
				// Only the win overlay can be dismissed back to the board. The dismiss callback
				// frees both nodes and resumes ambience, while the other two callbacks leave the
				// level.
				overlay.Configure(
					m_Level,
					() => DismissOutcomeOverlay(center, dim),
					m_App.CompleteCurrentLevel,
					m_App.ShowMainMenu,
					m_IsRandomLevel ? "Generate Again" : "Continue",
					CanContinueFromWin());
				return;
			}

			LoseOverlay loseOverlay = ResourceLoader.Load<PackedScene>("res://Scenes/LoseOverlay.tscn").Instantiate<LoseOverlay>();
			loseOverlay.SetDimBackdrop(dim);
			center.AddChild(loseOverlay);
			m_OverlayLayer.AddChild(center);
			// The lose overlay offers retry, game over or main menu, and has no path back to the
			// board.
			loseOverlay.Configure(
				m_Level,
				m_App.RetryCurrentLevel,
				m_App.ShowGameOver,
				m_App.ShowMainMenu);
		}

		private void DismissOutcomeOverlay(Node overlayRoot, Node dim)
		{
			overlayRoot.QueueFree();
			dim.QueueFree();
			m_OutcomeVisible = false;
			ResumeAmbient();
		}

		private bool CanContinueFromWin()
		{
			// Continue is offered for random levels, for the last campaign level, or when the
			// level's number is not marked coming soon. For example, level 3 of 5 whose number is
			// marked coming soon hides Continue.
			return m_IsRandomLevel || m_LevelNumber >= m_LevelCount || !CampaignLevelAvailability.IsComingSoon(m_LevelNumber);
		}

		private void OnCellHovered(Vector2I cell)
		{
			// Negative coordinates come from hovering off the grid. The inspector keeps its last
			// cell there, but the cursor is still re-evaluated.
			if (cell.X >= 0 && cell.Y >= 0)
			{
				UpdateInspector(cell);
			}

			UpdateInteractionCursor(cell);
		}

		private void OnGridClicked(Vector2I cell)
		{
			if (m_Session is null || m_InputLocked)
			{
				return;
			}

			GridPosition position = new(cell.X, cell.Y);
			// In edit mode a left click applies the selected tool instead of moving the robot.
			if (IsEditModeActive)
			{
				EditorToolCommand command = CurrentEditorCommand();
				m_Session.ApplyEditorTool(position, command);
				SetEditorStatus(EditorStatusAfterApply(command, position));
				return;
			}

			// Disallowed targets play the disabled sound and never lock input.
			if (!m_Session.LevelState.IsMovementAllowed(m_Session.RobotPosition, position))
			{
				SfxPlayer.Instance?.PlayUi(SfxId.ButtonDisabled);
				return;
			}

			GridPosition previousPosition = m_Session.RobotPosition;
			// Locked before the move so that no further board input is handled while the session
			// resolves it. A refused move unlocks immediately.
			SetInputLocked(true);
			if (!m_Session.MoveRobot(position))
			{
				SetInputLocked(false);
				return;
			}

			// A plain step with no pulse animates the move, and OnMovementAnimationFinished
			// unlocks. No pulse and no position change unlocks now. When pulse steps exist, input
			// stays locked until BeginPulsePlayback finishes its last step.
			if (m_Session.LastPulseSteps.Count == 0 && previousPosition != m_Session.RobotPosition)
			{
				m_GridViewport?.AnimateRobotMove(previousPosition, m_Session.RobotPosition);
			}
			else if (m_Session.LastPulseSteps.Count == 0)
			{
				SetInputLocked(false);
			}
		}

		private void OnEditorCellDropped(Vector2I sourceCell, Vector2I destinationCell, EEditorDragSourceKind sourceKind)
		{
			if (m_Session is null || !IsEditModeActive || m_InputLocked)
			{
				return;
			}

			GridPosition source = new(sourceCell.X, sourceCell.Y);
			GridPosition destination = new(destinationCell.X, destinationCell.Y);
			LevelEditor.MoveOccupantResult result = m_Session.TryMoveEditorOccupant(source, destination, sourceKind);
			SetEditorStatus(result.Success ? CurrentValidationText() : result.Reason);
		}

		private void OnEditorCellRightClicked(Vector2I cell)
		{
			if (m_Session is null || !IsEditModeActive || m_InputLocked)
			{
				return;
			}

			GridPosition position = new(cell.X, cell.Y);
			EditorToolCommand command = CurrentEditorCommand();
			// Right-click inverts Floor and Wall: with Wall selected, a right-click lays Floor.
			if (command.Tool is EEditorTool.Floor or EEditorTool.Wall)
			{
				EEditorTool swappedTool = command.Tool == EEditorTool.Floor ? EEditorTool.Wall : EEditorTool.Floor;
				m_Session.ApplyEditorTool(position, command with { Tool = swappedTool });
				SetEditorStatus(CurrentValidationText());
				return;
			}

			if (command.Tool == EEditorTool.Underground)
			{
				LevelEditor.EditResult result = m_Session.TryDeleteEditorUnderground(position, command.Carrier);
				SetEditorStatus(result.Success ? CurrentValidationText() : result.Reason);
				return;
			}

			if (command.Tool == EEditorTool.StructuralIntegrity)
			{
				// Right-click on Structural Integrity restores the balancing maximum rather than
				// deleting anything.
				m_Session.ApplyEditorTool(position, command with { StructuralIntegrity = Balancing.Current.MaxStructuralIntegrity });
				SetEditorStatus(StructuralIntegritySummary(position, command.Carrier));
				return;
			}

			if (command.Tool == EEditorTool.Leak)
			{
				LevelEditor.EditResult result = m_Session.TryDeleteEditorLeak(position, command.Carrier);
				SetEditorStatus(result.Success ? CurrentValidationText() : result.Reason);
				return;
			}

			if (IsPropEditorTool(command.Tool))
			{
				LevelEditor.EditResult result = m_Session.TryDeleteEditorProp(position);
				SetEditorStatus(result.Success ? CurrentValidationText() : result.Reason);
				return;
			}

			SetEditorStatus("Right-click delete is available for underground, leak, and prop tools.");
		}

		private void OnPropInteractClicked(Vector2I cell)
		{
			if (m_Session is null || IsEditModeActive || m_InputLocked)
			{
				return;
			}

			GridPosition targetPosition = new(cell.X, cell.Y);
			PropState prop = m_Session.LevelState.GetProp(targetPosition);
			if (prop.Type == EPropType.Junction)
			{
				ShowJunctionOverlay(targetPosition);
				return;
			}

			// The terminal overlay is requested only for an in-bounds terminal. It opens once
			// playback ends and access is still powered.
			m_OpenTerminalOverlayAfterPulse = m_Session.LevelState.InBounds(targetPosition) && prop.Type == EPropType.AllSeeingEyeTerminal;
			m_PulsePlaybackStartSnapshot = m_Session.LevelState;
			// The sound is chosen before the interaction runs, so it reflects the prop's prior
			// state. An open door plays the valve-close sound.
			PlayActionSound(m_Session.LevelState, targetPosition, prop);
			RunAction(() => m_Session.InteractProp(targetPosition));
		}

		private void ShowJunctionOverlay(GridPosition targetPosition)
		{
			if (m_Session is null || m_OverlayLayer is null)
			{
				return;
			}

			SetInputLocked(true);
			PauseAmbient();
			// Any earlier junction overlay and backdrop are freed first, so only one pair exists
			// at a time.
			m_JunctionOverlayRoot?.QueueFree();
			m_JunctionDim?.QueueFree();

			m_JunctionDim = UiChoreography.CreateDimBackdrop();
			m_OverlayLayer.AddChild(m_JunctionDim);

			m_JunctionOverlayRoot = new CenterContainer { AnchorRight = 1.0f, AnchorBottom = 1.0f };
			JunctionOverlay overlay = ResourceLoader.Load<PackedScene>("res://Scenes/JunctionOverlay.tscn").Instantiate<JunctionOverlay>();
			overlay.SetDimBackdrop(m_JunctionDim);
			// Apply removes the overlay and unlocks input before running the action, so the
			// resulting pulse playback can take the lock itself. A rejected configuration unlocks
			// again and resumes ambience.
			overlay.Applied += mode =>
			{
				m_JunctionOverlayRoot?.QueueFree();
				m_JunctionOverlayRoot = null;
				m_JunctionDim?.QueueFree();
				m_JunctionDim = null;
				SetInputLocked(false);
				m_OpenTerminalOverlayAfterPulse = false;
				m_PulsePlaybackStartSnapshot = m_Session!.LevelState;
				SfxPlayer.Instance?.PlayUi(SfxId.ActionJunctionConfigure);
				if (!RunAction(() => m_Session!.ConfigureJunction(targetPosition, mode)))
				{
					SetInputLocked(false);
					ResumeAmbient();
				}
			};
			overlay.Cancelled += () =>
			{
				m_JunctionOverlayRoot?.QueueFree();
				m_JunctionOverlayRoot = null;
				m_JunctionDim?.QueueFree();
				m_JunctionDim = null;
				SetInputLocked(false);
				ResumeAmbient();
			};
			m_JunctionOverlayRoot.AddChild(overlay);
			m_OverlayLayer.AddChild(m_JunctionOverlayRoot);
			overlay.Configure(m_Session.LevelState, targetPosition);
		}

		private void OnLeakInteractClicked(Vector2I cell)
		{
			if (m_Session is null || IsEditModeActive || m_InputLocked)
			{
				return;
			}

			GridPosition targetPosition = new(cell.X, cell.Y);
			// Only a leak reachable from the robot's current position can be repaired. Anything
			// else is ignored silently.
			LeakState? leak = m_Session.LevelState.ReachableLeakAt(m_Session.RobotPosition, targetPosition);
			if (leak is null)
			{
				return;
			}

			m_OpenTerminalOverlayAfterPulse = false;
			m_PulsePlaybackStartSnapshot = m_Session.LevelState;
			SfxPlayer.Instance?.PlayUi(SfxId.ActionRepair);
			RunAction(() => m_Session.InteractLeak(leak.Carrier, false, targetPosition));
		}

		private void UpdateTerminalGating(LevelState level)
		{
			bool editMode = IsEditModeActive;
			// Underground layers are viewable in edit mode or while the level reports active
			// powered terminal access.
			bool hasAccess = editMode || level.HasActivePoweredTerminalAccess();
			if (m_LayerControls is not null)
			{
				m_LayerControls.Visible = editMode;
			}

			foreach (CheckBox? toggle in new[] { m_FuelLayerToggle, m_WaterLayerToggle, m_ElectricityLayerToggle })
			{
				if (toggle is null)
				{
					continue;
				}

				toggle.Disabled = !hasAccess;
				toggle.TooltipText = editMode
					? "Toggle editor underground layer"
					: hasAccess
						? "Toggle terminal-visible underground layer"
						: "Use a powered All-Seeing-Eye terminal to view underground layers";
			}

			if (m_ActiveLayerSelect is not null)
			{
				m_ActiveLayerSelect.Disabled = !hasAccess;
				// Losing access forces the selector back to Surface and clears the viewport's
				// active layer.
				if (!hasAccess)
				{
					m_ActiveLayerSelect.Select(0);
					if (m_GridViewport is not null)
					{
						m_GridViewport.ActiveUndergroundLayer = null;
					}
				}
			}

			if (m_GridViewport is not null)
			{
				// The toggles keep the player's choice, but each layer is drawn only with access.
				// For example, Water pressed without access stays hidden, and it reappears once
				// access returns.
				m_GridViewport.ShowFuelLayer = hasAccess && (m_FuelLayerToggle?.ButtonPressed ?? false);
				m_GridViewport.ShowWaterLayer = hasAccess && (m_WaterLayerToggle?.ButtonPressed ?? false);
				m_GridViewport.ShowElectricityLayer = hasAccess && (m_ElectricityLayerToggle?.ButtonPressed ?? false);
			}
		}

		private void BeginPulsePlayback(
			IReadOnlyList<LevelState> steps,
			Action? completed = null)
		{
			// With no recorded steps, the UI refreshes and the completion callback runs at once,
			// so outcome handling still happens.
			if (steps.Count == 0)
			{
				UpdateUI();
				completed?.Invoke();
				return;
			}

			SetInputLocked(true);
			// Animates toward the session's current pulse, and falls back to the last step's pulse
			// when there is no session.
			int targetPulse = m_Session?.LevelState.Global.Pulse ?? steps[steps.Count - 1].Global.Pulse;
			SetEditorStatus(IsEditModeActive
				? $"Advancing to {AnalogClockMath.FormatTimeForPulse(targetPulse)}..."
				: "");
			// The clock animation lasts a quarter second per step, so 4 steps take 1 second. The
			// timer's step interval is a separate constant.
			m_Clock?.AnimateToPulse(targetPulse, steps.Count * 0.25f);

			int index = 0;
			// The first tick compares against the pre-action snapshot. Without one, audio receives
			// the same snapshot twice and no pulse effects are drawn for that step.
			LevelState? previousSnapshot = m_PulsePlaybackStartSnapshot;
			m_PulsePlaybackStartSnapshot = null;
			Timer timer = new()
			{
				OneShot = false,
				WaitTime = GridPlaybackTiming.PulsePlaybackStepSeconds
			};
			timer.Timeout += () =>
			{
				// Math.Min keeps the index inside the list even if the timer fires again before it
				// is stopped.
				LevelState snapshot = steps[Math.Min(index, steps.Count - 1)];
				m_PulseAudioSync?.OnStep(previousSnapshot ?? snapshot, snapshot);
				if (previousSnapshot is not null)
				{
					m_GridViewport?.ShowPulseEffects(previousSnapshot, snapshot);
				}

				ShowPlaybackSnapshot(snapshot);
				previousSnapshot = snapshot;
				index++;
				if (index < steps.Count)
				{
					return;
				}

				// After the last step, the timer stops, the UI returns to the live state, input
				// unlocks, a pending terminal overlay may open, and the completion callback runs.
				// The terminal overlay is checked before the outcome, and it is skipped on a win
				// or loss.
				timer.Stop();
				UpdateUI();
				SetInputLocked(false);
				SetEditorStatus(IsEditModeActive ? CurrentValidationText() : "");
				TryOpenPendingTerminalOverlay();
				completed?.Invoke();
				timer.QueueFree();
			};
			AddChild(timer);
			timer.Start();
		}

		private void ShowPlaybackSnapshot(LevelState snapshot)
		{
			m_GridViewport?.SetLevelState(snapshot);
			GridPosition position = new(snapshot.Robot.Position.X, snapshot.Robot.Position.Y);
			// Playback drives the inspector from the snapshot, not the live state, so it follows
			// the robot frame by frame.
			m_Inspector?.SetCellInfo(
				snapshot,
				snapshot.InBounds(position) ? position : snapshot.Robot.Position,
				CanInspectUnderground(snapshot),
				IsEditModeActive);
			SetEditorStatus(IsEditModeActive
				? $"{AnalogClockMath.FormatTimeForPulse(snapshot.Global.Pulse)} Step {snapshot.Global.Step}"
				: "");
		}

		private bool CanInspectUnderground(LevelState level)
		{
			return IsEditModeActive || level.HasActivePoweredTerminalAccess();
		}

		private void OnMovementAnimationFinished()
		{
			SetInputLocked(false);
		}

		private void SetInputLocked(bool locked)
		{
			m_InputLocked = locked;
			if (m_GridViewport is not null)
			{
				// The viewport keeps its own copy of the lock. Both must change together.
				m_GridViewport.InputLocked = locked;
			}

			UpdateCurrentInteractionCursor();
		}

		private void UpdateCurrentInteractionCursor()
		{
			if (m_GridViewport is null)
			{
				ResetInteractionCursor();
				return;
			}

			UpdateInteractionCursor(m_GridViewport.HoveredCell);
		}

		private void UpdateInteractionCursor(Vector2I cell)
		{
			// The wrench shows only in play mode, with input unlocked, no blocking overlay, and a
			// hovered cell the viewport reports as an interaction target.
			if (m_GridViewport is null || m_InputLocked || HasBlockingOverlay || IsEditModeActive || !m_GridViewport.IsInteractionTarget(cell))
			{
				ResetInteractionCursor();
				return;
			}

			SetInteractionCursor();
		}

		private void SetInteractionCursor()
		{
			// A texture that failed to load simply leaves the system cursor in place.
			if (m_WrenchCursor is null || m_WrenchCursorActive)
			{
				return;
			}

			Input.SetCustomMouseCursor(m_WrenchCursor, hotspot: c_WrenchCursorHotspot);
			m_WrenchCursorActive = true;
		}

		private void ResetInteractionCursor()
		{
			if (!m_WrenchCursorActive)
			{
				return;
			}

			Input.SetCustomMouseCursor(null, Input.CursorShape.Arrow);
			m_WrenchCursorActive = false;
		}

		private void TryOpenPendingTerminalOverlay()
		{
			if (!m_OpenTerminalOverlayAfterPulse || m_Session is null || m_OverlayLayer is null)
			{
				return;
			}

			// The flag is consumed even when the overlay does not open, so a request never carries
			// over to a later pulse.
			m_OpenTerminalOverlayAfterPulse = false;
			ELevelState state = m_Session.LevelState.Global.LevelState;
			if (state is ELevelState.Won or ELevelState.Lost)
			{
				return;
			}

			// Access can be lost during the pulse, for example when power drops, in which case no
			// overlay opens.
			if (!m_Session.LevelState.HasActivePoweredTerminalAccess())
			{
				return;
			}

			PauseAmbient();
			m_TerminalOverlay?.QueueFree();
			m_TerminalOverlay = ResourceLoader.Load<PackedScene>("res://Scenes/AllSeeingEyeOverlay.tscn").Instantiate<AllSeeingEyeOverlay>();
			m_TerminalOverlay.CellInspected += OnOverlayCellInspected;
			// Clearing the field makes HasBlockingOverlay false before ResumeAmbient checks it.
			m_TerminalOverlay.Closed += () =>
			{
				m_TerminalOverlay = null;
				ResumeAmbient();
				UpdateCurrentInteractionCursor();
			};
			m_OverlayLayer.AddChild(m_TerminalOverlay);
			m_TerminalOverlay.Configure(m_Session.LevelState);
			ResetInteractionCursor();
		}

		private void SyncAmbient(LevelState level)
		{
			// Level changes never restart ambience under a blocking overlay. Audio stays stopped
			// until the overlay closes.
			if (HasBlockingOverlay)
			{
				PauseAmbient();
				return;
			}

			m_PropAmbientAudio?.Sync(level);
		}

		private void PauseAmbient()
		{
			m_PropAmbientAudio?.StopAll();
		}

		private void ResumeAmbient()
		{
			if (m_Session is not null && !HasBlockingOverlay)
			{
				m_PropAmbientAudio?.Sync(m_Session.LevelState);
			}
		}

		private void ShowTerminalOutcome(ELevelState state)
		{
			// Only Won and Lost show an overlay. Any other state leaves the board as it is.
			SfxId? sound = state switch
			{
				ELevelState.Won => SfxId.LevelWon,
				ELevelState.Lost => SfxId.LevelLost,
				_ => null
			};
			if (sound is { } id)
			{
				SfxPlayer.Instance?.PlayUi(id);
				ShowOutcomeOverlay(state);
			}
		}

		private static void PlayActionSound(LevelState level, GridPosition position, PropState prop)
		{
			SfxId? sound = prop.Type switch
			{
				EPropType.Door => prop.IsOpen ? SfxId.ActionIsolationValveClose : SfxId.ActionIsolationValveOpen,
				EPropType.SprinklerControl => SfxId.ActionSprinklerActivate,
				EPropType.ReactorControl when level.Reactors.Any(reactor => reactor.ControlPosition == position && reactor.Ready) => SfxId.ActionReactorActivate,
				_ => null
			};
			if (sound is { } id)
			{
				SfxPlayer.Instance?.PlayUi(id);
			}
		}

		private void OnOverlayCellInspected(GridPosition position)
		{
			if (m_Session is null || m_Inspector is null)
			{
				return;
			}

			// Terminal inspection always shows underground data and never uses editor details.
			m_Inspector.SetCellInfo(m_Session.LevelState, position, true, false);
		}

		private EditorToolCommand CurrentEditorCommand()
		{
			// Each unset or unknown selection falls back: Cursor tool, Fuel carrier, the default
			// remedy, 0 consumers and maximum integrity.
			return new EditorToolCommand
			{
				Tool = SelectedEnum(m_ToolSelect, EEditorTool.Cursor),
				Carrier = SelectedEnum(m_CarrierSelect, ECarrierType.Fuel),
				RemedyType = SelectedEnum(m_RemedySelect, default(ERemedyType)),
				RequiredConsumers = SelectedRequiredConsumers(),
				StructuralIntegrity = SelectedIntegrity()
			};
		}

		private int SelectedRequiredConsumers()
		{
			return m_RequiredConsumersInput is null ? 0 : (int)Math.Round(m_RequiredConsumersInput.Value);
		}

		private int SelectedIntegrity()
		{
			return m_IntegrityInput is null ? Balancing.Current.MaxStructuralIntegrity : (int)Math.Round(m_IntegrityInput.Value);
		}

		private string EditorStatusAfterApply(EditorToolCommand command, GridPosition position)
		{
			return command.Tool switch
			{
				EEditorTool.RequiredConsumers => RequiredConsumerSummary(),
				EEditorTool.StructuralIntegrity => StructuralIntegritySummary(position, command.Carrier),
				_ => CurrentValidationText()
			};
		}

		private string StructuralIntegritySummary(GridPosition position, ECarrierType carrier)
		{
			if (m_Session is null || !m_Session.LevelState.InBounds(position))
			{
				return "No level loaded.";
			}

			UndergroundCell cell = m_Session.LevelState.GetUnderground(position, carrier);
			return cell.IsPresent
				? $"{carrier} integrity at {position.X},{position.Y}: {cell.StructuralIntegrity}"
				: $"{carrier} integrity needs a network cell.";
		}

		private string CurrentValidationText()
		{
			return m_Session?.ValidateForSave() ?? "No level loaded.";
		}

		private string RequiredConsumerSummary()
		{
			if (m_Session is null)
			{
				return "No level loaded.";
			}

			LevelState level = m_Session.LevelState;
			return $"Required consumers (carrier {SelectedEnum(m_CarrierSelect, ECarrierType.Fuel)}) - Fuel {level.RequiredFuelConsumers}, Water {level.RequiredWaterConsumers}, Electricity {level.RequiredElectricityConsumers}";
		}

		private void UpdateRequiredConsumersInput()
		{
			if (m_Session is null || m_RequiredConsumersInput is null)
			{
				return;
			}

			LevelState level = m_Session.LevelState;
			// The spin box upper bound is the number of consumer props. With 3 consumers and a
			// stored requirement of 5, the box shows 3.
			int maxConsumers = level.Props.Count(prop => prop.Type == EPropType.Consumer);
			int currentCount = SelectedEnum(m_CarrierSelect, ECarrierType.Fuel) switch
			{
				ECarrierType.Fuel => level.RequiredFuelConsumers,
				ECarrierType.Water => level.RequiredWaterConsumers,
				ECarrierType.Electricity => level.RequiredElectricityConsumers,
				_ => 0
			};
			// The bound is set before the value so the value is not clamped against the previous
			// maximum.
			m_RequiredConsumersInput.MaxValue = maxConsumers;
			m_RequiredConsumersInput.Value = Math.Clamp(currentCount, 0, maxConsumers);
		}

		private void SetEditorStatus(string text)
		{
			if (m_EditorStatus is not null)
			{
				m_EditorStatus.Text = text;
			}
		}

		private static TEnum SelectedEnum<TEnum>(OptionButton? select, TEnum fallback) where TEnum : struct, Enum
		{
			if (select is null)
			{
				return fallback;
			}

			// GetSelectedId returns -1 when nothing is selected, which fails the IsDefined check
			// and yields the fallback.
			int value = select.GetSelectedId();
			return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)Enum.ToObject(typeof(TEnum), value) : fallback;
		}

		private static string EditorToolLabel(EEditorTool tool)
		{
			// Multi-word tools get spaced labels, and every other tool shows its enum name.
			return tool switch
			{
				EEditorTool.AllSeeingEyeTerminal => "Eye Terminal",
				EEditorTool.IsolationValve => "Isolation Valve",
				EEditorTool.RemedySupply => "Remedy Supply",
				EEditorTool.ReactorControl => "Reactor Control",
				EEditorTool.SprinklerControl => "Sprinkler Control",
				EEditorTool.SprinklerValve => "Sprinkler Valve",
				EEditorTool.SurfaceHazard => "Surface Hazard",
				EEditorTool.Fire => "Fire",
				EEditorTool.PropState => "Prop State",
				EEditorTool.RequiredConsumers => "Required Consumers",
				EEditorTool.StructuralIntegrity => "Structural Integrity",
				_ => tool.ToString()
			};
		}

		private static bool IsPropEditorTool(EEditorTool tool)
		{
			// These tools place props, and right-click deletes a prop for them.
			return tool is EEditorTool.Door or
				EEditorTool.AllSeeingEyeTerminal or
				EEditorTool.Consumer or
				EEditorTool.IsolationValve or
				EEditorTool.Fire or
				EEditorTool.RemedySupply or
				EEditorTool.ReactorControl or
				EEditorTool.SprinklerControl or
				EEditorTool.SprinklerValve or
				EEditorTool.Flow or
				EEditorTool.Junction;
		}

		private bool IsEditModeActive => m_EditControlsAvailable && m_EditMode;

		/// <summary>
		/// Any of the options, junction, terminal or outcome overlays counts as blocking. This
		/// gates the cursor and ambient audio.
		/// </summary>
		private bool HasBlockingOverlay => m_OptionsOverlayOpen || m_JunctionOverlayRoot is not null || m_TerminalOverlay is not null || m_OutcomeVisible;
	}
}
