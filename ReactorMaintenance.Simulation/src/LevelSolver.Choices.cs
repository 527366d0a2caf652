/*
 * Lists the actions the solver can take from one state, and builds the string key under which
 * explored states are cached. EnumerateChoices walks the reachable cells row by row from the top
 * and left to right, so a given state always yields its choices in the same order. Each prop and
 * each leak is offered once, from the first reachable cell in that order that reaches it. CacheKey
 * joins the fields that decide what can still happen, so states with equal keys are treated as
 * one. The records below carry a run's limits, its actions and its results.
 */
using System.Globalization;
using System.Text;

namespace ReactorMaintenance.Simulation;

public sealed partial class LevelSolver
{
   /// <summary>Every action the robot can take from a safe reachable cell: each prop next to it once (a reactor
   /// control only when its reactor is ready), each reachable leak's repair and remedy, and a heat shield.</summary>
   private static IReadOnlyList<SolverChoice> EnumerateChoices(LevelState level, IReadOnlySet<GridPosition> reachable)
   {
      List<SolverChoice> choices = new();
      HashSet<GridPosition> targets = new();
      HashSet<LeakState> leaks = new();
      // The reachable set has no defined order, so sorting it keeps the choice order, and the
      // search order, fixed.
      foreach (GridPosition position in reachable.OrderBy(position => position.Y).ThenBy(position => position.X))
      {
         foreach (GridPosition target in position.NorthSouthEastWestNeighbors().Where(level.InBounds))
         {
            PropState prop = level.GetProp(target);
            // A target is marked as seen only once it qualifies. A prop next to several reachable
            // cells is then acted on from the earliest of them.
            if (!IsChoiceProp(level, target, prop) || !targets.Add(target))
               continue;

            // A reactor control becomes an activation; IsChoiceProp has already limited this to
            // ready reactors.
            ESolverChoiceKind kind = prop.Type == EPropType.ReactorControl ? ESolverChoiceKind.ActivateReactor : ESolverChoiceKind.InteractProp;
            choices.Add(new SolverChoice(kind, position, target, null));
         }

         // leaks.Add drops a leak already offered from an earlier cell. Leaks compare by value, so
         // two leaks with identical fields count as one.
         foreach (LeakState leak in level.ReachableLeaks(position).Where(leaks.Add))
         {
            choices.Add(new SolverChoice(ESolverChoiceKind.RepairLeak, position, leak.AccessPosition, leak.Carrier));
            // The remedy is offered beside the repair only when the robot holds a remedy for that
            // carrier.
            if (HasRemedyFor(level.Robot, leak.Carrier))
               choices.Add(new SolverChoice(ESolverChoiceKind.UseLeakRemedy, position, leak.AccessPosition, leak.Carrier));
         }
      }

      // A heat shield is one choice, made at the robot's own cell, and only when that cell is
      // reachable.
      if (level.Robot.HeatShields > 0 && reachable.Contains(level.Robot.Position))
         choices.Add(new SolverChoice(ESolverChoiceKind.ApplyHeatShield, level.Robot.Position, null, null));

      return choices;
   }

   /// <summary>
   /// Sprinkler valves, fire and empty cells are never acted on. Depleted supplies and controls of
   /// reactors that are not ready are skipped. Every other prop type is a choice.
   /// </summary>
   private static bool IsChoiceProp(LevelState level, GridPosition position, PropState prop) => prop.Type switch
   {
      EPropType.None or EPropType.SprinklerValve or EPropType.Fire => false,
      EPropType.RemedySupply => !prop.Depleted,
      EPropType.ReactorControl => level.Reactors.Any(reactor => reactor.ControlPosition == position && reactor.Ready),
      _ => true
   };

