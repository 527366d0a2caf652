namespace ReactorMaintenance.Simulation;

/// <summary>The outcome of one generation: the kept level, or no level and why each candidate was refused.</summary>
public sealed record LevelGenerationResult
{
    public bool Succeeded { get; init; }
    public LevelState? Level { get; init; }
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
}

/// <summary>Builds random candidate levels from a request, deterministically per seed, and keeps the first one that
/// the level validator accepts and that the solver wins within the request's depth.</summary>
/// <remarks>Each involved carrier gets a row: a disabled Flow source at its west end, its consumers along it, and, for a
/// reactor-connected carrier, a run on to the reactor control in the east column. Medium adds a closed isolation valve
/// on a reactor row and disabled consumers of one required carrier; High adds a fuel or water leak to repair, or a
/// powered door in a wall before the reactor. An extra is added only while the planned solution fits the depth limit
/// and the solver's search stays small; the solver is run to the planned solution's length.</remarks>
public sealed class LevelGenerator
{
    /// <summary>
    /// Upper bound on the SearchSize estimate. An extra that would push the estimate past it is
    /// left out.
    /// </summary>
    private const double c_SearchBudget = 2000;
    private static readonly TimeSpan s_SolverTimeout = TimeSpan.FromSeconds(20);

    public LevelGenerationResult Generate(LevelGenerationRequest request)
    {
        var requestReport = new LevelGenerationRequestValidator().Validate(request);
        if (!requestReport.IsValid)
        {
            return new LevelGenerationResult { Diagnostics = requestReport.Errors.Select(error => error.Message).ToArray() };
        }

        // One Random per seed is shared by all attempts, so a request always replays the same
        // candidates. Adding, removing or reordering any random draw in Build changes every level
        // of a seed.
        var random = new Random(request.Seed);
        var diagnostics = new List<string>();
        for (var attempt = 1; attempt <= request.MaxAttempts; attempt++)
        {
            var level = Build(request, random, out var steps, out var failure);
            // A Build failure skips Check, and the level is non-null whenever failure is null. The
            // solver searches only as deep as the planned solution, within the request's limit: a
            // plan of 4 under a limit of 10 searches depth 4.
            failure ??= Check(level!, Math.Min(request.SolverDepthLimit, steps));
            if (failure is null)
            {
                return new LevelGenerationResult { Succeeded = true, Level = level, Diagnostics = diagnostics };
            }

            diagnostics.Add($"Attempt {attempt}: {failure}.");
        }

        return new LevelGenerationResult { Diagnostics = diagnostics };
    }

    /// <summary>Why the candidate is refused, or <c>null</c> when it validates and the solver wins it.</summary>
    private static string? Check(LevelState level, int depth)
    {
        var errors = new LevelValidator().Validate(level).Errors;
        if (errors.Count > 0)
        {
            return "invalid level: " + string.Join(" ", errors.Select(error => error.Message));
        }

        var report = new LevelSolver().Solve(
            new SimulationEngine().InitializeRuntimeState(level),
            new SolverRequest { DepthLimit = depth, Timeout = s_SolverTimeout, MaxParallelism = 1, RepresentativeTraceLimit = 1 });
        // The timeout is named only when the solver reported diagnostics.
        return report.WinLeaves > 0
            ? null
            : $"solver found no win within depth {depth}" + (report.Diagnostics.Count > 0 ? $" in {s_SolverTimeout.TotalSeconds} s" : string.Empty);
    }

