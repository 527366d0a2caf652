/*
 * Runs an exhaustive, depth-limited search over the choices available in a level and reports how
 * many branches end in a win, a loss or no result. Solve validates the request, then Evaluate
 * recursively applies each choice to a copy of the level through SimulationEngine. Choices are
 * only offered at positions the robot can reach over safe floor. BranchResult values are built
 * bottom-up: each level prepends its choice and merges its children's leaf counts, path-length
 * ranges and shortest traces. One SolverContext is shared across the whole search, including
 * branches run in parallel, and holds the memo cache, timeout clock, diagnostics and statistics
 * under one lock.
 */
using System.Diagnostics;

namespace ReactorMaintenance.Simulation;

public sealed partial class LevelSolver
{
   /// <summary>
   /// A failed validation yields a report with only diagnostics. A depth limit of zero is allowed
   /// and gives one inconclusive leaf unless the level is already won or lost.
   /// </summary>
   public SolverReport Solve(LevelState level, SolverRequest request)
   {
      IReadOnlyList<string> diagnostics = Validate(request);
      if (diagnostics.Count > 0)
         return new()
         {
            Diagnostics = diagnostics
         };

      SolverContext context = new(request);
      // The root starts with an empty interacted-prop set, so every prop is still selectable at
      // the first decision.
      BranchResult result = Evaluate(level, request.DepthLimit, context, new HashSet<GridPosition>());
      return context.ToReport(result);
   }

   /// <summary>
   /// Public entry point that lists choices from the robot's current position with no path history,
   /// so repeated prop interactions are not filtered here as they are in Evaluate.
   /// </summary>
   public IReadOnlyList<SolverChoice> EnumerateChoices(LevelState level)
   {
      return EnumerateChoices(level, ReachableSafePositions(level));
   }

   private static BranchResult Evaluate(
      LevelState level,
      int remainingDepth,
      SolverContext context,
      IReadOnlySet<GridPosition> interactedProps)
   {
      // Terminal states are checked before the timeout and depth tests, so a state that is already
      // won or lost is counted as such even at depth zero or after the timeout.
      if (level.Global.LevelState == ELevelState.Won)
         return BranchResult.Win();

      if (level.Global.LevelState == ELevelState.Lost)
         return BranchResult.Lose();

      if (context.TimedOut)
      {
         // AddDiagnostic drops duplicates, so the timeout message appears once even though every
         // later node hits this branch.
         context.AddDiagnostic("Solver timeout reached.");
         return BranchResult.Inconclusive();
      }

      if (remainingDepth <= 0)
         return BranchResult.Inconclusive();

      // The key takes in the remaining depth and the interacted props as well as the level,
      // because the same level with less depth or more used props can give a different result.
      string cacheKey = CacheKey(level, remainingDepth, interactedProps);
      if (context.TryGetCached(cacheKey, out BranchResult cached))
         return cached;

      // Counts only nodes that get past the terminal, timeout, depth and cache checks.
      context.RecordExploredNode();
      SolverChoice[] choices = EnumerateChoices(level, ReachableSafePositions(level))
         .Where(choice => !RepeatsPropChoice(choice, interactedProps))
         .ToArray();
      context.RecordDecisionState(choices.Length);
      // A state with no remaining choice after filtering counts as a loss, and that loss is
      // cached.
      if (choices.Length == 0)
      {
         BranchResult lost = BranchResult.Lose();
         context.Cache(cacheKey, lost);
         return lost;
      }

      BranchResult result = EvaluateChoices(level, remainingDepth, context, choices, interactedProps);
      context.Cache(cacheKey, result);
      return result;
   }

   private static BranchResult EvaluateChoices(
      LevelState level,
      int remainingDepth,
      SolverContext context,
      IReadOnlyList<SolverChoice> choices,
      IReadOnlySet<GridPosition> interactedProps)
   {
      // Each iteration writes only its own slot, so the array needs no lock. Aggregation runs
      // after every slot is filled, in choice order.
      BranchResult[] results = new BranchResult[choices.Count];
      // Branches run sequentially when parallelism is 1 or there is only one choice. Otherwise
      // nested Evaluate calls inside a parallel iteration may themselves fan out again.
      if (context.MaxParallelism == 1 || choices.Count == 1)
      {
         for (int i = 0; i < choices.Count; i++)
            results[i] = EvaluateChoice(level, remainingDepth, context, choices[i], interactedProps);
      }
      else
      {
         Parallel.For(
            0,
            choices.Count,
            new ParallelOptions { MaxDegreeOfParallelism = context.MaxParallelism },
            i => results[i] = EvaluateChoice(level, remainingDepth, context, choices[i], interactedProps));
      }

      // Folds the children from Empty. For example, a child with a win at 2 choices and another
      // with a loss at 1 choice give one win leaf, one loss leaf, MinChoicesToWin 2 and
      // MinChoicesToLoss 1.
      return results.Aggregate(
         BranchResult.Empty,
         (current, result) => current.Add(result, context.RepresentativeTraceLimit));
   }

