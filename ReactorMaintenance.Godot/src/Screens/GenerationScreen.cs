using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ReactorMaintenance.Godot.Controls;
using ReactorMaintenance.Godot.Data;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Screens;

public partial class GenerationScreen : ScreenBase
{
	/// <summary>
	/// One entry per ECarrierType, filled by CreateRequestControls; CreateCounts indexes Fuel,
	/// Water and Electricity directly.
	/// </summary>
	private readonly Dictionary<ECarrierType, CarrierControls> m_CarrierControls = new();
	private readonly PlayerSeedProfileExpander m_ProfileExpander = new();
	/// <summary>
	/// Bumped by Configure, each generate or analyze run and Cancel; an async step whose captured
	/// id no longer matches drops its result.
	/// </summary>
	private int m_ActiveRequestId;
	private PrimaryButton m_AnalyzeButton = null!;
	private AppController? m_App;
	private PrimaryButton m_BeginButton = null!;
	private OptionButton m_ComplexitySelect = null!;
	private LevelState? m_CurrentLevel;
	private string m_CurrentPath = string.Empty;
	private SpinBox m_DepthInput = null!;
	private PrimaryButton m_GenerateButton = null!;
	private SpinBox m_MaxAttemptsInput = null!;
	private Label m_MetricsLabel = null!;
	private PrimaryButton m_ProfileButton = null!;
	private PrimaryButton m_RegenerateButton = null!;
	private PrimaryButton m_SaveButton = null!;
	private SpinBox m_SeedInput = null!;
	private Label m_StatusLabel = null!;

	/// <summary>
	/// Raising the token first makes any result from an earlier visit to this screen stale.
	/// Controls must exist before ApplySeedProfile, which reads and then overwrites them.
	/// </summary>
	public async void Configure(AppController app, CampaignLevel level)
	{
		m_App = app;
		m_ActiveRequestId++;
		GetNode<Label>("%FlavorLabel").Text = level.FlavorText;

		var controls = GetNode<VBoxContainer>("%RequestControls");
		// QueueFree frees the old rows only at the end of the frame, so they may briefly remain
		// next to the new ones.
		ClearChildren(controls);
		CreateRequestControls(controls);

		m_StatusLabel = GetNode<Label>("%StatusLabel");
		m_MetricsLabel = GetNode<Label>("%MetricsLabel");
		m_ProfileButton = GetNode<PrimaryButton>("%ProfileButton");
		m_GenerateButton = GetNode<PrimaryButton>("%GenerateButton");
		m_RegenerateButton = GetNode<PrimaryButton>("%RegenerateButton");
		m_AnalyzeButton = GetNode<PrimaryButton>("%AnalyzeButton");
		m_SaveButton = GetNode<PrimaryButton>("%SaveButton");
		m_BeginButton = GetNode<PrimaryButton>("%BeginButton");
		ConfigureButton(m_ProfileButton, "Use Seed Profile", ApplySeedProfile);
		ConfigureButton(m_GenerateButton, "Generate", () => GenerateAsync(false));
		ConfigureButton(m_RegenerateButton, "New Seed", () => GenerateAsync(true));
		ConfigureButton(m_AnalyzeButton, "Analyze", () => AnalyzeAsync(), "Generate a candidate before analysis.", true);
		ConfigureButton(m_SaveButton, "Save JSON", () => SaveGeneratedLevel(), "Generate a candidate before saving.", true);
		ConfigureButton(
			m_BeginButton,
			"Begin",
			BeginGeneratedLevel,
			"Generate and save a candidate before starting.",
			true);
		ConfigureButton(GetNode<PrimaryButton>("%CancelButton"), "Cancel", CancelGeneration);
		ConfigureButton(GetNode<PrimaryButton>("%BackButton"), "Back", () => CloseThen(app.ShowMainMenu));

		ApplySeedProfile();
		await UiChoreography.PlayStandardShow(this);
	}

	private static void ClearChildren(Node node)
	{
		foreach (var child in node.GetChildren())
		{
			child.QueueFree();
		}
	}

