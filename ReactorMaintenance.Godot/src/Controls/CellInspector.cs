/*
 * Renders a text description of one level grid cell into a scrolling label inside a panel. _Ready
 * must run first: it sets the header icon and caches the label that SetCellInfo writes to.
 * SetCellInfo reads the cell's prop, surface, robot, power, leak and underground state from
 * LevelState and builds a compact summary. It appends the detailed dump from AppendFullDetails
 * only when showFullDetails is set. The static helpers all write to or return text for one shared
 * StringBuilder, so the call order in SetCellInfo fixes the order of the lines shown.
 */
using Godot;
using ReactorMaintenance.Godot;
using ReactorMaintenance.Godot.Audio;
using ReactorMaintenance.Simulation;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ReactorMaintenance.Godot.Controls;

public partial class CellInspector : PanelContainer
{
    /// <summary>
    /// Assigned in _Ready; the null! initializer only silences the nullable warning, so SetCellInfo
    /// depends on _Ready having run first.
    /// </summary>
    private Label m_Text = null!;

    public override void _Ready()
    {
        GetNode<TextureRect>("Body/Header/ScannerIcon").Texture = FrontendAssets.LoadTexture(FrontendAssets.ScannerEyeIcon);
        m_Text = GetNode<Label>("Body/TextScroll/Text");
    }

    /// <summary>
    /// A null level, a null position or an out-of-bounds position clears the label instead of
    /// leaving text from the previous cell. canSeeUnderground adds a one-line underground summary.
    /// showFullDetails gives leaks their long form and appends the detailed dump at the end.
    /// </summary>
    public void SetCellInfo(LevelState? level, GridPosition? position, bool canSeeUnderground = false, bool showFullDetails = false)
    {
        // The (-1,-1) fallback only gives a non-nullable value to pass around; a null position is
        // rejected on the next line before safePosition is used.
        var safePosition = position ?? new GridPosition(-1, -1);
        if (level == null || position == null || !level.InBounds(safePosition))
        {
            m_Text.Text = string.Empty;
            return;
        }

        var sb = new StringBuilder();
        var prop = level.GetProp(safePosition);
        var surface = level.GetSurface(safePosition);

        if (prop.Type != EPropType.None)
        {
            sb.AppendLine($"Prop: {FormatProp(prop)}");
            // Only consumers get a service line. FormatService drops Unknown states, so this line
            // can read "Service: " with nothing after it.
            if (prop.Type == EPropType.Consumer)
            {
                sb.AppendLine($"Service: {FormatService(prop)}");
            }
        }

        if (level.Robot.Position == safePosition)
        {
            sb.AppendLine("Robot: Present");
        }

        if (surface.IsUnsafe())
        {
            sb.AppendLine("Movement: Unsafe");
        }

        // A None status means power is not relevant for this cell, so the line is skipped; the
        // full details still print it, as "n/a".
        var powered = PropPowerStatusSemantics.StatusFor(level, safePosition);
        if (powered != EPropPowerStatus.None)
        {
            sb.AppendLine($"Power: {FormatPowerStatus(powered)}");
        }

        // Only hazards with a value above zero are listed; if none are, no Surface line is
        // written.
        FormatHazards(sb, surface.Fuel, surface.Water, surface.Electricity, surface.Heat);

        AppendLeakInfo(sb, level, safePosition, showFullDetails);

        if (canSeeUnderground)
        {
            sb.AppendLine($"Underground: {FormatUnderground(level, safePosition)}");
        }

        if (showFullDetails)
        {
            AppendFullDetails(sb, level, safePosition, prop, surface);
        }

        // AppendLine uses Environment.NewLine, which is \r\n on Windows; stripping \r leaves plain
        // \n breaks for the label.
        m_Text.Text = sb.ToString().Replace("\r", "");
    }

    private static void AppendFullDetails(StringBuilder sb, LevelState level, GridPosition position, PropState prop, SurfaceState surface)
    {
        sb.AppendLine($"Inspected Cell: {position.X},{position.Y}");
        sb.AppendLine();

        AppendPropDetails(sb, prop);
        AppendPowerDetails(sb, level, position);
        AppendSurfaceDetails(sb, surface);
        AppendUndergroundDetails(sb, level, position);
        AppendLeakDetails(sb, level, position);
        AppendReactorDetails(sb, level, position);
    }

