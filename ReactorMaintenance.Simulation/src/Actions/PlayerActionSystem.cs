/*
 * Applies player commands (moving, using props, setting junction ratios, handling leaks and using
 * heat shields) to an immutable LevelState and returns a new state. Each public action first
 * checks through CanAct that the level is neither won nor lost. A guard that fails returns the
 * level with only its status text changed. Actions that pass their guards and count as lengthy are
 * handed to the caller's resolveLengthyAction delegate, which lets the caller advance the rest of
 * the simulation by one step. Moves never call the delegate. Instead, a move runs
 * RobotSafetySystem.ResolveEntry and drops forecasts unless a powered terminal is active.
 */
namespace ReactorMaintenance.Simulation;

internal static class PlayerActionSystem
{
    public static LevelState MoveRobot(LevelState level, GridPosition destination)
    {
        if (!CanAct(level))
        {
            return Refuse(level, "MOVE BLOCKED");
        }

        // Guard failures here and above share one message, so the status text does not tell a
        // finished level apart from a disallowed step.
        if (!level.IsMovementAllowed(level.Robot.Position, destination))
        {
            return Refuse(level, "MOVE BLOCKED");
        }

        // Immunity is spent before the safety check. With 1 step left, the move sets it to 0, so a
        // hot destination still ends the level. At 0 it stays 0.
        var result = level with
        {
            Robot = level.Robot with
            {
                Position = destination,
                HeatImmunitySteps = Math.Max(0, level.Robot.HeatImmunitySteps - 1)
            }
        };

        result = RobotSafetySystem.ResolveEntry(result);
        // Forecasts only survive a move while the level reports active, powered terminal access.
        if (!result.HasActivePoweredTerminalAccess())
        {
            result = result with { Forecasts = [] };
        }

        return result;
    }

    public static LevelState InteractProp(LevelState level, GridPosition targetPosition, Func<LevelState, LevelState> resolveLengthyAction)
    {
        if (!CanAct(level))
        {
            return Refuse(level, "NO CONTROL");
        }

        // The target must be exactly one orthogonal step away. The robot's own cell (distance 0)
        // and diagonal cells (distance 2) are refused.
        if (!level.InBounds(targetPosition) || level.Robot.Position.ManhattanDistance(targetPosition) != 1)
        {
            return Refuse(level, "PROP OUT OF REACH");
        }

        var prop = level.GetProp(targetPosition);
        if (prop.Type == EPropType.None)
        {
            return Refuse(level, "NO PROP");
        }

        var result = prop.Type switch
        {
            EPropType.Flow or EPropType.IsolationValve or EPropType.Consumer => ToggleProp(level, targetPosition, prop),
            EPropType.SprinklerControl => ToggleProp(level, targetPosition, prop),
            EPropType.Junction => CycleJunctionMode(level, targetPosition, prop),
            EPropType.Door => ToggleDoor(level, targetPosition, prop),
            EPropType.AllSeeingEyeTerminal => ActivateTerminal(level, targetPosition, prop),
            EPropType.RemedySupply => PickUpRemedy(level, targetPosition, prop),
            EPropType.ReactorControl => ActivateReactorControl(level, targetPosition, resolveLengthyAction),
            _ => Refuse(level, "PROP NOT INTERACTIVE")
        };
        // Sprinkler valves and fire reach the default refusal and are not resolved. Reactor
        // controls are excluded because ActivateReactorControl calls the delegate itself, so the
        // step is not resolved twice.
        var isLengthy = prop.Type is not (EPropType.SprinklerValve or EPropType.Fire);
        return isLengthy && prop.Type != EPropType.ReactorControl
            ? resolveLengthyAction(result)
            : result;
    }

    public static LevelState ConfigureJunction(LevelState level, GridPosition targetPosition, int junctionMode, Func<LevelState, LevelState> resolveLengthyAction)
    {
        if (!CanAct(level))
        {
            return Refuse(level, "NO CONTROL");
        }

        if (!level.InBounds(targetPosition) || level.Robot.Position.ManhattanDistance(targetPosition) != 1)
        {
            return Refuse(level, "PROP OUT OF REACH");
        }

        var prop = level.GetProp(targetPosition);
        if (prop.Type != EPropType.Junction)
        {
            return Refuse(level, "NO JUNCTION");
        }

        // When no analysed junction matches the target, the branch count is 0 and the presets come
        // from JunctionRatios(0).
        var flow = JunctionFlowAnalyzer.Analyze(level).FirstOrDefault(junction => junction.Position == targetPosition);
        var branchCount = flow?.OutgoingBranches.Count ?? 0;
        var presets = Balancing.Current.JunctionRatios(branchCount);
        // The mode must index into the presets. For example, with 3 presets only 0, 1 and 2 are
        // accepted.
        if (junctionMode < 0 || junctionMode >= presets.Count)
        {
            return Refuse(level, "INVALID JUNCTION RATIO");
        }

        // Re-selecting the current ratio is refused, so it costs no lengthy step.
        if (junctionMode == prop.JunctionMode)
        {
            return Refuse(level, "JUNCTION RATIO UNCHANGED");
        }

        var result = level.SetProp(targetPosition, prop with { JunctionMode = junctionMode });
        return resolveLengthyAction(result);
    }