	private void CreateRequestControls(VBoxContainer parent)
	{
		// CreateSpinBox returns the spin box, but its row is the parent, so the row is what gets
		// added.
		m_SeedInput = CreateSpinBox("Seed", 1, int.MaxValue, Math.Abs(System.Environment.TickCount));
		parent.AddChild(m_SeedInput.GetParent());
		m_MaxAttemptsInput = CreateSpinBox("Max Attempts", 1, 250, 50);
		parent.AddChild(m_MaxAttemptsInput.GetParent());
		m_DepthInput = CreateSpinBox("Solver Depth", 1, 12, 8);
		parent.AddChild(m_DepthInput.GetParent());

		var complexityRow = CreateRow("Complexity");
		m_ComplexitySelect = new OptionButton();
		foreach (ELevelGenerationComplexity complexity in Enum.GetValues<ELevelGenerationComplexity>())
		{
			// Each item id is the enum value, which CurrentComplexity reads back through
			// GetSelectedId.
			m_ComplexitySelect.AddItem(complexity.ToString(), (int)complexity);
		}

		m_ComplexitySelect.Select((int)ELevelGenerationComplexity.Medium);
		complexityRow.AddChild(m_ComplexitySelect);
		parent.AddChild(complexityRow);

		foreach (ECarrierType carrier in Enum.GetValues<ECarrierType>())
		{
			var carrierControls = CreateCarrierControls(carrier);
			m_CarrierControls[carrier] = carrierControls;
			parent.AddChild(carrierControls.Root);
		}
	}