    private static void AppendPropDetails(StringBuilder sb, PropState prop)
    {
        if (prop.Type == EPropType.None)
        {
            return;
        }

        // Prints the raw enum names, unlike the friendlier wording FormatProp gives the same prop
        // in the summary.
        sb.AppendLine($"Prop: {prop.SwitchState} {prop.Type} - {prop.Carrier}");
        if (prop.Type == EPropType.RemedySupply)
        {
            sb.AppendLine($"  RemedyType: {prop.RemedyType}");
        }
        if (prop.Type == EPropType.Junction)
        {
            sb.AppendLine($"  JunctionMode: {prop.JunctionMode}");
        }
        if (prop.Type == EPropType.Door)
        {
            sb.AppendLine($"  DoorState: {prop.DoorState}");
        }
        sb.AppendLine($"  Service: {prop.ServiceState}, Fuel: {prop.FuelServiceState}, Water: {prop.WaterServiceState}, Electricity: {prop.ElectricityServiceState}");
        sb.AppendLine($"  Depleted: {prop.Depleted}");
        sb.AppendLine($"  ReactorId: {prop.ReactorId}");
        sb.AppendLine($"  Active: {prop.Active}");
        sb.AppendLine($"  LinkedPosition: {FormatPosition(prop.LinkedPosition)}");
        sb.AppendLine($"  OutletPosition: {FormatPosition(prop.OutletPosition)}");
    }

    private static void AppendPowerDetails(StringBuilder sb, LevelState level, GridPosition position)
    {
        sb.AppendLine("Power Details:");
        sb.AppendLine($"  CellPowered: {level.IsPowered(position)}");
        sb.AppendLine($"  PropPowerStatus: {FormatPowerStatus(PropPowerStatusSemantics.StatusFor(level, position))}");
    }

    private static void AppendSurfaceDetails(StringBuilder sb, SurfaceState surface)
    {
        sb.AppendLine("Surface Details:");
        sb.AppendLine($"  Fuel: {surface.Fuel:F1}, Water: {surface.Water:F1}, Electricity: {surface.Electricity:F1}");
        sb.AppendLine($"  Heat: {surface.Heat:F1}");
        sb.AppendLine($"  FuelBlockTurns: {surface.FuelBlockTurns}");
        sb.AppendLine($"  WaterBlockTurns: {surface.WaterBlockTurns}");
        sb.AppendLine($"  ElectricityBlockTurns: {surface.ElectricityBlockTurns}");
        sb.AppendLine($"  IsUnsafe: {surface.IsUnsafe()}");
    }

    private static void AppendUndergroundDetails(StringBuilder sb, LevelState level, GridPosition position)
    {
        sb.AppendLine("Underground Details:");
        // Lists every carrier type whether or not it is present. FormatUnderground, by contrast,
        // skips absent ones.
        foreach (var carrier in System.Enum.GetValues<ECarrierType>())
        {
            var cell = level.GetUnderground(position, carrier);
            sb.AppendLine($"  {carrier}: state {cell.State}, amount {cell.Amount:F1}, intensity {cell.Intensity:F1}, integrity {cell.StructuralIntegrity}, present {cell.IsPresent}, carriesFlow {cell.CarriesFlow}");
        }
    }

    private static void AppendLeakDetails(StringBuilder sb, LevelState level, GridPosition position)
    {
        // Unlike AppendLeakInfo, this keeps repaired leaks, so they still show with their repaired
        // flag. A leak matches if either its access cell or its underground cell is this position.
        var leaks = level.Leaks.Where(leak => leak.AccessPosition == position || leak.UndergroundPosition == position).ToArray();
        if (leaks.Length == 0)
        {
            return;
        }

        sb.AppendLine("Leak Details:");
        foreach (var leak in leaks)
        {
            sb.AppendLine($"  {leak.Carrier}: underground {FormatPosition(leak.UndergroundPosition)}, access {FormatPosition(leak.AccessPosition)}, repaired {leak.Repaired}");
        }
    }

    private static void AppendReactorDetails(StringBuilder sb, LevelState level, GridPosition position)
    {
        // Reactors are matched only by control position, so only the control cell shows reactor
        // details.
        var reactors = level.Reactors.Where(reactor => reactor.ControlPosition == position).ToArray();
        if (reactors.Length == 0)
        {
            return;
        }

        sb.AppendLine("Reactor Details:");
        foreach (var reactor in reactors)
        {
            sb.AppendLine($"  Id {reactor.ReactorId}: control {FormatPosition(reactor.ControlPosition)}, ready {reactor.Ready}, activated {reactor.Activated}");
        }
    }