   /// <summary>A key for the parts of a state that decide what can still happen from it.</summary>
   private static string CacheKey(LevelState level, int remainingDepth, IReadOnlySet<GridPosition> interactedProps)
   {
      StringBuilder key = new();
      RobotState robot = level.Robot;
      // Remaining depth is part of the key, so the same state reached with more moves left is
      // cached separately.
      key.Append(remainingDepth).Append('|').Append(level.Global.LevelState).Append('|')
         .Append(robot.Position.X).Append(',').Append(robot.Position.Y).Append(',').Append(robot.HeatShields).Append(',')
         .Append(robot.FuelNeutralizers).Append(',').Append(robot.WaterNeutralizers).Append(',')
         .Append(robot.ElectricityNeutralizers).Append(',').Append(robot.HeatImmunitySteps).Append('|');
      // Props are written in array order without their positions, so keys compare states prop by
      // prop by index. Fields not written here, such as linked positions, do not tell states
      // apart.
      foreach (PropState prop in level.Props)
         key.Append((int)prop.SwitchState).Append((int)prop.DoorState).Append(prop.JunctionMode).Append(prop.Depleted ? 'd' : '-').Append(prop.Active ? 'a' : '-');
      key.Append('|');
      foreach (LeakState leak in level.Leaks)
         key.Append(leak.Carrier).Append(leak.UndergroundPosition.X).Append(',').Append(leak.UndergroundPosition.Y).Append(leak.Repaired ? 'r' : 'o');
      key.Append('|');
      // Each underground cell contributes only its state and structural integrity; Amount and
      // Intensity are left out.
      foreach (UndergroundCell cell in level.Fuel.Concat(level.Water).Concat(level.Electricity))
         key.Append((int)cell.State).Append(cell.StructuralIntegrity).Append(';');
      key.Append('|');
      foreach (SurfaceState surface in level.Surface)
         key.Append(string.Create(CultureInfo.InvariantCulture, $"{surface.Fuel:0.0},{surface.Water:0.0},{surface.Electricity:0.0},{surface.Heat:0.0},{surface.FuelBlockTurns}{surface.WaterBlockTurns}{surface.ElectricityBlockTurns};"));
      key.Append('|');
      // Sorting makes the key independent of the set's iteration order.
      foreach (GridPosition position in interactedProps.OrderBy(position => position.Y).ThenBy(position => position.X))
         key.Append(position.X).Append(',').Append(position.Y).Append(';');
      return key.ToString();
   }
}

/// <summary>The limits of one solver run.</summary>
public sealed record SolverRequest
{
   /// <summary>
   /// These defaults apply to any field a caller leaves unset.
   /// </summary>
   public int DepthLimit { get; init; } = 8;
   public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);
   public int MaxParallelism { get; init; } = 1;
   public int RepresentativeTraceLimit { get; init; } = 2;
}

/// <summary>One action: the cell the robot acts from, the prop or leak it acts on, and the leak's carrier.</summary>
public sealed record SolverChoice(ESolverChoiceKind Kind, GridPosition Position, GridPosition? TargetPosition, ECarrierType? Carrier);

public sealed record SolverTrace
{
   public IReadOnlyList<SolverChoice> Choices { get; init; } = [];
}

public sealed record SolverReport
{
   /// <summary>
   /// Counts of search leaves ending in a win, a loss, or neither. LevelGenerator treats a
   /// candidate level as solvable when WinLeaves is above zero.
   /// </summary>
   public long WinLeaves { get; init; }
   public long LoseLeaves { get; init; }
   public long InconclusiveLeaves { get; init; }
   public int? MinChoicesToWin { get; init; }
   public int? MaxChoicesToWin { get; init; }
   public int? MinChoicesToLoss { get; init; }
   public int? MaxChoicesToLoss { get; init; }
   public int MaxAvailableChoices { get; init; }
   public int FirstChoiceCount { get; init; }
   public double AverageAvailableChoices { get; init; }
   public double LoseWinRatio { get; init; }
   public double InconclusiveRatio { get; init; }
   public long ExploredNodeCount { get; init; }
   public long CacheHitCount { get; init; }
   public IReadOnlyList<string> Diagnostics { get; init; } = [];
   public IReadOnlyList<SolverTrace> ShortestWinningTraces { get; init; } = [];
   public IReadOnlyList<SolverTrace> ShortestLosingTraces { get; init; } = [];
}
