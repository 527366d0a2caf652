/*
 * Checks a level for placement and structure errors plus softer warnings, and returns both in one
 * ValidationReport. Validate runs a fixed series of static checks that all append to two shared
 * lists, errors and warnings. No check stops the ones after it, so a single pass reports every
 * issue found. Most checks walk every grid position and test the props, terrain and underground
 * carriers there. The reactor and source-path checks are the only ones that write to the warnings
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactorMaintenance.Simulation;

public sealed partial class LevelValidator
{
    public ValidationReport Validate(LevelState level)
    {
        // Issues are appended in the order the checks below run, so the report lists dimension
        // errors first and junction errors last.
        var errors = new List<ValidationIssue>();
        var warnings = new List<ValidationIssue>();

        ValidateDimensions(level, errors);
        ValidateRobot(level, errors);
        ValidateCells(level, errors);
        ValidateDoors(level, errors);
        ValidateIsolationValves(level, errors);
        ValidateSprinklers(level, errors);
        ValidateLeaks(level, errors);
        // Reactor warnings are added before the source-path warnings from ValidateWarnings, so
        // they come first in the warnings list.
        ValidateReactors(level, errors, warnings);
        ValidateJunctions(level, errors);
        ValidateWarnings(level, warnings);

        return new ValidationReport { Errors = errors, Warnings = warnings };
    }

    private static void ValidateIsolationValves(LevelState level, List<ValidationIssue> errors)
    {
        foreach (var position in level.AllPositions())
        {
            var prop = level.GetProp(position);
            if (prop.Type != EPropType.IsolationValve)
                continue;
            
            if (!level.IsFloor(position)) 
            {
                errors.Add(new ValidationIssue("Isolation valve must be placed on a floor cell.", position));
                continue;
            }
            
            // This counts every carrier type that has underground present at this cell, not just
            // the valve's own carrier. For example, fuel and water both present gives 2, which
            // fails even when one of them matches.
            var presentCarriers = Enum.GetValues<ECarrierType>().Count(carrier => level.GetUnderground(position, carrier).IsPresent);
            
            // Two conditions must both hold: exactly one carrier is present, and it is the one the
            // valve names.
            if (presentCarriers != 1 || !level.GetUnderground(position, prop.Carrier).IsPresent)
            {
                errors.Add(new ValidationIssue("Isolation valve must sit on exactly one matching underground carrier.", position));
            }
        }
    }

    private static void ValidateDimensions(LevelState level, List<ValidationIssue> errors)
    {
        // Either axis below the balancing minimum makes the whole level invalid, and the check
        // does not say which axis failed.
        if (level.Width < Balancing.Current.MinimumLevelSize || level.Height < Balancing.Current.MinimumLevelSize)
            errors.Add(new ValidationIssue("Invalid level dimensions.", null));

        // Every per-cell array must hold exactly Width times Height entries. For example, an 8 by
        // 6 level needs 48 entries in each of the six arrays.
        var count = level.Width * level.Height;
        if (level.Terrain.Length != count || level.Fuel.Length != count || level.Water.Length != count
            || level.Electricity.Length != count || level.Surface.Length != count || level.Props.Length != count)
        {
            errors.Add(new ValidationIssue("Cell array counts do not match level dimensions.", null));
        }
    }

    private static void ValidateRobot(LevelState level, List<ValidationIssue> errors)
    {
        if (!level.IsFloor(level.Robot.Position))
            errors.Add(new ValidationIssue("Robot must be in bounds on a floor cell.", level.Robot.Position));
    }

    /// <summary>
    /// Only wall cells are checked here. Floor-only placement for specific props is enforced by the
    /// prop checks that follow.
    /// </summary>
    private static void ValidateCells(LevelState level, List<ValidationIssue> errors)
    {
        for (var y = 0; y < level.Height; y++)
        {
            for (var x = 0; x < level.Width; x++)
            {
                var position = new GridPosition(x, y);
                var surface = level.GetSurface(position);
                var prop = level.GetProp(position);
                if (level.GetTerrain(position) == ECellTerrain.Wall)
                {
                    if (surface.Fuel > 0f || surface.Water > 0f || surface.Electricity > 0f || surface.Heat > 0f)
                        errors.Add(new ValidationIssue("Wall cell cannot store surface hazards.", position));
                    // Sprinkler valves are the one prop allowed on walls, because
                    // ValidateSprinklers requires them to be wall-mounted.
                    if (prop.Type is not (EPropType.None or EPropType.SprinklerValve))
                        errors.Add(new ValidationIssue("Prop must be placed on floor terrain.", position));
                }
            }
        }
    }

    private static void ValidateDoors(LevelState level, List<ValidationIssue> errors)
    {
        foreach (var position in level.AllPositions())
        {
            if (level.GetProp(position).Type != EPropType.Door)
                continue;
            
            if (!level.IsFloor(position))
            { 
                errors.Add(new ValidationIssue("Door prop must be placed on a floor cell.", position));
                continue;
            }

            // Each axis needs walls on both sides. Neighbours outside the grid count as not wall,
            // so a door on the edge cannot form a pair across that edge.
            var vertical = IsWall(level, new GridPosition(position.X, position.Y - 1)) && IsWall(level, new GridPosition(position.X, position.Y + 1));
            var horizontal = IsWall(level, new GridPosition(position.X - 1, position.Y)) && IsWall(level, new GridPosition(position.X + 1, position.Y));
            // Equal flags mean either no wall pair or walls on all four sides. Both cases are
            // rejected. For example, walls above and below with floor to the left gives true and
            // false, which passes.
            if (vertical == horizontal)
                errors.Add(new ValidationIssue("Door must be surrounded by one opposing pair of wall cells.", position));
            if (!level.GetUnderground(position, ECarrierType.Electricity).IsPresent)
                errors.Add(new ValidationIssue("Door must have a local electricity connection.", position));
        }
    }

    private static void ValidateSprinklers(LevelState level, List<ValidationIssue> errors)
    {
        foreach (var position in level.AllPositions())
        {
            var prop = level.GetProp(position);
            if (prop.Type == EPropType.SprinklerControl)
            {
                if (!level.IsFloor(position))
                    errors.Add(new ValidationIssue("Sprinkler control must be placed on a floor cell.", position));
                var linked = prop.LinkedPosition;
                // The control only has to point at an in-bounds cell holding a sprinkler valve. A
                // missing link, an out-of-bounds link or a link to another prop type all give the
                // same error.
                if (linked is null || !level.InBounds(linked) || level.GetProp(linked).Type != EPropType.SprinklerValve)
                    errors.Add(new ValidationIssue("Sprinkler control must link to exactly one sprinkler valve.", position));
            }

            if (prop.Type != EPropType.SprinklerValve)
                continue;
            // This part runs only for valves. Controls fall through above, because their prop type
            // fails the check just before.
            if (level.GetTerrain(position) != ECellTerrain.Wall)
                errors.Add(new ValidationIssue("Sprinkler valve must be wall-mounted.", position));
            var outlet = prop.OutletPosition;
            // The outlet must be a floor cell exactly one orthogonal step from the valve, so a
            // diagonal outlet has distance 2 and fails.
            if (outlet is null || !level.IsFloor(outlet) || position.ManhattanDistance(outlet) != 1)
                errors.Add(new ValidationIssue("Sprinkler valve must have one adjacent floor outlet.", position));
            if (!level.GetUnderground(position, ECarrierType.Water).IsPresent)
                errors.Add(new ValidationIssue("Sprinkler valve must connect to a water underground cell.", position));
            // This scans the whole grid for each valve to count the controls linked back to it.
            // Zero controls and two or more controls both fail.
            var controls = level.AllPositions().Count(controlPosition =>
            {
                var controlProp = level.GetProp(controlPosition);
                return controlProp is { Type: EPropType.SprinklerControl } && controlProp.LinkedPosition == position;
            });
            if (controls != 1)
                errors.Add(new ValidationIssue("Sprinkler valve must have exactly one linked control.", position));
        }
    }

    private static void ValidateLeaks(LevelState level, List<ValidationIssue> errors)
    {
        foreach (var leak in level.Leaks)
        {
            // The continue means that when this guard fails, the carrier lookups below never run
            // on an out-of-bounds underground position.
            if (!level.InBounds(leak.UndergroundPosition) || !level.IsFloor(leak.AccessPosition))
            {
                errors.Add(new ValidationIssue("Leak must have valid floor access.", leak.AccessPosition));
                continue;
            }

            var target = level.GetUnderground(leak.UndergroundPosition, leak.Carrier);
            if (!target.IsPresent)
                errors.Add(new ValidationIssue("Leak target must point to an underground cell.", leak.UndergroundPosition));
            // Fuel and water leaks are fixed from the same cell they leak at, so the underground
            // and access coordinates must be equal.
            if ((leak.Carrier is ECarrierType.Fuel or ECarrierType.Water) && (leak.UndergroundPosition != leak.AccessPosition || !level.IsFloor(leak.AccessPosition)))
                errors.Add(new ValidationIssue("Fuel and water leaks must use their floor underground coordinate as access.", leak.AccessPosition));
            // Electricity leaks are instead reached from one orthogonal step away from the
            // underground cell.
            if (leak.Carrier == ECarrierType.Electricity && leak.UndergroundPosition.ManhattanDistance(leak.AccessPosition) != 1)
                errors.Add(new ValidationIssue("Electricity leak access must be an adjacent floor face.", leak.AccessPosition));
        }
    }

    private static void ValidateReactors(LevelState level, List<ValidationIssue> errors, List<ValidationIssue> warnings)
    {
        foreach (var reactor in level.Reactors)
        {
            if (!IsProp(level, reactor.ControlPosition, EPropType.ReactorControl))
                errors.Add(new ValidationIssue("Reactor control position must point to a reactor control prop.", reactor.ControlPosition));
            // An unready reactor is allowed. It is only flagged as a warning.
            if (!reactor.Ready)
                warnings.Add(new ValidationIssue("Reactor is initially unready.", reactor.ControlPosition));
        }

        // Zero required consumers passes. Only negative counts are rejected, and one error covers
        // all three carriers.
        if (level.RequiredFuelConsumers < 0 || level.RequiredWaterConsumers < 0 || level.RequiredElectricityConsumers < 0)
            errors.Add(new ValidationIssue("Required consumer counts cannot be negative.", null));
    }

    private static void ValidateJunctions(LevelState level, List<ValidationIssue> errors)
    {
        // Each junction can return several error strings. Each one becomes a separate issue placed
        // at that junction's position.
        foreach (var junction in JunctionFlowAnalyzer.Analyze(level))
            errors.AddRange(junction.Errors.Select(error => new ValidationIssue(error, junction.Position)));
    }

    private static void ValidateWarnings(LevelState level, List<ValidationIssue> warnings)
    {
        // The carrier loop is the outer loop, so underground warnings are grouped by carrier type
        // and listed in enum order.
        foreach (var carrier in Enum.GetValues<ECarrierType>())
        {
            for (var y = 0; y < level.Height; y++)
            {
                for (var x = 0; x < level.Width; x++)
                {
                    var position = new GridPosition(x, y);
                    if (level.GetUnderground(position, carrier).IsPresent && !HasSourcePath(level, position, carrier))
                        warnings.Add(new ValidationIssue($"Underground {carrier} cell has no source path.", position));
                }
            }
        }

        for (var y = 0; y < level.Height; y++)
        {
            for (var x = 0; x < level.Width; x++)
            {
                var position = new GridPosition(x, y);
                var prop = level.GetProp(position);
                // Only enabled consumers are checked. Disabled consumers and all other props are
                // skipped.
                if (prop.Type != EPropType.Consumer || prop.SwitchState != EPropSwitchState.Enabled)
                    continue;

                var connected = false;
                foreach (var carrier in Enum.GetValues<ECarrierType>())
                {
                    if (!level.GetUnderground(position, carrier).IsPresent)
                        continue;
                    connected = true;
                    // A consumer gets one warning for each carrier present beneath it that has no
                    // source path.
                    if (!HasSourcePath(level, position, carrier))
                        warnings.Add(new ValidationIssue($"Enabled consumer has no {carrier} source path.", position));
                }

                // This warning appears only when no carrier at all is present under the consumer.
                if (!connected)
                    warnings.Add(new ValidationIssue("Enabled consumer has no underground network beneath it.", position));
            }
        }
    }

    /// <summary>
    /// Positions outside the grid return false rather than being looked up.
    /// </summary>
    private static bool IsWall(LevelState level, GridPosition position)
        => level.InBounds(position) && level.GetTerrain(position) == ECellTerrain.Wall;

    /// <summary>
    /// Positions outside the grid return false, so a reactor whose control position lies outside
    /// the grid fails its check.
    /// </summary>
    private static bool IsProp(LevelState level, GridPosition position, EPropType propType)
        => level.InBounds(position) && level.GetProp(position).Type == propType;
}
