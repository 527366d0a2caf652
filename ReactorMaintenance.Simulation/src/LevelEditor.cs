/*
 * Editor operations on a LevelState, where each call returns an updated level and leaves the
 * caller's value as it was. An invalid target gives back the level it was given: plain edits
 * return it silently, and the Try methods wrap it in a result with a reason. Drag moves run
 * through TryMoveOccupant. It checks the bounds, works out which occupant is being dragged, then
 * hands off to a helper for the robot, a prop, a leak's underground cell or a leak's access face.
 * Apply maps one tool command to one cell edit. Leak and reactor edits also update the underground
 * cells and the reactor list, so those records stay in step with what is on the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

public static partial class LevelEditor
{
    /// <summary>
    /// Drags whatever sits on top at the source and drops the failure reason. On failure the result
    /// is the unchanged input level, so callers cannot tell a rejected move from a no-op.
    /// </summary>
    public static LevelState MoveOccupant(LevelState level, GridPosition source, GridPosition destination)
    {
        return TryMoveOccupant(level, source, destination).Level;
    }

    /// <summary>
    /// Same as the overload above, but moves the occupant named by sourceKind instead of the
    /// topmost one, so a prop under a leak face can still be dragged.
    /// </summary>
    public static LevelState MoveOccupant(LevelState level, GridPosition source, GridPosition destination, EEditorDragSourceKind sourceKind)
    {
        return TryMoveOccupant(level, source, destination, sourceKind).Level;
    }

    /// <summary>
    /// Resets the carrier's underground cell to a default UndergroundCell. It also drops every leak
    /// of that carrier rooted at this cell, repaired or not. Leaks of other carriers on the same
    /// cell are kept.
    /// </summary>
    public static EditResult TryDeleteUnderground(LevelState level, GridPosition position, ECarrierType carrier)
    {
        if (!level.InBounds(position))
        {
            return EditResult.Failed(level, "Delete target is outside the level.");
        }

        // Nothing to delete, so the level is returned unchanged with a reason instead of producing
        // an identical copy.
        if (!level.GetUnderground(position, carrier).IsPresent)
        {
            return EditResult.Failed(level, $"{carrier} underground is already empty.");
        }

        // Leaks are filtered in the same expression so that no leak is left pointing at an
        // underground cell that no longer exists.
        var next = level.SetUnderground(position, carrier, new UndergroundCell()) with
        {
            Leaks = level.Leaks.Where(leak => leak.Carrier != carrier || leak.UndergroundPosition != position).ToArray()
        };
        return EditResult.Succeeded(next);
    }

    /// <summary>
    /// Clears the prop on the cell. It then removes any reactor records and prop links that
    /// referred to the deleted prop, so no other record points at an empty cell.
    /// </summary>
    public static EditResult TryDeleteProp(LevelState level, GridPosition position)
    {
        if (!level.InBounds(position))
        {
            return EditResult.Failed(level, "Delete target is outside the level.");
        }

        var prop = level.GetProp(position);
        if (prop.Type == EPropType.None)
        {
            return EditResult.Failed(level, "No prop exists at this cell.");
        }

        var next = level.SetProp(position, new PropState());
        // A reactor is kept only if it matches neither the cell nor the id. Example: deleting a
        // control with ReactorId 2 at (3,4) removes a reactor {Id 2, control (5,5)} and also a
        // reactor {Id 1, control (3,4)}.
        if (prop.Type == EPropType.ReactorControl)
        {
            next = next with
            {
                Reactors = next.Reactors
                    .Where(reactor => reactor.ControlPosition != position && reactor.ReactorId != prop.ReactorId)
                    .ToArray()
            };
        }

        // Nulls LinkedPosition on every prop that targets this cell, such as a sprinkler control
        // linked to a deleted valve.
        if (prop.Type == EPropType.SprinklerValve || prop.LinkedPosition is not null)
        {
            next = ClearPropLinksTo(next, position);
        }

        return EditResult.Succeeded(next);
    }

    /// <summary>
    /// Finds the first unrepaired leak of this carrier whose underground cell or access face is on
    /// the clicked cell, so either end of the leak can be clicked.
    /// </summary>
    public static EditResult TryDeleteLeak(LevelState level, GridPosition position, ECarrierType carrier)
    {
        if (!level.InBounds(position))
        {
            return EditResult.Failed(level, "Delete target is outside the level.");
        }

        var leak = level.Leaks.FirstOrDefault(candidate =>
            !candidate.Repaired
            && candidate.Carrier == carrier
            && (candidate.UndergroundPosition == position || candidate.AccessPosition == position));
        if (leak is null)
        {
            return EditResult.Failed(level, $"No {carrier} leak starts or exits here.");
        }

        var next = ClearLeak(level, leak);
        // Electricity keeps its underground cell, with its integrity and other fields, and only
        // goes back to Intact. Fuel and water cells are reset to default, because for those
        // carriers the leak itself is what creates the cell.
        next = next.SetUnderground(leak.UndergroundPosition, carrier, carrier == ECarrierType.Electricity
            ? level.GetUnderground(leak.UndergroundPosition, carrier) with { State = EUndergroundState.Intact }
            : new UndergroundCell());
        return EditResult.Succeeded(next);
    }

    /// <summary>
    /// Picks the drag kind from the topmost occupant at the source cell.
    /// </summary>
    public static MoveOccupantResult TryMoveOccupant(LevelState level, GridPosition source, GridPosition destination)
        => TryMoveOccupant(level, source, destination, TopmostDragSourceKind(level, source));

    /// <summary>
    /// Checks the source bounds, then the destination bounds, then that the cells differ. Only
    /// after that does it dispatch, so the helpers can assume two distinct in-bounds cells.
    /// </summary>
    public static MoveOccupantResult TryMoveOccupant(LevelState level, GridPosition source, GridPosition destination, EEditorDragSourceKind sourceKind)
    {
        if (!level.InBounds(source))
        {
            return MoveOccupantResult.Failed(level, "Drag start is outside the level.");
        }

        if (!level.InBounds(destination))
        {
            return MoveOccupantResult.Failed(level, "Drop target is outside the level.");
        }

        if (source == destination)
        {
            return MoveOccupantResult.Failed(level, "Drop target is the same cell.");
        }

        // The robot branch must check that the robot really stands at the source, because a caller
        // can pass Robot explicitly. The other helpers look up their own occupant and fail if it
        // is absent. None, or any other kind, fails here.
        return sourceKind switch
        {
            EEditorDragSourceKind.Robot => level.Robot.Position == source
                ? TryMoveRobot(level, destination)
                : MoveOccupantResult.Failed(level, "No robot starts here."),
            EEditorDragSourceKind.Prop => TryMoveProp(level, source, destination),
            EEditorDragSourceKind.LeakUnderground => TryMoveLeakUnderground(level, source, destination),
            EEditorDragSourceKind.LeakAccess => TryMoveLeakAccess(level, source, destination),
            _ => MoveOccupantResult.Failed(level, "No movable robot, prop, source, or leak starts here.")
        };
    }

    /// <summary>
    /// Chooses what a drag from this cell grabs, in this order: robot, leak access face, leak
    /// underground cell, then prop. Only unrepaired leaks count. Fuel and water leaks have equal
    /// access and underground cells, so they always report LeakAccess.
    /// </summary>
    public static EEditorDragSourceKind TopmostDragSourceKind(LevelState level, GridPosition source)
    {
        if (!level.InBounds(source))
        {
            return EEditorDragSourceKind.None;
        }

        if (level.Robot.Position == source)
        {
            return EEditorDragSourceKind.Robot;
        }

        if (level.Leaks.Any(leak => !leak.Repaired && leak.AccessPosition == source))
        {
            return EEditorDragSourceKind.LeakAccess;
        }

        if (level.Leaks.Any(leak => !leak.Repaired && leak.UndergroundPosition == source))
        {
            return EEditorDragSourceKind.LeakUnderground;
        }

        return level.GetProp(source).Type != EPropType.None ? EEditorDragSourceKind.Prop : EEditorDragSourceKind.None;
    }

    /// <summary>
    /// Fails early on an empty cell, then moves the prop it found.
    /// </summary>
    private static MoveOccupantResult TryMoveProp(LevelState level, GridPosition source, GridPosition destination)
    {
        var prop = level.GetProp(source);
        if (prop.Type == EPropType.None)
        {
            return MoveOccupantResult.Failed(level, "No prop starts here.");
        }

        return TryMoveProp(level, source, destination, prop);
    }

    /// <summary>
    /// Only the terrain is checked: the robot may land on a cell holding a prop or a leak.
    /// </summary>
    private static MoveOccupantResult TryMoveRobot(LevelState level, GridPosition destination)
    {
        if (!level.IsFloor(destination))
        {
            return MoveOccupantResult.Failed(level, "Robot destination must be a floor cell.");
        }

        return MoveOccupantResult.Succeeded(level with
        {
            Robot = level.Robot with { Position = destination }
        });
    }

    /// <summary>
    /// Works on a copy of the props array. It maps every grid position to its array slot through
    /// level.Index. If no link pointed at the position, the original level instance is returned.
    /// </summary>
    private static LevelState ClearPropLinksTo(LevelState level, GridPosition position)
    {
        var props = level.Props.ToArray();
        var changed = false;
        foreach (var candidate in LevelTraversal.AllPositions(level))
        {
            var index = level.Index(candidate);
            if (props[index].LinkedPosition != position)
            {
                continue;
            }

            props[index] = props[index] with { LinkedPosition = null };
            changed = true;
        }

        return changed ? level with { Props = props } : level;
    }

    /// <summary>
    /// Sprinkler valves follow their own rules. Every other prop needs an empty floor cell at the
    /// destination. Doors and reactor controls also carry the state tied to them: the door's
    /// electricity cell and the reactor's control position.
    /// </summary>
    private static MoveOccupantResult TryMoveProp(LevelState level, GridPosition source, GridPosition destination, PropState prop)
    {
        if (prop.Type == EPropType.SprinklerValve)
        {
            return TryMoveSprinklerValve(level, source, destination, prop);
        }

        if (!level.IsFloor(destination))
        {
            return MoveOccupantResult.Failed(level, "Prop destination must be a floor cell.");
        }

        var occupant = level.GetProp(destination);
        if (occupant.Type != EPropType.None)
        {
            return MoveOccupantResult.Failed(level, "Prop destination is already occupied.");
        }

        // The source is cleared before the destination is written. Because the two cells are known
        // to differ, the prop ends up in exactly one place.
        var next = level.SetProp(source, new PropState()).SetProp(destination, prop);
        if (prop.Type == EPropType.Door)
        {
            // The electricity underground moves with the door. The destination gets a fresh intact
            // cell at full integrity, which replaces any electricity cell already there, and the
            // source cell is reset to default.
            next = SetUnderground(next, destination, ECarrierType.Electricity)
                .SetUnderground(source, ECarrierType.Electricity, new UndergroundCell());
            return MoveOccupantResult.Succeeded(next);
        }

        if (prop.Type != EPropType.ReactorControl)
        {
            return MoveOccupantResult.Succeeded(next);
        }

        // Repoints every reactor whose control was at the source. The prop keeps its ReactorId, so
        // id and position stay matched.
        next = next with
        {
            Reactors = next.Reactors
                .Select(reactor => reactor.ControlPosition == source
                    ? reactor with { ControlPosition = destination }
                    : reactor)
                .ToArray()
        };
        return MoveOccupantResult.Succeeded(next);
    }

    /// <summary>
    /// Moves a leak's underground end. A fuel or water leak moves as a whole onto a floor cell. An
    /// electricity leak leaves its old cell intact and is rebuilt at the destination, with a new
    /// access face chosen by BestElectricityLeakAccess.
    /// </summary>
    private static MoveOccupantResult TryMoveLeakUnderground(LevelState level, GridPosition source, GridPosition destination)
    {
        var leak = level.Leaks.FirstOrDefault(leak => !leak.Repaired && leak.UndergroundPosition == source);
        if (leak is null)
        {
            return MoveOccupantResult.Failed(level, "No leak source starts here.");
        }

        // For these carriers the leak and its access are one floor cell. The old cell is reset and
        // SetLeak rebuilds both ends on the destination.
        if (leak.Carrier is ECarrierType.Fuel or ECarrierType.Water)
        {
            if (!level.IsFloor(destination))
            {
                return MoveOccupantResult.Failed(level, "Fuel and water leak sources must move to a floor cell.");
            }

            var cleared = ClearLeak(level, leak);
            cleared = cleared.SetUnderground(leak.UndergroundPosition, leak.Carrier, new UndergroundCell());
            return MoveOccupantResult.Succeeded(SetLeak(cleared, destination, destination, leak.Carrier));
        }

        if (leak.Carrier != ECarrierType.Electricity)
        {
            return MoveOccupantResult.Failed(level, "Unsupported leak carrier.");
        }

        if (!IsValidElectricityLeakSource(level, destination))
        {
            return MoveOccupantResult.Failed(level, "Electric leak source must be a wall cell with electricity underground and an adjacent floor access face.");
        }

        // The old cell is read before the leak is removed, so its integrity and other fields
        // survive while only its State goes back to Intact.
        var underground = level.GetUnderground(leak.UndergroundPosition, leak.Carrier);
        var next = ClearLeak(level, leak)
            .SetUnderground(leak.UndergroundPosition, leak.Carrier, underground with
            {
                State = EUndergroundState.Intact
            });
        // The previous access and underground positions are passed as hints for choosing the new
        // access face.
        return MoveOccupantResult.Succeeded(SetLeak(next, destination, BestElectricityLeakAccess(next, destination, leak.AccessPosition, leak.UndergroundPosition), leak.Carrier));
    }

    /// <summary>
    /// Moves a leak's access face. Fuel and water leaks move whole, just as in
    /// TryMoveLeakUnderground. An electricity leak keeps its underground cell, and the new face
    /// must be a floor cell orthogonally next to it.
    /// </summary>
    private static MoveOccupantResult TryMoveLeakAccess(LevelState level, GridPosition source, GridPosition destination)
    {
        var leak = level.Leaks.FirstOrDefault(leak => !leak.Repaired && leak.AccessPosition == source);
        if (leak is null)
        {
            return MoveOccupantResult.Failed(level, "No leak access face starts here.");
        }

        if (leak.Carrier is ECarrierType.Fuel or ECarrierType.Water)
        {
            if (!level.IsFloor(destination))
            {
                return MoveOccupantResult.Failed(level, "Fuel and water leak access faces must move to a floor cell.");
            }

            var cleared = ClearLeak(level, leak);
            cleared = cleared.SetUnderground(leak.UndergroundPosition, leak.Carrier, new UndergroundCell());
            return MoveOccupantResult.Succeeded(SetLeak(cleared, destination, destination, leak.Carrier));
        }

        if (leak.Carrier != ECarrierType.Electricity)
        {
            return MoveOccupantResult.Failed(level, "Unsupported leak carrier.");
        }

        var underground = leak.UndergroundPosition;
        // Manhattan distance 1 means orthogonal neighbours only. With the underground cell at
        // (4,4), a drop on (4,5) is accepted and a drop on (5,5), at distance 2, is rejected.
        if (!level.IsFloor(destination) || underground.ManhattanDistance(destination) != 1)
        {
            return MoveOccupantResult.Failed(level, "Electric leak access face must be an adjacent floor cell.");
        }

        // SetLeak rewrites the underground cell as Leaking at the leak threshold integrity, so any
        // integrity edited since then is replaced.
        return MoveOccupantResult.Succeeded(SetLeak(ClearLeak(level, leak), underground, destination, leak.Carrier));
    }

    /// <summary>
    /// Removes every leak entry that compares unequal-false to the given one. The underground cells
    /// are left alone, so each caller resets or restores them itself.
    /// </summary>
    private static LevelState ClearLeak(LevelState level, LeakState leak)
    {
        return level with
        {
            Leaks = level.Leaks.Where(candidate => candidate != leak).ToArray()
        };
    }

    /// <summary>
    /// Applies one tool to one cell. An out-of-bounds cell, or a tool that does not fit the cell,
    /// returns the level unchanged.
    /// </summary>
    public static LevelState Apply(LevelState level, GridPosition position, EditorToolCommand command)
    {
        if (!level.InBounds(position))
        {
            return level;
        }

        // Heat and SurfaceHazard add 1.0 on each application with no cap here. RequiredConsumers
        // ignores the position. The Robot tool only moves onto floor cells.
        return command.Tool switch
        {
            EEditorTool.Cursor => level,
            EEditorTool.Floor => level.SetTerrain(position, ECellTerrain.Floor),
            EEditorTool.Wall => level.SetTerrain(position, ECellTerrain.Wall),
            EEditorTool.Underground => SetUnderground(level, position, command.Carrier),
            EEditorTool.Flow => SetCarrierProp(level, position, EPropType.Flow, command.Carrier),
            EEditorTool.IsolationValve => SetCarrierProp(level, position, EPropType.IsolationValve, command.Carrier),
            EEditorTool.Consumer => SetFloorProp(level, position, new PropState { Type = EPropType.Consumer, SwitchState = EPropSwitchState.Enabled }),
            EEditorTool.Junction => SetFloorProp(level, position, new PropState { Type = EPropType.Junction }),
            EEditorTool.Door => ToggleOrSetDoor(level, position),
            EEditorTool.AllSeeingEyeTerminal => SetFloorProp(level, position, new PropState { Type = EPropType.AllSeeingEyeTerminal }),
            EEditorTool.SprinklerControl => SetSprinklerControl(level, position),
            EEditorTool.SprinklerValve => SetSprinklerValve(level, position),
            EEditorTool.RemedySupply => SetFloorProp(level, position, new PropState { Type = EPropType.RemedySupply, RemedyType = command.RemedyType }),
            EEditorTool.ReactorControl => SetReactorControl(level, position),
            EEditorTool.Leak => SetLeak(level, position, command.Carrier),
            EEditorTool.SurfaceHazard => AddSurfaceHazard(level, position, command.Carrier),
            EEditorTool.Heat => level.SetSurface(position, level.GetSurface(position) with { Heat = level.GetSurface(position).Heat + 1.0f }),
            EEditorTool.Fire => SetFloorProp(level, position, new PropState { Type = EPropType.Fire }),
            EEditorTool.PropState => TogglePropState(level, position),
            EEditorTool.Robot => level.IsFloor(position) ? level with { Robot = level.Robot with { Position = position } } : level,
            EEditorTool.RequiredConsumers => SetRequiredConsumers(level, command.Carrier, command.RequiredConsumers),
            EEditorTool.StructuralIntegrity => SetStructuralIntegrity(level, position, command.Carrier, command.StructuralIntegrity),
            _ => level
        };
    }

    /// <summary>
    /// Clamps the value into 0 to MaxStructuralIntegrity. With a maximum of 100, an input of 150
    /// becomes 100 and -5 becomes 0. A cell with no underground of that carrier is left untouched.
    /// </summary>
    public static LevelState SetStructuralIntegrity(LevelState level, GridPosition position, ECarrierType carrier, int structuralIntegrity)
    {
        if (!level.InBounds(position))
        {
            return level;
        }

        var underground = level.GetUnderground(position, carrier);
        if (!underground.IsPresent)
        {
            return level;
        }

        var clamped = Math.Clamp(structuralIntegrity, 0, Balancing.Current.MaxStructuralIntegrity);
        return level.SetUnderground(position, carrier, underground with { StructuralIntegrity = clamped });
    }

    /// <summary>
    /// Steps the carrier's required count up by one and wraps it to 0 after the number of consumer
    /// props. With 3 consumers the values run 0, 1, 2, 3, 0.
    /// </summary>
    public static LevelState CycleRequiredConsumers(LevelState level, ECarrierType carrier)
    {
        var available = CountConsumers(level);
        return carrier switch
        {
            ECarrierType.Fuel => level with { RequiredFuelConsumers = NextRequiredCount(level.RequiredFuelConsumers, available) },
            ECarrierType.Water => level with { RequiredWaterConsumers = NextRequiredCount(level.RequiredWaterConsumers, available) },
            ECarrierType.Electricity => level with { RequiredElectricityConsumers = NextRequiredCount(level.RequiredElectricityConsumers, available) },
            _ => level
        };
    }

    /// <summary>
    /// A value already above the available count also wraps to 0. For example, current 5 with 2
    /// consumers gives 0.
    /// </summary>
    private static int NextRequiredCount(int current, int available)
    {
        return current >= available ? 0 : current + 1;
    }

    /// <summary>
    /// Clamps to 0 through the consumer count. For example, 7 with 4 consumers becomes 4.
    /// </summary>
    public static LevelState SetRequiredConsumers(LevelState level, ECarrierType carrier, int requiredConsumers)
    {
        var available = CountConsumers(level);
        var clamped = Math.Clamp(requiredConsumers, 0, available);
        return carrier switch
        {
            ECarrierType.Fuel => level with { RequiredFuelConsumers = clamped },
            ECarrierType.Water => level with { RequiredWaterConsumers = clamped },
            ECarrierType.Electricity => level with { RequiredElectricityConsumers = clamped },
            _ => level
        };
    }

    /// <summary>
    /// Counts consumer props of every carrier, so all three required counts share the same upper
    /// bound.
    /// </summary>
    private static int CountConsumers(LevelState level)
    {
        return level.Props.Count(prop => prop.Type == EPropType.Consumer);
    }

    /// <summary>
    /// Places or replaces a leak. The underground cell must be in bounds and the access cell must
    /// be floor. A fuel or water leak must use one cell for both ends. An electricity leak needs
    /// its access face at Manhattan distance 1.
    /// </summary>
    public static LevelState SetLeak(LevelState level, GridPosition undergroundPosition, GridPosition accessPosition, ECarrierType carrier)
    {
        if (!level.InBounds(undergroundPosition) || !level.IsFloor(accessPosition))
        {
            return level;
        }

        if (carrier is ECarrierType.Fuel or ECarrierType.Water && (undergroundPosition != accessPosition || !level.IsFloor(accessPosition)))
        {
            return level;
        }

        if (carrier == ECarrierType.Electricity && undergroundPosition.ManhattanDistance(accessPosition) != 1)
        {
            return level;
        }

        // The whole underground cell is replaced with a Leaking cell at the leak threshold
        // integrity, so any earlier integrity on it is lost.
        var withUnderground = level.SetUnderground(undergroundPosition, carrier, new UndergroundCell
        {
            State = EUndergroundState.Leaking,
            StructuralIntegrity = Balancing.Current.StructuralIntegrityLeakThreshold
        });

        // Drops any earlier leak of this carrier on the same underground cell, repaired or not,
        // and appends the new one. This keeps at most one leak per carrier per cell.
        return withUnderground with
        {
            Leaks = new List<LeakState>(withUnderground.Leaks.Where(leak => leak.UndergroundPosition != undergroundPosition || leak.Carrier != carrier))
            {
                new LeakState { Carrier = carrier, UndergroundPosition = undergroundPosition, AccessPosition = accessPosition }
            }
        };
    }

    /// <summary>
    /// Writes an intact cell at full integrity. This overwrites a Leaking cell too, but leaves the
    /// Leaks list as it is.
    /// </summary>
    private static LevelState SetUnderground(LevelState level, GridPosition position, ECarrierType carrier)
    {
        return level.SetUnderground(position, carrier, new UndergroundCell
        {
            State = EUndergroundState.Intact,
            StructuralIntegrity = Balancing.Current.MaxStructuralIntegrity
        });
    }

    /// <summary>
    /// Carrier props start Enabled and are placed only on floor cells.
    /// </summary>
    private static LevelState SetCarrierProp(LevelState level, GridPosition position, EPropType type, ECarrierType carrier)
    {
        return SetFloorProp(level, position, new PropState { Type = type, Carrier = carrier, SwitchState = EPropSwitchState.Enabled });
    }

    /// <summary>
    /// Adds one unit of the carrier's surface amount. Any other carrier leaves the level unchanged.
    /// </summary>
    private static LevelState AddSurfaceHazard(LevelState level, GridPosition position, ECarrierType carrier)
    {
        var surface = level.GetSurface(position);
        return carrier switch
        {
            ECarrierType.Fuel => level.SetSurface(position, surface with { Fuel = surface.Fuel + 1.0f }),
            ECarrierType.Water => level.SetSurface(position, surface with { Water = surface.Water + 1.0f }),
            ECarrierType.Electricity => level.SetSurface(position, surface with { Electricity = surface.Electricity + 1.0f }),
            _ => level
        };
    }

    /// <summary>
    /// Overwrites any prop already on the cell. Non-floor cells are ignored.
    /// </summary>
    private static LevelState SetFloorProp(LevelState level, GridPosition position, PropState prop)
    {
        return level.IsFloor(position)
            ? level.SetProp(position, prop)
            : level;
    }

    /// <summary>
    /// Counterpart of SetFloorProp for wall cells. Out-of-bounds and non-wall cells return the
    /// level unchanged.
    /// </summary>
    private static LevelState SetWallProp(LevelState level, GridPosition position, PropState prop)
    {
        return level.InBounds(position) && level.GetTerrain(position) == ECellTerrain.Wall
            ? level.SetProp(position, prop)
            : level;
    }

    /// <summary>
    /// Links the new control to the first sprinkler valve found in AllPositions order. When there
    /// is no valve, FirstOrDefault yields null and the control is placed unlinked.
    /// </summary>
    private static LevelState SetSprinklerControl(LevelState level, GridPosition position)
    {
        var valve = LevelTraversal.AllPositions(level).FirstOrDefault(candidate => level.GetProp(candidate).Type == EPropType.SprinklerValve);
        return SetFloorProp(level, position, new PropState
        {
            Type = EPropType.SprinklerControl,
            SwitchState = EPropSwitchState.Enabled,
            LinkedPosition = valve is not null && level.GetProp(valve).Type == EPropType.SprinklerValve ? valve : null
        });
    }

    /// <summary>
    /// Clicking an existing door toggles it between Open and Closed. Otherwise the tool places a
    /// closed door, replacing any prop on the cell, and lays an intact electricity cell under it.
    /// </summary>
    private static LevelState ToggleOrSetDoor(LevelState level, GridPosition position)
    {
        if (!level.IsFloor(position))
        {
            return level;
        }

        var prop = level.GetProp(position);
        if (prop.Type == EPropType.Door)
        {
            var nextState = prop.DoorState == EDoorState.Open ? EDoorState.Closed : EDoorState.Open;
            return level.SetProp(position, prop with { DoorState = nextState });
        }

        return SetUnderground(level, position, ECarrierType.Electricity)
            .SetProp(position, new PropState { Type = EPropType.Door, DoorState = EDoorState.Closed });
    }

    /// <summary>
    /// Switch props toggle Enabled and Disabled, doors toggle Open and Closed, and junctions cycle
    /// their ratio mode. All other props are left unchanged.
    /// </summary>
    private static LevelState TogglePropState(LevelState level, GridPosition position)
    {
        var prop = level.GetProp(position);
        return prop.Type switch
        {
            EPropType.Flow or EPropType.IsolationValve or EPropType.Consumer or EPropType.SprinklerControl => ToggleSwitchProp(level, position, prop),
            EPropType.Door => ToggleDoorState(level, position, prop),
            EPropType.Junction => ToggleJunctionMode(level, position, prop),
            _ => level
        };
    }

    private static LevelState ToggleSwitchProp(LevelState level, GridPosition position, PropState prop)
    {
        var nextState = prop.SwitchState == EPropSwitchState.Enabled ? EPropSwitchState.Disabled : EPropSwitchState.Enabled;
        return level.SetProp(position, prop with { SwitchState = nextState });
    }

    private static LevelState ToggleDoorState(LevelState level, GridPosition position, PropState prop)
    {
        var nextState = prop.DoorState == EDoorState.Open ? EDoorState.Closed : EDoorState.Open;
        return level.SetProp(position, prop with { DoorState = nextState });
    }

    /// <summary>
    /// Reads the junction's outgoing branch count from the flow analyzer, defaulting to 2 when the
    /// junction is missing from the analysis. If the table for that count is empty, the 2-branch
    /// table is used. The mode then steps modulo the table size, so with 3 ratios, mode 2 becomes
    /// 0. If both tables are empty, nothing changes.
    /// </summary>
    private static LevelState ToggleJunctionMode(LevelState level, GridPosition position, PropState prop)
    {
        var analysis = JunctionFlowAnalyzer.Analyze(level).FirstOrDefault(candidate => candidate.Position == position);
        var branchCount = analysis?.OutgoingBranches.Count ?? 2;
        var ratios = Balancing.Current.JunctionRatios(branchCount);
        if (ratios.Count == 0)
        {
            ratios = Balancing.Current.JunctionRatios(2);
        }

        return ratios.Count == 0
            ? level
            : level.SetProp(position, prop with { JunctionMode = (prop.JunctionMode + 1) % ratios.Count });
    }

    private static LevelState SetReactorControl(LevelState level, GridPosition position)
    {
        if (!level.IsFloor(position))
        {
            return level;
        }

        // The new id is one past the highest existing id, or 1 when there are none. With ids 1 and
        // 4, the new control gets 5.
        var reactorId = level.Reactors.Count == 0 ? 1 : level.Reactors.Max(reactor => reactor.ReactorId) + 1;
        var next = level.SetProp(position, new PropState { Type = EPropType.ReactorControl, ReactorId = reactorId });
        // A reactor already controlled from this cell is replaced, not duplicated, and the new one
        // is appended.
        next = next with
        {
            Reactors = new List<ReactorState>(level.Reactors.Where(reactor => reactor.ControlPosition != position))
            {
                new ReactorState
                {
                    ReactorId = reactorId,
                    ControlPosition = position
                }
            }
        };
        return next;
    }

    /// <summary>
    /// For electricity the clicked cell is the underground end, and BestElectricityLeakAccess picks
    /// its access face. Other carriers use the clicked cell for both ends. The public SetLeak then
    /// applies the floor and adjacency rules.
    /// </summary>
    private static LevelState SetLeak(LevelState level, GridPosition position, ECarrierType carrier)
    {
        if (!level.InBounds(position))
        {
            return level;
        }

        if (carrier == ECarrierType.Electricity)
        {
            if (!IsValidElectricityLeakSource(level, position))
            {
                return level;
            }

            return SetLeak(level, position, BestElectricityLeakAccess(level, position), carrier);
        }

        return SetLeak(level, position, position, carrier);
    }

    /// <summary>
    /// Result of a delete. Level is the unchanged input when Success is false, and Reason is empty
    /// on success.
    /// </summary>
    public sealed record EditResult(bool Success, LevelState Level, string Reason)
    {
        public static EditResult Succeeded(LevelState level) => new(true, level, string.Empty);
        public static EditResult Failed(LevelState level, string reason) => new(false, level, reason);
    }

    /// <summary>
    /// Result of a drag move, with the same rules as EditResult. Level is the input level on
    /// failure and Reason is empty on success.
    /// </summary>
    public sealed record MoveOccupantResult(bool Success, LevelState Level, string Reason)
    {
        public static MoveOccupantResult Succeeded(LevelState level) => new(true, level, string.Empty);
        public static MoveOccupantResult Failed(LevelState level, string reason) => new(false, level, reason);
    }
}