    private static string FormatProp(PropState prop)
    {
        // Prop types without their own arm fall back to the enum name.
        return prop.Type switch
        {
            EPropType.Flow => $"{prop.Carrier} Flow {prop.SwitchState}",
            EPropType.Consumer => $"Consumer {prop.SwitchState}",
            EPropType.IsolationValve => $"{prop.Carrier} Valve {(prop.IsOpen ? "Open" : "Closed")}",
            EPropType.SprinklerControl => $"Sprinkler Control {prop.SwitchState}",
            EPropType.SprinklerValve => $"Sprinkler Valve -> {FormatPosition(prop.OutletPosition)}",
            EPropType.Door => $"Door {prop.DoorState}",
            EPropType.AllSeeingEyeTerminal => prop.Active ? "All-Seeing-Eye Active" : "All-Seeing-Eye",
            EPropType.ReactorControl => $"Reactor Control {prop.ReactorId}",
            EPropType.RemedySupply => prop.Depleted ? $"{prop.RemedyType} Empty" : $"{prop.RemedyType} Supply",
            EPropType.Fire => "Open Flame",
            _ => prop.Type.ToString()
        };
    }

    private static string FormatService(PropState prop)
    {
        var services = new[]
        {
            ("Fuel", prop.FuelServiceState),
            ("Water", prop.WaterServiceState),
            ("Electricity", prop.ElectricityServiceState)
        };

        // Keeps only services whose state is not Unknown, in fixed order Fuel, Water, Electricity.
        // For example, with only water Unknown the result is "Fuel <state>, Electricity <state>".
        return string.Join(", ", services.Where(e => e.Item2 != EConsumerServiceState.Unknown).Select(e => $"{e.Item1} {e.Item2}"));
    }

    private static string FormatUnderground(LevelState level, GridPosition position)
    {
        var parts = new List<string>();
        foreach (var carrier in System.Enum.GetValues<ECarrierType>())
        {
            var cell = level.GetUnderground(position, carrier);
            if (cell.IsPresent)
            {
                // Amount and intensity are shown as a one-decimal pair; for example, amount 2.5
                // and intensity 1 give "<carrier> <state> 2.5/1.0".
                parts.Add($"{carrier} {cell.State} {cell.Amount:F1}/{cell.Intensity:F1}");
            }
        }

        // "none" is returned when no carrier is present at the cell, so the Underground line is
        // never left blank.
        return parts.Count > 0 ? string.Join(", ", parts) : "none";
    }

    private static string FormatPowerStatus(EPropPowerStatus status)
    {
        return status switch
        {
            EPropPowerStatus.Powered => "Powered",
            EPropPowerStatus.Unpowered => "Unpowered",
            _ => "n/a"
        };
    }

    private static void AppendLeakInfo(StringBuilder sb, LevelState level, GridPosition position, bool showFullDetails)
    {
        // Only unrepaired leaks are shown in the summary. A cell matches as either the leak's
        // access end or its underground end.
        var leaks = level.Leaks.Where(leak => !leak.Repaired && (leak.AccessPosition == position || leak.UndergroundPosition == position)).ToArray();
        if (leaks.Length == 0)
        {
            return;
        }

        foreach (var leak in leaks)
        {
            if (showFullDetails)
            {
                sb.AppendLine($"Leak: {leak.Carrier} at {FormatPosition(leak.UndergroundPosition)}, access {FormatPosition(leak.AccessPosition)}");
            }
            else
            {
                sb.AppendLine($"Leak: {leak.Carrier}");
            }
        }
    }

    private static string FormatPosition(GridPosition? position)
    {
        // A null position shows as "unlinked"; otherwise the format is "x,y".
        return position is { } p ? $"{p.X},{p.Y}" : "unlinked";
    }

    /// <summary>
    /// Values of zero or below are skipped. For example, fuel 0, water 1.5, electricity 0 and heat
    /// 3 produce "Surface: water 1.5, heat 3.0".
    /// </summary>
    private static void FormatHazards(StringBuilder sb, float fuel, float water, float electricity, float heat)
    {
        var parts = new List<string>();
        if (fuel > 0f)
        {
            parts.Add($"fuel {fuel:F1}");
        }

        if (water > 0f)
        {
            parts.Add($"water {water:F1}");
        }

        if (electricity > 0f)
        {
            parts.Add($"electricity {electricity:F1}");
        }

        if (heat > 0f)
        {
            parts.Add($"heat {heat:F1}");
        }

        if (parts.Count == 0)
        {
            return;
        }

        sb.AppendLine($"Surface: {string.Join(", ", parts)}");
    }
}