	private static HBoxContainer CreateRow(string label)
	{
		var row = new HBoxContainer();
		row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(135, 0) });
		return row;
	}

	private static SpinBox CreateSpinBox(string label, double min, double max, double value)
	{
		var row = CreateRow(label);
		var spin = new SpinBox
		{
			MinValue = min,
			MaxValue = max,
			Value = value,
			Step = 1,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		row.AddChild(spin);
		return spin;
	}

	private CarrierControls CreateCarrierControls(ECarrierType carrier)
	{
		var root = new VBoxContainer();
		var header = new HBoxContainer();
		root.AddChild(header);

		var involved = new CheckBox { Text = carrier.ToString(), ButtonPressed = true };
		header.AddChild(involved);

		var reactor = new CheckBox { Text = "Reactor feed", ButtonPressed = true };
		header.AddChild(reactor);

		var counts = new HBoxContainer();
		root.AddChild(counts);
		counts.AddChild(new Label { Text = "Available", CustomMinimumSize = new Vector2(84, 0) });
		var available = new SpinBox
		{
			MinValue = 1,
			MaxValue = 3,
			Value = 1,
			Step = 1,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		counts.AddChild(available);
		counts.AddChild(new Label { Text = "Required", CustomMinimumSize = new Vector2(84, 0) });
		var required = new SpinBox
		{
			MinValue = 0,
			MaxValue = 3,
			Value = 0,
			Step = 1,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		counts.AddChild(required);

		var controls = new CarrierControls(root, involved, reactor, available, required);
		involved.Toggled += _ => UpdateCarrierControls(controls);
		// Keeps Required no higher than Available; for example, lowering Available from 3 to 2
		// while Required is 3 drops Required to 2.
		available.ValueChanged += value =>
		{
			required.MaxValue = value;
			if (required.Value > value)
			{
				required.Value = value;
			}
		};
		UpdateCarrierControls(controls);
		return controls;
	}

	/// <summary>
	/// An uninvolved carrier greys out its controls and loses its reactor feed; becoming involved
	/// again lifts Available back to at least 1.
	/// </summary>
	private static void UpdateCarrierControls(CarrierControls controls)
	{
		var isInvolved = controls.Involved.ButtonPressed;
		controls.ReactorConnected.Disabled = !isInvolved;
		controls.Available.Editable = isInvolved;
		controls.Required.Editable = isInvolved;
		if (!isInvolved)
		{
			controls.ReactorConnected.ButtonPressed = false;
		}
		else if (controls.Available.Value < 1)
		{
			controls.Available.Value = 1;
		}
	}

	/// <summary>
	/// Builds a profile from the current inputs and writes the expanded request back into every
	/// control, carrier rows included.
	/// </summary>
	private void ApplySeedProfile()
	{
		var request = m_ProfileExpander.Expand(
			new PlayerSeedProfile
			{
				Seed = CurrentSeed(),
				DisplayName = "Random Maintenance Shift",
				MaxAttempts = CurrentMaxAttempts(),
				SolverDepthLimit = CurrentDepthLimit(),
				TargetComplexity = CurrentComplexity()
			});
		ApplyRequestToControls(request);
		SetStatus("Seed profile expanded into exact generation inputs.");
	}

	/// <summary>
	/// When advanceSeed is true, a new seed replaces the spin box value before the request is read,
	/// so "New Seed" generates from that seed.
	/// </summary>
	private async Task GenerateAsync(bool advanceSeed)
	{
		if (advanceSeed && m_SeedInput != null)
		{
			m_SeedInput.Value = NextSeed(CurrentSeed());
		}

		LevelGenerationRequest request;
		try
		{
			request = CreateRequest();
		}
		catch (Exception exception)
		{
			// A request that cannot be built leaves the busy state and the token unchanged.
			SetStatus(exception.Message);
			return;
		}

		int requestId = ++m_ActiveRequestId;
		SetBusy(true, "Generating candidate...");
		// The generator runs on the thread pool; the check after the await discards the result if
		// Cancel, Analyze or a newer Generate ran meanwhile.
		var result = await Task.Run(() => new LevelGenerator().Generate(request));
		if (requestId != m_ActiveRequestId)
		{
			return;
		}

		if (!result.Succeeded || result.Level == null)
		{
			// Clearing the candidate makes SetBusy(false) disable Analyze, Save and Begin. With no
			// diagnostics, the status falls back to "Generation failed.".
			m_CurrentLevel = null;
			m_CurrentPath = string.Empty;
			SetStatus(string.Join("\n", result.Diagnostics.DefaultIfEmpty("Generation failed.")));
			SetMetrics("No saved candidate.");
			SetBusy(false);
			return;
		}

		m_CurrentLevel = result.Level;
		m_CurrentPath = GeneratedPath(request.Seed);
		// Saving also registers the level with the app and enables the candidate buttons; on
		// failure the status already holds the error.
		if (!SaveGeneratedLevel())
		{
			SetBusy(false);
			return;
		}

		// Passing the same id keeps the analysis tied to this run rather than starting a new one,
		// so Cancel still discards it.
		await AnalyzeAsync(requestId);
		if (requestId != m_ActiveRequestId)
		{
			return;
		}

		// Overwrites the "Analyzed" status that the inner analysis set.
		SetStatus("Generated and saved " + m_CurrentPath);
		SetBusy(false);
	}

	/// <summary>
	/// Taking a fresh id makes any generation still running stale. The final SetBusy restores
	/// button state even when there was no candidate to analyze.
	/// </summary>
	private async Task AnalyzeAsync()
	{
		int requestId = ++m_ActiveRequestId;
		await AnalyzeAsync(requestId);
		if (requestId == m_ActiveRequestId)
		{
			SetBusy(false);
		}
	}

	private async Task AnalyzeAsync(int requestId)
	{
		if (m_CurrentLevel == null)
		{
			SetStatus("Generate a candidate before analysis.");
			return;
		}

		SetBusy(true, "Analyzing solver branches...");
		// The serializer round trip gives the worker thread its own deserialized instance rather
		// than m_CurrentLevel.
		var snapshot = LevelSerializer.Deserialize(LevelSerializer.Serialize(m_CurrentLevel));
		// The depth is read on the main thread, before the work moves to the thread pool.
		int depth = CurrentDepthLimit();
		// Uses half the processor count, at least 1: 8 cores give 4, and 1 core gives 0, which
		// becomes 1.
		var report = await Task.Run(() => new LevelSolver().Solve(snapshot, new SolverRequest
						{
						DepthLimit = depth,
						Timeout = TimeSpan.FromSeconds(5),
						MaxParallelism = Math.Max(1, System.Environment.ProcessorCount / 2),
						RepresentativeTraceLimit = 2
						}));
		if (requestId != m_ActiveRequestId)
		{
			return;
		}

		SetMetrics(FormatReport(report));
		SetBusy(false, "Analyzed " + m_CurrentPath);
	}

	/// <summary>
	/// Returns whether the candidate was written. If no path is set yet, one is built from the seed
	/// in the spin box.
	/// </summary>
	private bool SaveGeneratedLevel()
	{
		if (m_CurrentLevel == null)
		{
			SetStatus("Generate a candidate before saving.");
			return false;
		}

		try
		{
			m_CurrentPath = string.IsNullOrWhiteSpace(m_CurrentPath)
				? GeneratedPath(CurrentSeed())
				: m_CurrentPath;
			var directoryResult = DirAccess.MakeDirRecursiveAbsolute("user://generated");
			// AlreadyExists counts as success, so saving a second time works.
			if (directoryResult != Error.Ok && directoryResult != Error.AlreadyExists)
			{
				SetStatus($"Could not create generated-level folder: {directoryResult}");
				return false;
			}

			LevelStateLoader.Save(m_CurrentPath, m_CurrentLevel);
			m_App?.SetGeneratedRandomLevel(CreateCampaignLevel());
			SetButtonsForCandidate(true);
			return true;
		}
		catch (Exception exception)
		{
			SetStatus(exception.Message);
			return false;
		}
	}

	/// <summary>
	/// Saves again before loading, so the app's registered generated level and the file match the
	/// current candidate.
	/// </summary>
	private void BeginGeneratedLevel()
	{
		if (m_CurrentLevel == null || string.IsNullOrWhiteSpace(m_CurrentPath))
		{
			SetStatus("Generate and save a candidate before starting.");
			return;
		}

		if (SaveGeneratedLevel())
		{
			m_App?.LoadCurrentLevel();
		}
	}

	/// <summary>
	/// Only invalidates the token: the worker task keeps running, but its result is ignored when it
	/// completes.
	/// </summary>
	private void CancelGeneration()
	{
		m_ActiveRequestId++;
		SetBusy(false, "Generation canceled.");
	}

	/// <summary>
	/// Counts for uninvolved carriers are sent as 0 whatever their spin boxes show, and a reactor
	/// feed counts only for an involved carrier.
	/// </summary>
	private LevelGenerationRequest CreateRequest()
	{
		var involved = SelectedCarriers(controls => controls.Involved.ButtonPressed);
		var reactor = SelectedCarriers(controls =>
			controls.Involved.ButtonPressed && controls.ReactorConnected.ButtonPressed);
		return new LevelGenerationRequest
		{
			Seed = CurrentSeed(),
			DisplayName = "Random Maintenance Shift",
			MaxAttempts = CurrentMaxAttempts(),
			SolverDepthLimit = CurrentDepthLimit(),
			TargetComplexity = CurrentComplexity(),
			InvolvedSystems = involved,
			AvailableConsumers = CreateCounts(
				controls => controls.Involved.ButtonPressed ? (int)controls.Available.Value : 0),
			RequiredConsumers = CreateCounts(
				controls => controls.Involved.ButtonPressed ? (int)controls.Required.Value : 0),
			ReactorConnectedCarriers = reactor
		};
	}

	/// <summary>
	/// Each control is null-checked, so this is a no-op for any control not yet created.
	/// </summary>
	private void ApplyRequestToControls(LevelGenerationRequest request)
	{
		if (m_SeedInput != null)
		{
			m_SeedInput.Value = request.Seed;
		}

		if (m_MaxAttemptsInput != null)
		{
			m_MaxAttemptsInput.Value = request.MaxAttempts;
		}

		if (m_DepthInput != null)
		{
			m_DepthInput.Value = request.SolverDepthLimit;
		}

		m_ComplexitySelect?.Select((int)request.TargetComplexity);
		foreach (var (carrier, controls) in m_CarrierControls)
		{
			bool involved = request.InvolvedSystems.Contains(carrier);
			controls.Involved.ButtonPressed = involved;
			controls.ReactorConnected.ButtonPressed =
				involved && request.ReactorConnectedCarriers.Contains(carrier);
			// Available is set before Required, so its ValueChanged handler raises Required's
			// maximum before Required is assigned. The floor of 1 matches the spin box minimum.
			controls.Available.Value = Math.Max(1, request.AvailableConsumers.CountFor(carrier));
			controls.Required.Value = request.RequiredConsumers.CountFor(carrier);
			UpdateCarrierControls(controls);
		}
	}

	/// <summary>
	/// Sorting by enum value gives the same list whatever order the dictionary enumerates in.
	/// </summary>
	private IReadOnlyList<ECarrierType> SelectedCarriers(Func<CarrierControls, bool> predicate)
	{
		return
		[
			.. m_CarrierControls.Where(pair => predicate(pair.Value)).Select(pair => pair.Key).Order()
		];
	}

	private LevelGenerationConsumerCounts CreateCounts(Func<CarrierControls, int> selector)
	{
		return new LevelGenerationConsumerCounts
		{
			Fuel = selector(m_CarrierControls[ECarrierType.Fuel]),
			Water = selector(m_CarrierControls[ECarrierType.Water]),
			Electricity = selector(m_CarrierControls[ECarrierType.Electricity])
		};
	}

	private CampaignLevel CreateCampaignLevel()
	{
		return new CampaignLevel
		{
			Id = $"generated-{CurrentSeed()}",
			Name = "Random Maintenance Shift",
			FlavorText = $"Seed {CurrentSeed()} generated for {CurrentComplexity()} complexity.",
			LevelPath = m_CurrentPath
		};
	}

	/// <summary>
	/// The fallback values are used only before Configure has created the inputs.
	/// </summary>
	private int CurrentSeed()
	{
		return (int)(m_SeedInput?.Value ?? 1);
	}

	private int CurrentMaxAttempts()
	{
		return (int)(m_MaxAttemptsInput?.Value ?? 50);
	}

	private int CurrentDepthLimit()
	{
		return (int)(m_DepthInput?.Value ?? 8);
	}

	private ELevelGenerationComplexity CurrentComplexity()
	{
		// GetSelectedId returns -1 when nothing is selected; IsDefined then turns it, or any
		// unknown id, into Medium.
		int id = m_ComplexitySelect?.GetSelectedId() ?? (int)ELevelGenerationComplexity.Medium;
		return Enum.IsDefined(typeof(ELevelGenerationComplexity), id)
			? (ELevelGenerationComplexity)id
			: ELevelGenerationComplexity.Medium;
	}

	private static string GeneratedPath(int seed)
	{
		return $"user://generated/random_{seed}.rmlvl";
	}

	/// <summary>
	/// Mixes the current seed with the tick count. int.MinValue has no positive absolute value, so
	/// it maps to 1, and 0 becomes 1 through Math.Max, which keeps the result within the seed spin
	/// box's 1..int.MaxValue range.
	/// </summary>
	private static int NextSeed(int currentSeed)
	{
		int next = HashCode.Combine(currentSeed, System.Environment.TickCount);
		return next == int.MinValue ? 1 : Math.Max(1, Math.Abs(next));
	}

	/// <summary>
	/// Builds six lines for the metrics label, each trace taken from the first shortest trace in
	/// the report.
	/// </summary>
	private static string FormatReport(SolverReport report)
	{
		string shortestWin = FormatTrace(report.ShortestWinningTraces.FirstOrDefault());
		string shortestLose = FormatTrace(report.ShortestLosingTraces.FirstOrDefault());
		var lines = new[]
		{
			$"Win/Lose/Inconclusive: {report.WinLeaves}/{report.LoseLeaves}/{report.InconclusiveLeaves}",
			"Choices to win: " + FormatRange(report.MinChoicesToWin, report.MaxChoicesToWin),
			$"Available choices: max {report.MaxAvailableChoices}, avg {report.AverageAvailableChoices:0.00}, first {report.FirstChoiceCount}",
			$"Ratios: lose/win {report.LoseWinRatio:0.00}, inconclusive {report.InconclusiveRatio:0.00}",
			"Winning trace: " + shortestWin,
			"Losing trace: " + shortestLose
		};
		return string.Join("\n", lines);
	}

	/// <summary>
	/// Shows "none" if either bound is missing; for example, 3 and 7 give "3-7".
	/// </summary>
	private static string FormatRange(int? min, int? max)
	{
		return min == null || max == null ? "none" : $"{min}-{max}";
	}

	/// <summary>
	/// Shows only the first four choices of a trace, joined by arrows.
	/// </summary>
	private static string FormatTrace(SolverTrace? trace)
	{
		if (trace == null || trace.Choices.Count == 0)
		{
			return "none";
		}

		return string.Join(" -> ", trace.Choices.Take(4).Select(choice => choice.ToString()));
	}

	/// <summary>
	/// Generation inputs are enabled whenever the screen is idle; the candidate buttons need both
	/// an idle screen and an existing level.
	/// </summary>
	private void SetBusy(bool busy, string? status = null)
	{
		if (status != null)
		{
			SetStatus(status);
		}

		if (m_ProfileButton != null)
		{
			m_ProfileButton.Disabled = busy;
		}

		if (m_GenerateButton != null)
		{
			m_GenerateButton.Disabled = busy;
		}

		if (m_RegenerateButton != null)
		{
			m_RegenerateButton.Disabled = busy;
		}

		SetButtonsForCandidate(!busy && m_CurrentLevel != null);
	}

	private void SetButtonsForCandidate(bool hasCandidate)
	{
		if (m_AnalyzeButton != null)
		{
			m_AnalyzeButton.Disabled = !hasCandidate;
		}

		if (m_SaveButton != null)
		{
			m_SaveButton.Disabled = !hasCandidate;
		}

		if (m_BeginButton != null)
		{
			m_BeginButton.Disabled = !hasCandidate;
		}
	}

	/// <summary>
	/// The label is resolved in Configure, so calls made before it do nothing.
	/// </summary>
	private void SetStatus(string text)
	{
		if (m_StatusLabel != null)
		{
			m_StatusLabel.Text = text;
		}
	}

	private void SetMetrics(string text)
	{
		if (m_MetricsLabel != null)
		{
			m_MetricsLabel.Text = text;
		}
	}

	/// <summary>
	/// Groups one carrier's widgets; Root is the container added to the request panel.
	/// </summary>
	private sealed record CarrierControls(
		VBoxContainer Root,
		CheckBox Involved,
		CheckBox ReactorConnected,
		SpinBox Available,
		SpinBox Required);
}