    /// <summary>Builds one candidate and counts the actions of its planned solution; <paramref name="failure"/> says
    /// why no candidate fits the request's size.</summary>
    private static LevelState? Build(LevelGenerationRequest request, Random random, out int steps, out string? failure)
    {
        // Sorting makes rows and random draws independent of the order in which the request lists
        // carriers.
        var carriers = request.InvolvedSystems.Order().ToArray();
        bool Feeds(ECarrierType carrier) => request.ReactorConnectedCarriers.Contains(carrier);
        bool Needed(ECarrierType carrier) => Feeds(carrier) || request.RequiredConsumers.CountFor(carrier) > 0;
        int Required(ECarrierType carrier) => request.RequiredConsumers.CountFor(carrier);

        // The planned solution is one base action plus one per carrier that feeds the reactor or
        // has required consumers. Choices counts one base choice, one per carrier and one per
        // available consumer.
        var plan = 1 + carriers.Count(Needed);
        var choices = 1 + carriers.Length + carriers.Sum(request.AvailableConsumers.CountFor);
        // Commits the extra only when both limits still hold; otherwise plan and choices stay as
        // they were.
        bool Add(int actions, int props)
        {
            if (plan + actions > request.SolverDepthLimit || SearchSize(choices + props, plan + actions) > c_SearchBudget)
            {
                return false;
            }

            plan += actions;
            choices += props;
            return true;
        }

        ECarrierType? valve = null, disabled = null, leak = null;
        var door = false;
        var fed = carriers.Where(Feeds).ToArray();
        var wanted = carriers.Where(carrier => Required(carrier) > 0).ToArray();
        if (request.TargetComplexity >= ELevelGenerationComplexity.Medium)
        {
            // Short-circuiting means neither Add nor the pick runs without a candidate carrier,
            // and a refused Add skips the random pick. Either case shifts all later draws.
            valve = fed.Length > 0 && Add(1, 1) ? fed[random.Next(fed.Length)] : null;
            // Disabling costs an action but no prop, since the consumers are already counted in
            // choices.
            disabled = wanted.Length > 0 && Add(1, 0) ? wanted[random.Next(wanted.Length)] : null;
        }

        if (request.TargetComplexity == ELevelGenerationComplexity.High)
        {
            var leaky = carriers.Where(carrier => carrier != ECarrierType.Electricity && Needed(carrier)).ToArray();
            var hasElectricity = carriers.Contains(ECarrierType.Electricity);
            // Without electricity a leak is always chosen when one is possible; with it, a coin
            // flip decides. With no leak candidate, the door branch runs.
            if (leaky.Length > 0 && (!hasElectricity || random.Next(2) == 0))
            {
                leak = Add(1, 1) ? leaky[random.Next(leaky.Length)] : null;
            }
            else
            {
                // A door costs one action if electricity is already needed, otherwise two.
                door = hasElectricity && Add(Needed(ECarrierType.Electricity) ? 1 : 2, 1);
            }
        }

        steps = plan;
        // The most props any one row must hold: its consumers, plus its valve and leak.
        var propCells = carriers.Max(carrier => request.AvailableConsumers.CountFor(carrier)
            + (valve == carrier ? 1 : 0) + (leak == carrier ? 1 : 0));
        // Columns are the border, the Flow source, the props, the reactor and the border, with one
        // more for the door wall, plus 0 or 1 spare. For example, 3 props with a door give 8 or 9,
        // capped by MaxWidth.
        var width = Math.Min(request.MaxWidth, propCells + (door ? 5 : 4) + random.Next(2));
        // One interior row per carrier plus two border rows and 0 or 1 spare, at least the minimum
        // level size, capped by MaxHeight.
        var height = Math.Min(request.MaxHeight, Math.Max(Balancing.Current.MinimumLevelSize, carriers.Length + 2 + random.Next(2)));
        int reactorX = width - 2, doorX = width - 3, lastPropX = door ? doorX - 1 : reactorX - 1;
        // The caps can leave too little room. The candidate is then refused, but its random draws
        // are already spent.
        if (height - 2 < carriers.Length || lastPropX - 1 < propCells)
        {
            failure = $"a {width}x{height} level has no room for {carriers.Length} carrier lane(s) of {propCells} prop(s)";
            return null;
        }

        // Interior rows 1..height-2 are shuffled; carrier i takes rows[i].
        var rows = Enumerable.Range(1, height - 2).ToArray();
        random.Shuffle(rows);
        // The reactor row is drawn on its own; fed carriers reach it through a vertical run in the
        // reactor column.
        var reactor = new GridPosition(reactorX, 1 + random.Next(height - 2));
        // door is only true when electricity is involved, so the index is valid. The door sits in
        // electricity's row.
        var doorY = door ? rows[Array.IndexOf(carriers, ECarrierType.Electricity)] : 0;
        var level = LevelStateFactory.Create(request.DisplayName, width, height);
        // The door column becomes wall on every interior row except the door row.
        for (var y = 1; door && y < height - 1; y++)
        {
            level = y == doorY ? level : level.SetTerrain(new GridPosition(doorX, y), ECellTerrain.Wall);
        }

        for (var i = 0; i < carriers.Length; i++)
        {
            var carrier = carriers[i];
            var row = rows[i];
            // The run ends at the reactor column for a fed carrier, at the door for electricity
            // behind a door, and otherwise at the last prop column.
            var end = Feeds(carrier) ? reactorX : door && carrier == ECarrierType.Electricity ? doorX : lastPropX;
            for (var x = 1; x <= end; x++)
            {
                level = Pipe(level, new GridPosition(x, row), carrier);
            }

            // Joins the carrier row to the reactor row within the reactor column, on this
            // carrier's own underground layer.
            for (var y = Math.Min(row, reactor.Y); Feeds(carrier) && y <= Math.Max(row, reactor.Y); y++)
            {
                level = Pipe(level, new GridPosition(reactorX, y), carrier);
            }

            level = level.SetProp(new GridPosition(1, row), new PropState { Type = EPropType.Flow, Carrier = carrier });
            // Prop cells are x = 2..lastPropX, which the room check makes at least propCells.
            // Consumers take the first shuffled cells, then the valve, then the leak.
            var free = Enumerable.Range(2, lastPropX - 1).Select(x => new GridPosition(x, row)).ToArray();
            random.Shuffle(free);
            var available = request.AvailableConsumers.CountFor(carrier);
            // Leaves required - 1 consumers enabled, so the player must enable one. Available 2
            // with required 2 disables one; with required 1, both are disabled.
            var off = disabled == carrier ? available - Required(carrier) + 1 : 0;
            for (var j = 0; j < available; j++)
            {
                level = level.SetProp(free[j], new PropState
                {
                    Type = EPropType.Consumer,
                    SwitchState = j < off ? EPropSwitchState.Disabled : EPropSwitchState.Enabled
                });
            }

            if (valve == carrier)
            {
                // The increment points the leak at the next free cell after the valve.
                level = level.SetProp(free[available++], new PropState { Type = EPropType.IsolationValve, Carrier = carrier });
            }

            if (leak == carrier)
            {
                // A fuel or water leak has its underground and access on the same floor cell.
                level = LevelEditor.SetLeak(level, free[available], free[available], carrier);
            }
        }

        if (door)
        {
            // The door row was left floor, so the Door tool places a closed door and lays
            // electricity underground there.
            level = LevelEditor.Apply(level, new GridPosition(doorX, doorY), new EditorToolCommand { Tool = EEditorTool.Door });
        }

        failure = null;
        // The robot starts at x 1..lastPropX, west of any door wall and the reactor column. This
        // is the last random draw of a candidate.
        return LevelEditor.Apply(level, reactor, new EditorToolCommand { Tool = EEditorTool.ReactorControl }) with
        {
            RequiredFuelConsumers = Required(ECarrierType.Fuel),
            RequiredWaterConsumers = Required(ECarrierType.Water),
            RequiredElectricityConsumers = Required(ECarrierType.Electricity),
            Robot = new RobotState { Position = new GridPosition(1 + random.Next(lastPropX), 1 + random.Next(height - 2)) }
        };
    }

    /// <summary>About how many states the solver explores: sets of up to depth - 1 distinct choices, each ended by one
    /// of them.</summary>
    private static double SearchSize(int choices, int depth)
    {
        // For choices 3 and depth 3: k=1 adds 3·1, k=2 adds 3·2, giving 9. Math.Max keeps the
        // terms zero once k exceeds choices.
        double size = 0, combinations = 1;
        for (var k = 1; k < depth; k++)
        {
            combinations = combinations * Math.Max(0, choices - k + 1) / k;
            size += combinations * k;
        }

        return size;
    }

    /// <summary>
    /// Lays intact underground of the carrier at full structural integrity.
    /// </summary>
    private static LevelState Pipe(LevelState level, GridPosition position, ECarrierType carrier) =>
        LevelEditor.Apply(level, position, new EditorToolCommand { Tool = EEditorTool.Underground, Carrier = carrier });
}