    public static LevelState InteractLeak(LevelState level, ECarrierType carrier, bool useRemedy, Func<LevelState, LevelState> resolveLengthyAction)
    {
        return InteractLeak(level, carrier, useRemedy, null, resolveLengthyAction);
    }

    /// <summary>
    /// A null targetPosition accepts any reachable leak of the carrier. Otherwise the leak's access
    /// position or its underground position must equal the target.
    /// </summary>
    public static LevelState InteractLeak(LevelState level, ECarrierType carrier, bool useRemedy, GridPosition? targetPosition, Func<LevelState, LevelState> resolveLengthyAction)
    {
        if (!CanAct(level))
        {
            return Refuse(level, "NO CONTROL");
        }

        var reachableLeaks = level.ReachableLeaks(level.Robot.Position).ToHashSet();
        // The first leak in list order that passes the match wins, and its index is later used to
        // replace that entry.
        var leakIndex = level.Leaks.ToList().FindIndex(leak => IsMatchingReachableLeak(reachableLeaks, leak, carrier, targetPosition));
        if (leakIndex < 0)
        {
            return Refuse(level, "NO REACHABLE LEAK");
        }

        var leak = level.Leaks[leakIndex];
        var result = useRemedy
            ? ApplyElementRemedy(level, leak)
            : RepairLeak(level, leakIndex, leak);
        // When a remedy attempt leaves the robot record equal to the original, as the NO REMEDY
        // refusal does, the step is not resolved. Repairs are always resolved.
        return useRemedy && result.Robot == level.Robot ? result : resolveLengthyAction(result);
    }

    public static LevelState ApplyHeatShield(LevelState level, Func<LevelState, LevelState> resolveLengthyAction)
    {
        if (!CanAct(level) || level.Robot.HeatShields <= 0)
        {
            return Refuse(level, "NO HEAT SHIELD");
        }

        // One shield is spent and immunity is set to HeatShieldSteps, replacing any steps left
        // rather than adding to them.
        var result = level with
        {
            Robot = level.Robot.Spend(ERemedyType.HeatShield) with
            {
                HeatImmunitySteps = Balancing.Current.HeatShieldSteps
            }
        };
        return resolveLengthyAction(result);
    }

    private static LevelState ToggleProp(LevelState level, GridPosition position, PropState prop)
    {
        // Only Enabled turns into Disabled. Every other switch state becomes Enabled.
        var nextSwitch = prop.SwitchState == EPropSwitchState.Enabled ? EPropSwitchState.Disabled : EPropSwitchState.Enabled;
        return level.SetProp(position, prop with { SwitchState = nextSwitch });
    }

    private static bool IsMatchingReachableLeak(IReadOnlySet<LeakState> reachableLeaks, LeakState leak, ECarrierType carrier, GridPosition? targetPosition)
    {
        // Reachability is checked by record equality against the set built from ReachableLeaks.
        return reachableLeaks.Contains(leak)
            && leak.Carrier == carrier
            && (targetPosition is null || leak.AccessPosition == targetPosition || leak.UndergroundPosition == targetPosition);
    }

    private static LevelState ToggleDoor(LevelState level, GridPosition position, PropState prop)
    {
        // An unpowered door keeps its state and only reports the reason. InteractProp still
        // resolves this as a lengthy step.
        if (!level.IsPowered(position))
        {
            return level with { Global = level.Global with { Status = "DOOR UNPOWERED" } };
        }

        var nextState = prop.DoorState == EDoorState.Open ? EDoorState.Closed : EDoorState.Open;
        return level.SetProp(position, prop with { DoorState = nextState });
    }