   private static BranchResult EvaluateChoice(
      LevelState level,
      int remainingDepth,
      SolverContext context,
      SolverChoice choice,
      IReadOnlySet<GridPosition> interactedProps)
   {
      // The child's counts and traces are measured from the next state. WithPrefix then adds one
      // to each path length and puts this choice at the front of each trace.
      LevelState next = ApplyChoice(level, choice);
      BranchResult nested = Evaluate(
         next,
         remainingDepth - 1,
         context,
         AddInteractedProp(interactedProps, choice));
      return nested.WithPrefix(choice);
   }

   private static bool RepeatsPropChoice(SolverChoice choice, IReadOnlySet<GridPosition> interactedProps)
   {
      // Only prop and reactor choices whose target is already in the set are filtered. Leak
      // repairs, remedies and heat shields can repeat.
      return IsPropChoice(choice) &&
             choice.TargetPosition is { } targetPosition &&
             interactedProps.Contains(targetPosition);
   }

   private static IReadOnlySet<GridPosition> AddInteractedProp(
      IReadOnlySet<GridPosition> interactedProps,
      SolverChoice choice)
   {
      // Returns the same set instance when nothing is added. Sets are not modified once passed
      // down, so sibling branches can share one.
      if (!IsPropChoice(choice) || choice.TargetPosition is not { } targetPosition)
         return interactedProps;

      // A fresh copy keeps sibling branches, which may run in parallel, from seeing each other's
      // interactions.
      HashSet<GridPosition> copy = new(interactedProps)
      {
         targetPosition
      };
      return copy;
   }

   private static bool IsPropChoice(SolverChoice choice)
   {
      // ActivateReactor is treated as a prop, so the reactor cannot be activated twice on one
      // path.
      return choice.Kind is ESolverChoiceKind.InteractProp or ESolverChoiceKind.ActivateReactor;
   }

   /// <summary>
   /// Breadth-first flood fill from the robot over MovementDestinations. Unsafe tiles are never
   /// added or expanded, so anything reachable only through them is excluded.
   /// </summary>
   private static IReadOnlySet<GridPosition> ReachableSafePositions(LevelState level)
   {
      HashSet<GridPosition> reachable = new();
      Queue<GridPosition> queue = new();

      // If the robot stands on a tile that is not floor or is unsafe, the set is empty and no
      // choices are offered.
      if (!level.IsFloor(level.Robot.Position) || IsUnsafeForReachability(level, level.Robot.Position))
         return reachable;

      reachable.Add(level.Robot.Position);
      queue.Enqueue(level.Robot.Position);

      while (queue.Count > 0)
      {
         GridPosition current = queue.Dequeue();
         foreach (GridPosition destination in level.MovementDestinations(current))
         {
            if (reachable.Contains(destination) || IsUnsafeForReachability(level, destination))
               continue;

            reachable.Add(destination);
            queue.Enqueue(destination);
         }
      }

      return reachable;
   }

   private static bool IsUnsafeForReachability(LevelState level, GridPosition position)
   {
      SurfaceState surface = level.GetSurface(position);
      // The && binds tighter than ||, so heat immunity waives only the heat test. Electricity and
      // wet-electric danger still apply.
      return surface.Electricity >= Balancing.Current.RobotElectricitySafetyThreshold ||
             surface.IsWetElectricUnsafe() ||
             surface.Heat >= Balancing.Current.RobotHeatSafetyThreshold && level.Robot.HeatImmunitySteps <= 0;
   }

   /// <summary>
   /// Moves the robot straight to the choice position without simulating travel, then lets the
   /// engine perform the action on that copied state.
   /// </summary>
   private static LevelState ApplyChoice(LevelState level, SolverChoice choice)
   {
      LevelState moved = level with
      {
         Robot = level.Robot with { Position = choice.Position }
      };

      SimulationEngine engine = new();
      return choice.Kind switch
      {
         ESolverChoiceKind.InteractProp => engine.InteractProp(moved, choice.TargetPosition!),
         ESolverChoiceKind.ActivateReactor => engine.InteractProp(moved, choice.TargetPosition!),
         ESolverChoiceKind.RepairLeak => engine.InteractLeak(moved, choice.Carrier!.Value, false),
         ESolverChoiceKind.UseLeakRemedy => engine.InteractLeak(moved, choice.Carrier!.Value, true),
         ESolverChoiceKind.ApplyHeatShield => engine.ApplyHeatShield(moved),
         _ => throw new ArgumentOutOfRangeException(nameof(choice), choice.Kind, "Unsupported solver choice.")
      };
   }

   private static bool HasRemedyFor(RobotState robot, ECarrierType carrier)
   {
      // True only when the robot holds at least one neutralizer for that carrier. Any other
      // carrier type gives false.
      return carrier switch
      {
         ECarrierType.Fuel => robot.FuelNeutralizers > 0,
         ECarrierType.Water => robot.WaterNeutralizers > 0,
         ECarrierType.Electricity => robot.ElectricityNeutralizers > 0,
         _ => false
      };
   }

   private static IReadOnlyList<string> Validate(SolverRequest request)
   {
      // Collects every problem instead of stopping at the first. A depth limit of zero and a trace
      // limit of zero both pass.
      List<string> diagnostics = new();
      if (request.DepthLimit < 0) diagnostics.Add("Solver depth limit cannot be negative.");
      if (request.Timeout <= TimeSpan.Zero) diagnostics.Add("Solver timeout must be positive.");
      if (request.MaxParallelism <= 0) diagnostics.Add("Solver max parallelism must be positive.");
      if (request.RepresentativeTraceLimit < 0) diagnostics.Add("Representative trace limit cannot be negative.");
      return diagnostics;
   }

   /// <summary>
   /// A null Min or Max value means the subtree holds no leaf of that kind, which differs from a
   /// path of zero choices.
   /// </summary>
   private sealed record BranchResult(
      long WinLeaves,
      long LoseLeaves,
      long InconclusiveLeaves,
      int? MinChoicesToWin,
      int? MaxChoicesToWin,
      int? MinChoicesToLoss,
      int? MaxChoicesToLoss,
      IReadOnlyList<SolverTrace> WinningTraces,
      IReadOnlyList<SolverTrace> LosingTraces)
   {
      public static BranchResult Empty { get; } = new(
         0,
         0,
         0,
         null,
         null,
         null,
         null,
         Array.Empty<SolverTrace>(),
         Array.Empty<SolverTrace>());

      public static BranchResult Win()
      {
         // A win leaf is zero choices from the current state and carries one empty trace that
         // ancestors extend.
         return new(
            1,
            0,
            0,
            0,
            0,
            null,
            null,
            new[] { new SolverTrace() },
            Array.Empty<SolverTrace>());
      }

      public static BranchResult Lose()
      {
         return new(
            0,
            1,
            0,
            null,
            null,
            0,
            0,
            Array.Empty<SolverTrace>(),
            new[] { new SolverTrace() });
      }

      public static BranchResult Inconclusive()
      {
         // An inconclusive leaf carries no path length and no trace, so it only affects the
         // counts.
         return new(
            0,
            0,
            1,
            null,
            null,
            null,
            null,
            Array.Empty<SolverTrace>(),
            Array.Empty<SolverTrace>());
      }

      public BranchResult WithPrefix(SolverChoice choice)
      {
         // For example, a child win with MinChoicesToWin 0 becomes 1 here, and its empty trace
         // becomes a single-choice trace.
         return new(
            WinLeaves,
            LoseLeaves,
            InconclusiveLeaves,
            IncrementNullable(MinChoicesToWin),
            IncrementNullable(MaxChoicesToWin),
            IncrementNullable(MinChoicesToLoss),
            IncrementNullable(MaxChoicesToLoss),
            WinningTraces.Select(trace => Prefix(trace, choice)).ToArray(),
            LosingTraces.Select(trace => Prefix(trace, choice)).ToArray());
      }

      public BranchResult Add(BranchResult other, int traceLimit)
      {
         // Traces from both sides are merged, sorted by length and cut to traceLimit. A limit of
         // zero keeps none. OrderBy is stable, so traces of equal length keep left-before-right
         // order.
         return new(
            WinLeaves + other.WinLeaves,
            LoseLeaves + other.LoseLeaves,
            InconclusiveLeaves + other.InconclusiveLeaves,
            MinNullable(MinChoicesToWin, other.MinChoicesToWin),
            MaxNullable(MaxChoicesToWin, other.MaxChoicesToWin),
            MinNullable(MinChoicesToLoss, other.MinChoicesToLoss),
            MaxNullable(MaxChoicesToLoss, other.MaxChoicesToLoss),
            WinningTraces.Concat(other.WinningTraces).OrderBy(trace => trace.Choices.Count).Take(traceLimit).ToArray(),
            LosingTraces.Concat(other.LosingTraces).OrderBy(trace => trace.Choices.Count).Take(traceLimit).ToArray());
      }

      private static int? MinNullable(int? a, int? b)
      {
         // Null is treated as absent, so min(null, 3) is 3 rather than null or 0.
         return a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
      }

      private static int? MaxNullable(int? a, int? b)
      {
         return a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);
      }