    private static LevelState ActivateTerminal(LevelState level, GridPosition position, PropState prop)
    {
        // Interacting with an unpowered terminal also clears its Active flag, so it does not stay
        // active after losing power.
        if (!level.IsPowered(position))
        {
            return level.SetProp(position, prop with { Active = false }) with
            {
                Global = level.Global with { Status = "TERMINAL UNPOWERED" }
            };
        }

        return level.SetProp(position, prop with { Active = true }) with
        {
            Global = level.Global with { Status = "ALL-SEEING-EYE AVAILABLE" }
        };
    }

    private static LevelState PickUpRemedy(LevelState level, GridPosition position, PropState prop)
    {
        // A depleted supply or a full slot leaves the level unchanged. For example, with a
        // capacity of 3 and 3 already held, nothing is picked up.
        if (prop.Depleted || level.Robot.Count(prop.RemedyType) >= Balancing.Current.InventoryCapacityPerRemedy)
        {
            return level;
        }

        return level.SetProp(position, prop with { Depleted = true }) with
        {
            Robot = level.Robot.Add(prop.RemedyType, 1)
        };
    }

    private static LevelState ActivateReactorControl(LevelState level, GridPosition position, Func<LevelState, LevelState> resolveLengthyAction)
    {
        // Without a matching control, Activate only sets a refusal status, which is returned
        // unresolved. With one, the result is resolved even when Activate refused because the
        // reactor was not ready.
        if (!level.Reactors.Any(reactor => reactor.ControlPosition == position))
        {
            return ReactorSystem.Activate(level, position);
        }

        var afterActivation = ReactorSystem.Activate(level, position);
        return resolveLengthyAction(afterActivation);
    }

    private static LevelState RepairLeak(LevelState level, int leakIndex, LeakState leak)
    {
        // The leak array is copied before the repaired entry is written, so the incoming state's
        // array is left unmodified.
        var leaks = level.Leaks.ToArray();
        leaks[leakIndex] = leak with { Repaired = true };
        // A repair restores the underground cell to Intact at full structural integrity and marks
        // the leak repaired.
        return level.SetUnderground(leak.UndergroundPosition, leak.Carrier, level.GetUnderground(leak.UndergroundPosition, leak.Carrier) with
        {
            State = EUndergroundState.Intact,
            StructuralIntegrity = Balancing.Current.MaxStructuralIntegrity
        }) with
        {
            Leaks = leaks
        };
    }

    private static LevelState ApplyElementRemedy(LevelState level, LeakState leak)
    {
        // Each carrier has its own neutralizer. Any other carrier value throws instead of picking
        // a remedy.
        var remedyType = leak.Carrier switch
        {
            ECarrierType.Fuel => ERemedyType.FuelNeutralizer,
            ECarrierType.Water => ERemedyType.WaterNeutralizer,
            ECarrierType.Electricity => ERemedyType.ElectricityNeutralizer,
            _ => throw new ArgumentOutOfRangeException(nameof(leak), leak.Carrier, "Unsupported leak carrier.")
        };
        if (level.Robot.Count(remedyType) <= 0)
        {
            return Refuse(level, "NO REMEDY");
        }

        // A remedy only clears that carrier from the surface cell at the access position. The leak
        // stays unrepaired and the underground cell is untouched.
        var cleaned = SurfaceCarrierMath.RemoveCarrier(level.GetSurface(leak.AccessPosition), leak.Carrier);
        return level.SetSurface(leak.AccessPosition, cleaned) with
        {
            Robot = level.Robot.Spend(remedyType)
        };
    }

    private static LevelState CycleJunctionMode(LevelState level, GridPosition position, PropState prop)
    {
        var flow = JunctionFlowAnalyzer.Analyze(level).FirstOrDefault(junction => junction.Position == position);
        // When no analysed junction matches, two outgoing branches are assumed.
        var branchCount = flow?.OutgoingBranches.Count ?? 2;

        var presets = Balancing.Current.JunctionRatios(branchCount);
        if (presets.Count == 0)
        {
            return level;
        }

        // Modes wrap around. With 3 presets, mode 2 becomes 0.
        var nextMode = (prop.JunctionMode + 1) % presets.Count;
        return level.SetProp(position, prop with { JunctionMode = nextMode });
    }

    private static bool CanAct(LevelState level)
    {
        return level.Global.LevelState is not (ELevelState.Won or ELevelState.Lost);
    }

    /// <summary>
    /// Only the status text changes. Robot, props and level state stay as they were.
    /// </summary>
    private static LevelState Refuse(LevelState level, string message)
    {
        return level with
        {
            Global = level.Global with { Status = message }
        };
    }
}