      private static int? IncrementNullable(int? value)
      {
         return value is null ? null : value + 1;
      }

      private static SolverTrace Prefix(SolverTrace trace, SolverChoice choice)
      {
         return new()
         {
            Choices = new[] { choice }.Concat(trace.Choices).ToArray()
         };
      }
   }

   /// <summary>
   /// Per-Solve shared state. m_Gate guards the cache, diagnostics and counters because branches
   /// may evaluate concurrently. The stopwatch starts when the context is created, so the timeout
   /// covers the whole search.
   /// </summary>
   private sealed class SolverContext
   {
      private readonly Dictionary<string, BranchResult> m_Cache = new();
      private readonly List<string> m_Diagnostics = new();
      private readonly object m_Gate = new();
      private readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();

      public SolverContext(SolverRequest request)
      {
         Request = request;
      }

      public bool TimedOut => m_Stopwatch.Elapsed >= Request.Timeout;
      public long ExploredNodeCount { get; private set; }
      public long CacheHitCount { get; private set; }
      public int MaxParallelism => Request.MaxParallelism;
      public int RepresentativeTraceLimit => Request.RepresentativeTraceLimit;

      private SolverRequest Request { get; }
      private int FirstChoiceCount { get; set; }
      private int m_DecisionStateCount;
      private int m_MaxChoiceCount;
      private long m_TotalChoiceCount;

      public void RecordDecisionState(int choiceCount)
      {
         lock (m_Gate)
         {
            // The root reaches this call before any child, so the first recorded count is the
            // root's choice count. If the root is terminal or cut off, FirstChoiceCount stays 0.
            if (m_DecisionStateCount == 0)
               FirstChoiceCount = choiceCount;

            m_DecisionStateCount++;
            m_TotalChoiceCount += choiceCount;
            m_MaxChoiceCount = Math.Max(m_MaxChoiceCount, choiceCount);
         }
      }

      public bool TryGetCached(string key, out BranchResult result)
      {
         lock (m_Gate)
         {
            // Cache hits are counted separately and do not add to ExploredNodeCount.
            if (m_Cache.TryGetValue(key, out result!))
            {
               CacheHitCount++;
               return true;
            }
         }

         return false;
      }

      public void Cache(string key, BranchResult result)
      {
         // Concurrent branches can compute the same key, and the last write wins.
         lock (m_Gate)
            m_Cache[key] = result;
      }

      public void AddDiagnostic(string diagnostic)
      {
         lock (m_Gate)
         {
            if (!m_Diagnostics.Contains(diagnostic, StringComparer.Ordinal))
               m_Diagnostics.Add(diagnostic);
         }
      }

      public SolverReport ToReport(BranchResult result)
      {
         // Includes inconclusive leaves so that InconclusiveRatio is a fraction of all leaves.
         long leaves = result.WinLeaves + result.LoseLeaves + result.InconclusiveLeaves;
         return new()
         {
            WinLeaves = result.WinLeaves,
            LoseLeaves = result.LoseLeaves,
            InconclusiveLeaves = result.InconclusiveLeaves,
            MinChoicesToWin = result.MinChoicesToWin,
            MaxChoicesToWin = result.MaxChoicesToWin,
            MinChoicesToLoss = result.MinChoicesToLoss,
            MaxChoicesToLoss = result.MaxChoicesToLoss,
            MaxAvailableChoices = m_MaxChoiceCount,
            FirstChoiceCount = FirstChoiceCount,
            AverageAvailableChoices = m_DecisionStateCount == 0 ? 0.0 : (double)m_TotalChoiceCount / m_DecisionStateCount,
            LoseWinRatio = result.WinLeaves == 0 ? result.LoseLeaves : (double)result.LoseLeaves / result.WinLeaves,
            InconclusiveRatio = leaves == 0 ? 0.0 : (double)result.InconclusiveLeaves / leaves,
            ExploredNodeCount = ExploredNodeCount,
            CacheHitCount = CacheHitCount,
            Diagnostics = Diagnostics(),
            ShortestWinningTraces = result.WinningTraces.Take(Request.RepresentativeTraceLimit).ToArray(),
            ShortestLosingTraces = result.LosingTraces.Take(Request.RepresentativeTraceLimit).ToArray()
         };
      }

      public void RecordExploredNode()
      {
         lock (m_Gate)
            ExploredNodeCount++;
      }

      private IReadOnlyList<string> Diagnostics()
      {
         // Returns a copy taken under the lock, so the report is not affected by later additions.
         lock (m_Gate)
            return m_Diagnostics.ToArray();
      }
   }
}
