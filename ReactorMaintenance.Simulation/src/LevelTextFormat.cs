/*
 * Converts a LevelState to and from a line-based text format made of header lines, character grids
 * and bracketed sections of entries. Serialize writes the headers, then the terrain grid, then one
 * grid per carrier layer that has a present cell, then the integrity, entities, leaks, surface and
 * inventory sections. Parse hands the text to the nested Parser, which walks the lines with a
 * single shared cursor. The parser fills arrays sized by the size header, builds a LevelState and
 * requires LevelValidator to accept it. Reading depends on order: size must come before any grid
 * or entry, and a carrier's grid before its integrity entries, because a later size line or grid
 * replaces whole arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ReactorMaintenance.Simulation;

/// <summary>
/// Reads and writes the level editor's plain-text representation. Serialization omits carrier layers
/// without any present cell and sections without entries.
/// </summary>
public static class LevelTextFormat
{
    public static LevelState Parse(string text)
    {
        var level = new Parser(text).Build();
        // Parsing and validation fail separately: the parser throws on malformed text, while a
        // well-formed level that breaks a validation rule surfaces only the first error's message.
        var validation = new LevelValidator().Validate(level);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.Errors[0].Message);
        }
        return level;
    }

    /// <summary>Writes <paramref name="level"/> in the text format. Equal levels produce identical
    /// text, so written files diff cleanly under version control.</summary>
    public static string Serialize(LevelState level)
    {
        var builder = new StringBuilder();
        // ReadHeaderLine splits at the first colon and trims, so a name that contains colons reads
        // back whole, but surrounding whitespace is lost.
        builder.Append("name: ").Append(level.Name).Append('\n');
        builder.Append("size: ").Append(level.Width).Append(' ').Append(level.Height).Append('\n');
        // Water counts use the token coolant here, matching CarrierToken and what ReadRequired
        // expects.
        builder.Append("required: ")
            .Append("fuel=").Append(level.RequiredFuelConsumers)
            .Append(" coolant=").Append(level.RequiredWaterConsumers)
            .Append(" electricity=").Append(level.RequiredElectricityConsumers)
            .Append('\n');

        // Only walls keep their identity; every other terrain value is written as '.', which the
        // parser reads back as Floor.
        AppendGrid(builder, "terrain", level, position => level.GetTerrain(position) == ECellTerrain.Wall ? '#' : '.');

        // s_Carriers fixes the order of the layer grids and of the integrity entries, which keeps
        // the output stable.
        foreach (var carrier in s_Carriers)
        {
            // A layer with no present cell is left out; on reading, the parser then keeps the
            // default cells NewLayer allocated for it.
            if (HasAnyPresent(level, carrier))
            {
                AppendGrid(builder, CarrierToken(carrier), level, position => StateGlyph(level.GetUnderground(position, carrier).State));
            }
        }

        // These sections come after the grids because ReadUndergroundGrid replaces a whole layer,
        // so integrity entries read before their grid would be lost.
        AppendIntegrity(builder, level);
        AppendEntities(builder, level);
        AppendLeaks(builder, level);
        AppendSurface(builder, level);
        AppendInventory(builder, level);
        return builder.ToString();
    }

    private static readonly ECarrierType[] s_Carriers =
    {
        ECarrierType.Fuel,
        ECarrierType.Water,
        ECarrierType.Electricity
    };

    private static void AppendGrid(StringBuilder builder, string name, LevelState level, Func<GridPosition, char> glyph)
    {
        // A blank line precedes each header to separate sections; the parser skips it as blank.
        builder.Append('\n').Append('[').Append(name).Append(']').Append('\n');
        // Rows are y and columns x, the same row-major layout ReadGrid fills using row * width +
        // column.
        for (var y = 0; y < level.Height; y++)
        {
            for (var x = 0; x < level.Width; x++)
            {
                builder.Append(glyph(new GridPosition(x, y)));
            }
            builder.Append('\n');
        }
    }

    private static void AppendIntegrity(StringBuilder builder, LevelState level)
    {
        var entries = new List<string>();
        foreach (var carrier in s_Carriers)
        {
            foreach (var position in LevelTraversal.AllPositions(level))
            {
                var cell = level.GetUnderground(position, carrier);
                // Full integrity is implied, so a level at maximum everywhere has no integrity
                // section. Each entry is carrier, coordinate, '=' and value, as in 'fuel 3,4=50'.
                if (cell.IsPresent && cell.StructuralIntegrity != Balancing.Current.MaxStructuralIntegrity)
                {
                    entries.Add($"{CarrierToken(carrier)} {position.X},{position.Y}={cell.StructuralIntegrity}");
                }
            }
        }
        AppendSection(builder, "integrity", entries);
    }

    private static void AppendEntities(StringBuilder builder, LevelState level)
    {
        // Each line carries its cell index so the robot line can be merged into place by sorting.
        var entries = new List<(int Order, string Line)>();
        foreach (var position in LevelTraversal.AllPositions(level))
        {
            var line = EntityLine(level.GetProp(position), position);
            if (line is not null)
            {
                entries.Add((level.Index(position), line));
            }
        }

        // The robot line is always added, so unlike the other sections, [entities] is written even
        // for a level without props. OrderBy is stable, so when the robot shares a cell with a
        // prop, its line follows the prop's.
        entries.Add((level.Index(level.Robot.Position), $"{level.Robot.Position.X},{level.Robot.Position.Y} robot"));

        builder.Append('\n').Append("[entities]").Append('\n');
        foreach (var line in entries.OrderBy(entry => entry.Order).Select(entry => entry.Line))
        {
            builder.Append(line).Append('\n');
        }
    }

    /// <summary>
    /// Returns null for prop types that have no text form, and those cells are dropped from the
    /// output.
    /// </summary>
    private static string? EntityLine(PropState prop, GridPosition position)
    {
        var coordinate = $"{position.X},{position.Y}";
        // Each format here matches one case in ReadEntityEntry. Door states other than Open are
        // written as closed, and valves write SwitchState as open or closed.
        return prop.Type switch
        {
            EPropType.Flow => $"{coordinate} flow carrier={CarrierToken(prop.Carrier)} state={SwitchToken(prop.SwitchState)}",
            EPropType.IsolationValve => $"{coordinate} valve carrier={CarrierToken(prop.Carrier)} state={OpenToken(prop.SwitchState)}",
            EPropType.Consumer => $"{coordinate} consumer state={SwitchToken(prop.SwitchState)}",
            EPropType.Junction => $"{coordinate} junction carrier={CarrierToken(prop.Carrier)} mode={prop.JunctionMode}",
            EPropType.Door => $"{coordinate} door state={(prop.DoorState == EDoorState.Open ? "open" : "closed")}",
            EPropType.AllSeeingEyeTerminal => $"{coordinate} eye",
            EPropType.SprinklerControl => $"{coordinate} sprinkler-control state={SwitchToken(prop.SwitchState)} linked={LinkToken(prop.LinkedPosition)}",
            EPropType.SprinklerValve => $"{coordinate} sprinkler-valve carrier={CarrierToken(prop.Carrier)} outlet={LinkToken(prop.OutletPosition)}",
            EPropType.RemedySupply => $"{coordinate} remedy kind={RemedyToken(prop.RemedyType)}",
            EPropType.ReactorControl => $"{coordinate} reactor id={prop.ReactorId}",
            EPropType.Fire => $"{coordinate} fire",
            _ => null
        };
    }

    private static void AppendLeaks(StringBuilder builder, LevelState level)
    {
        // Leaks keep their list order. Each line has exactly the three tokens ReadLeakEntry
        // requires, e.g. 'coolant under=2,3 access=2,4'.
        var entries = level.Leaks.Select(leak => $"{CarrierToken(leak.Carrier)} under={leak.UndergroundPosition.X},{leak.UndergroundPosition.Y} access={leak.AccessPosition.X},{leak.AccessPosition.Y}").ToList();
        AppendSection(builder, "leaks", entries);
    }

    private static void AppendSurface(StringBuilder builder, LevelState level)
    {
        var entries = new List<string>();
        foreach (var position in LevelTraversal.AllPositions(level))
        {
            var surface = level.GetSurface(position);
            var tokens = new List<string>();
            // Zero and negative quantities are not written. Surface water uses the key 'water',
            // which the parser accepts alongside 'coolant'.
            if (surface.Fuel > 0.0f) tokens.Add("fuel=" + Format(surface.Fuel));
            if (surface.Water > 0.0f) tokens.Add("water=" + Format(surface.Water));
            if (surface.Electricity > 0.0f) tokens.Add("electricity=" + Format(surface.Electricity));
            if (surface.Heat > 0.0f) tokens.Add("heat=" + Format(surface.Heat));
            if (tokens.Count > 0)
            {
                // A cell with at least one positive quantity gives a line such as '4,1 fuel=0.5
                // heat=2'; cells with none get no line.
                entries.Add($"{position.X},{position.Y} {string.Join(' ', tokens)}");
            }
        }
        AppendSection(builder, "surface", entries);
    }

    private static void AppendInventory(StringBuilder builder, LevelState level)
    {
        var robot = level.Robot;
        // An all-zero inventory writes no section. Otherwise all four counts go on one line, so
        // reading sets every field.
        if (robot.HeatShields == 0 && robot.FuelNeutralizers == 0 && robot.WaterNeutralizers == 0 && robot.ElectricityNeutralizers == 0)
        {
            return;
        }
        var entry = $"heat-shields={robot.HeatShields} fuel-neutralizers={robot.FuelNeutralizers} coolant-neutralizers={robot.WaterNeutralizers} electricity-neutralizers={robot.ElectricityNeutralizers}";
        AppendSection(builder, "inventory", new[] { entry });
    }

    private static void AppendSection(StringBuilder builder, string name, IReadOnlyList<string> lines)
    {
        // An empty section is omitted entirely, header included; reading then leaves the parser's
        // defaults in place.
        if (lines.Count == 0)
        {
            return;
        }
        builder.Append('\n').Append('[').Append(name).Append(']').Append('\n');
        foreach (var line in lines)
        {
            builder.Append(line).Append('\n');
        }
    }

    private static bool HasAnyPresent(LevelState level, ECarrierType carrier) => level.Layer(carrier).Any(cell => cell.IsPresent);

    /// <summary>
    /// Any state other than Intact or Leaking is written as '.', which reads back as a default
    /// UndergroundCell.
    /// </summary>
    private static char StateGlyph(EUndergroundState state) => state switch
    {
        EUndergroundState.Intact => '=',
        EUndergroundState.Leaking => '!',
        _ => '.'
    };

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every machine, matching the
    /// invariant float.Parse in ReadSurfaceEntry.
    /// </summary>
    private static string Format(float value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Water is spelled coolant in the text; Parser.ParseCarrier maps it back.
    /// </summary>
    private static string CarrierToken(ECarrierType carrier) => carrier switch
    {
        ECarrierType.Fuel => "fuel",
        ECarrierType.Water => "coolant",
        ECarrierType.Electricity => "electricity",
        _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
    };

    private static string SwitchToken(EPropSwitchState state) => state == EPropSwitchState.Enabled ? "enabled" : "disabled";

    /// <summary>
    /// Valves use open/closed wording; ParseOpen maps it back to the same EPropSwitchState values.
    /// </summary>
    private static string OpenToken(EPropSwitchState state) => state == EPropSwitchState.Enabled ? "open" : "closed";

    private static string RemedyToken(ERemedyType remedy) => remedy switch
    {
        ERemedyType.FuelNeutralizer => "fuel",
        ERemedyType.WaterNeutralizer => "coolant",
        ERemedyType.ElectricityNeutralizer => "electricity",
        ERemedyType.HeatShield => "heat",
        _ => throw new ArgumentOutOfRangeException(nameof(remedy), remedy, "Unsupported remedy.")
    };

    /// <summary>A missing link is written as <c>0,0</c>.</summary>
    private static string LinkToken(GridPosition? position) => position is { } value ? $"{value.X},{value.Y}" : "0,0";

    /// <summary>
    /// Holds a cursor into the lines and fills its fields as sections are read; Build leaves the
    /// cursor at the end of the text.
    /// </summary>
    private sealed class Parser
    {
        public Parser(string text)
        {
            // CRLF and lone CR become LF before splitting, so text from any platform splits the
            // same way; a trailing newline leaves a final empty line, which is skipped as blank.
            m_Lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        public LevelState Build()
        {
            // Every branch advances m_LineIndex, either here or inside ReadSection or
            // ReadHeaderLine; a branch that did not would loop forever.
            while (TryPeek(out var line))
            {
                if (IsBlankOrComment(line))
                {
                    m_LineIndex++;
                    continue;
                }

                if (line.StartsWith('['))
                {
                    ReadSection(Header(line));
                }
                else
                {
                    ReadHeaderLine(line);
                }
            }

            // A missing size header, or a non-positive width or height, is rejected here rather
            // than producing an empty level.
            if (m_Width <= 0 || m_Height <= 0)
            {
                throw new InvalidOperationException("Level text is missing a valid size header.");
            }

            // Global and Forecasts are not part of the text format: Global is a new GlobalState
            // and Forecasts an empty array.
            return new LevelState
            {
                Name = m_Name,
                Width = m_Width,
                Height = m_Height,
                Terrain = m_Terrain ?? throw new InvalidOperationException("Level text is missing a [terrain] grid."),
                Fuel = m_Fuel,
                Water = m_Water,
                Electricity = m_Electricity,
                Surface = m_Surface,
                Props = m_Props,
                Leaks = m_Leaks,
                Reactors = m_Reactors,
                RequiredFuelConsumers = m_RequiredFuel,
                RequiredWaterConsumers = m_RequiredWater,
                RequiredElectricityConsumers = m_RequiredElectricity,
                Robot = m_Robot,
                Global = new GlobalState(),
                Forecasts = Array.Empty<Forecast>()
            };
        }

        private void ReadHeaderLine(string line)
        {
            m_LineIndex++;
            // Splitting at the first colon lets values contain colons: 'name: A: B' gives key
            // 'name' and value 'A: B'.
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                throw new InvalidOperationException($"Unrecognized line: '{line}'.");
            }
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // A repeated header overwrites the earlier one; a repeated size also reallocates every
            // per-cell array, dropping the grids and entries already read.
            switch (key)
            {
                case "name":
                    m_Name = value;
                    break;
                case "size":
                    ReadSize(value);
                    break;
                case "required":
                    ReadRequired(value);
                    break;
                default:
                    throw new InvalidOperationException($"Unknown header '{key}'.");
            }
        }

        private void ReadSize(string value)
        {
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], out m_Width) || !int.TryParse(parts[1], out m_Height))
            {
                throw new InvalidOperationException($"Invalid size '{value}'.");
            }

            // 'size: 12 8' gives 96 cells in each array. Grids and entries index into these
            // arrays, which is why size must come first. A negative product makes Enumerable.Range
            // throw ArgumentOutOfRangeException.
            var count = m_Width * m_Height;
            m_Fuel = NewLayer(count);
            m_Water = NewLayer(count);
            m_Electricity = NewLayer(count);
            m_Surface = Enumerable.Range(0, count).Select(_ => new SurfaceState()).ToArray();
            m_Props = Enumerable.Range(0, count).Select(_ => new PropState()).ToArray();
        }

        private void ReadRequired(string value)
        {
            // Any subset of keys may appear in any order. Omitted carriers keep their default of
            // 1, a duplicate key keeps its last value, and int.Parse throws FormatException on a
            // non-number.
            foreach (var (key, raw) in KeyValues(value.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                var count = int.Parse(raw, CultureInfo.InvariantCulture);
                switch (key)
                {
                    case "fuel":
                        m_RequiredFuel = count;
                        break;
                    case "coolant":
                        m_RequiredWater = count;
                        break;
                    case "electricity":
                        m_RequiredElectricity = count;
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown required carrier '{key}'.");
                }
            }
        }

        private void ReadSection(string name)
        {
            // Consumes the header line so that the section reader starts on its first content
            // line.
            m_LineIndex++;
            switch (name)
            {
                case "terrain":
                    m_Terrain = ReadGrid(ParseTerrainGlyph);
                    break;
                case "fuel":
                    m_Fuel = ReadUndergroundGrid();
                    break;
                case "coolant":
                    m_Water = ReadUndergroundGrid();
                    break;
                case "electricity":
                    m_Electricity = ReadUndergroundGrid();
                    break;
                // Integrity entries modify the layer currently held, so they must follow that
                // carrier's grid.
                case "integrity":
                    ReadEntries(ReadIntegrityEntry);
                    break;
                case "entities":
                    ReadEntries(ReadEntityEntry);
                    break;
                case "leaks":
                    ReadEntries(ReadLeakEntry);
                    break;
                case "surface":
                    ReadEntries(ReadSurfaceEntry);
                    break;
                case "inventory":
                    ReadEntries(ReadInventoryEntry);
                    break;
                default:
                    throw new InvalidOperationException($"Unknown section '[{name}]'.");
            }
        }

        private T[] ReadGrid<T>(Func<char, T> glyph)
        {
            // Only exactly empty lines are skipped, not '#' comments, because a row of walls
            // starts with '#'. A whitespace-only line is taken as a row and fails the width check.
            while (TryPeek(out var blank) && blank.Length == 0)
            {
                m_LineIndex++;
            }
            var cells = new T[m_Width * m_Height];
            // Reads exactly m_Height lines without looking for '[' or blanks. A grid with too few
            // rows runs into the following lines, which are then checked as rows.
            for (var row = 0; row < m_Height; row++)
            {
                if (!TryPeek(out var line))
                {
                    throw new InvalidOperationException("Grid ended before all rows were read.");
                }
                if (line.Length != m_Width)
                {
                    throw new InvalidOperationException($"Grid row '{line}' is not {m_Width} glyphs wide.");
                }
                for (var column = 0; column < m_Width; column++)
                {
                    // Row-major: with width 4, row 2 column 1 goes to index 9.
                    cells[(row * m_Width) + column] = glyph(line[column]);
                }
                m_LineIndex++;
            }
            return cells;
        }

        /// <summary>
        /// '.' maps to a default cell, the inverse of StateGlyph.
        /// </summary>
        private UndergroundCell[] ReadUndergroundGrid() => ReadGrid(glyph => glyph switch
        {
            '.' => new UndergroundCell(),
            '=' => new UndergroundCell { State = EUndergroundState.Intact },
            '!' => new UndergroundCell { State = EUndergroundState.Leaking },
            _ => throw new InvalidOperationException($"Invalid underground glyph '{glyph}'.")
        });

        private void ReadEntries(Action<string> reader)
        {
            while (TryPeek(out var line))
            {
                // A section header ends the entries but is not consumed, so Build's loop reads it
                // next. Only a '[' in the first column counts.
                if (line.StartsWith('['))
                {
                    return;
                }
                m_LineIndex++;
                if (IsBlankOrComment(line))
                {
                    continue;
                }
                // Readers receive trimmed lines, so entries may be indented.
                reader(line.Trim());
            }
        }

        /// <summary>
        /// Parses 'fuel 3,4=50' into carrier Fuel, position (3,4) and integrity 50, and changes
        /// only that field of the existing cell.
        /// </summary>
        private void ReadIntegrityEntry(string line)
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
            {
                throw new InvalidOperationException($"Invalid integrity entry '{line}'.");
            }
            var carrier = ParseCarrier(tokens[0]);
            var equals = tokens[1].IndexOf('=');
            if (equals < 0)
            {
                throw new InvalidOperationException($"Invalid integrity entry '{line}'.");
            }
            var position = ParseCoord(tokens[1][..equals]);
            var integrity = int.Parse(tokens[1][(equals + 1)..], CultureInfo.InvariantCulture);
            SetUnderground(carrier, position, cell => cell with { StructuralIntegrity = integrity });
        }

        private void ReadEntityEntry(string line)
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                throw new InvalidOperationException($"Invalid entity entry '{line}'.");
            }
            var position = ParseCoord(tokens[0]);
            var type = tokens[1];
            // A missing required key throws KeyNotFoundException from the dictionary indexer; keys
            // a type does not use are ignored.
            var values = KeyValues(tokens.Skip(2));

            switch (type)
            {
                case "robot":
                    // Only the position changes, so the robot and inventory lines can come in
                    // either order.
                    m_Robot = m_Robot with { Position = position };
                    break;
                case "flow":
                    // A later entity line at the same position replaces this prop.
                    SetProp(position, new PropState
                    {
                        Type = EPropType.Flow,
                        Carrier = ParseCarrier(values["carrier"]),
                        SwitchState = ParseSwitch(values["state"])
                    });
                    break;
                case "valve":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.IsolationValve,
                        Carrier = ParseCarrier(values["carrier"]),
                        SwitchState = ParseOpen(values["state"])
                    });
                    break;
                case "consumer":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.Consumer,
                        SwitchState = ParseSwitch(values["state"])
                    });
                    break;
                case "junction":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.Junction,
                        Carrier = ParseCarrier(values["carrier"]),
                        JunctionMode = int.Parse(values["mode"], CultureInfo.InvariantCulture)
                    });
                    break;
                case "door":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.Door,
                        DoorState = values["state"] == "open" ? EDoorState.Open : EDoorState.Closed
                    });
                    break;
                case "eye":
                    SetProp(position, new PropState { Type = EPropType.AllSeeingEyeTerminal });
                    break;
                case "sprinkler-control":
                    // The linked, outlet and leak coordinates are not range-checked here; only
                    // positions passed through Index are.
                    SetProp(position, new PropState
                    {
                        Type = EPropType.SprinklerControl,
                        SwitchState = ParseSwitch(values["state"]),
                        LinkedPosition = ParseCoord(values["linked"])
                    });
                    break;
                case "sprinkler-valve":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.SprinklerValve,
                        Carrier = ParseCarrier(values["carrier"]),
                        OutletPosition = ParseCoord(values["outlet"])
                    });
                    break;
                case "remedy":
                    SetProp(position, new PropState
                    {
                        Type = EPropType.RemedySupply,
                        RemedyType = ParseRemedy(values["kind"])
                    });
                    break;
                case "reactor":
                    var reactorId = int.Parse(values["id"], CultureInfo.InvariantCulture);
                    SetProp(position, new PropState { Type = EPropType.ReactorControl, ReactorId = reactorId });
                    // Each reactor line also appends a ReactorState to m_Reactors, in line order.
                    m_Reactors.Add(new ReactorState { ReactorId = reactorId, ControlPosition = position });
                    break;
                case "fire":
                    SetProp(position, new PropState { Type = EPropType.Fire });
                    break;
                default:
                    throw new InvalidOperationException($"Unknown entity type '{type}'.");
            }
        }

        private void ReadLeakEntry(string line)
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The entry must be a carrier token followed by two key=value tokens, and both under
            // and access must be present.
            if (tokens.Length != 3)
            {
                throw new InvalidOperationException($"Invalid leak entry '{line}'.");
            }
            var carrier = ParseCarrier(tokens[0]);
            var values = KeyValues(tokens.Skip(1));
            m_Leaks.Add(new LeakState
            {
                Carrier = carrier,
                UndergroundPosition = ParseCoord(values["under"]),
                AccessPosition = ParseCoord(values["access"])
            });
        }

        private void ReadSurfaceEntry(string line)
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                throw new InvalidOperationException($"Invalid surface entry '{line}'.");
            }
            var position = ParseCoord(tokens[0]);
            // Starts from the cell's current surface, so several lines for one cell merge, with
            // later values winning: '1,1 fuel=2' followed by '1,1 heat=3' keeps both.
            var surface = m_Surface[Index(position)];
            foreach (var (key, raw) in KeyValues(tokens.Skip(1)))
            {
                var value = float.Parse(raw, CultureInfo.InvariantCulture);
                surface = key switch
                {
                    "fuel" => surface with { Fuel = value },
                    "water" or "coolant" => surface with { Water = value },
                    "electricity" => surface with { Electricity = value },
                    "heat" => surface with { Heat = value },
                    _ => throw new InvalidOperationException($"Unknown surface quantity '{key}'.")
                };
            }
            // The with-expressions produce new values, so the result has to be stored back into
            // the array.
            m_Surface[Index(position)] = surface;
        }

        private void ReadInventoryEntry(string line)
        {
            // A line may set any subset of counts and the others keep their earlier values, so the
            // section's lines accumulate.
            foreach (var (key, raw) in KeyValues(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                var count = int.Parse(raw, CultureInfo.InvariantCulture);
                m_Robot = key switch
                {
                    "heat-shields" => m_Robot with { HeatShields = count },
                    "fuel-neutralizers" => m_Robot with { FuelNeutralizers = count },
                    "coolant-neutralizers" => m_Robot with { WaterNeutralizers = count },
                    "electricity-neutralizers" => m_Robot with { ElectricityNeutralizers = count },
                    _ => throw new InvalidOperationException($"Unknown inventory key '{key}'.")
                };
            }
        }

        private void SetProp(GridPosition position, PropState prop)
        {
            m_Props[Index(position)] = prop;
        }

        /// <summary>
        /// Applies update to the cell in whichever array currently holds the carrier's layer and
        /// writes the result back.
        /// </summary>
        private void SetUnderground(ECarrierType carrier, GridPosition position, Func<UndergroundCell, UndergroundCell> update)
        {
            var layer = carrier switch
            {
                ECarrierType.Fuel => m_Fuel,
                ECarrierType.Water => m_Water,
                ECarrierType.Electricity => m_Electricity,
                _ => throw new ArgumentOutOfRangeException(nameof(carrier), carrier, "Unsupported carrier.")
            };
            var index = Index(position);
            layer[index] = update(layer[index]);
        }

        /// <summary>
        /// Maps a coordinate to its row-major index after a bounds check: with width 5, (2,3)
        /// becomes 17.
        /// </summary>
        private int Index(GridPosition position)
        {
            if (position.X < 0 || position.Y < 0 || position.X >= m_Width || position.Y >= m_Height)
            {
                throw new InvalidOperationException($"Position {position.X},{position.Y} is outside {m_Width}x{m_Height}.");
            }
            return (position.Y * m_Width) + position.X;
        }

        /// <summary>
        /// Peeks without advancing, so callers move m_LineIndex themselves. Past the end, line is
        /// empty and the result is false.
        /// </summary>
        private bool TryPeek(out string line)
        {
            if (m_LineIndex < m_Lines.Length)
            {
                line = m_Lines[m_LineIndex];
                return true;
            }
            line = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the trimmed text between '[' and the first ']' and ignores anything after it: '[
        /// fuel ] x' gives 'fuel'.
        /// </summary>
        private static string Header(string line)
        {
            var close = line.IndexOf(']');
            if (!line.StartsWith('[') || close < 0)
            {
                throw new InvalidOperationException($"Invalid section header '{line}'.");
            }
            return line[1..close].Trim();
        }

        /// <summary>
        /// A comment is a line whose first non-space character is '#'. This check is used only
        /// outside grids.
        /// </summary>
        private static bool IsBlankOrComment(string line)
        {
            var trimmed = line.Trim();
            return trimmed.Length == 0 || trimmed.StartsWith('#');
        }

        private static ECellTerrain ParseTerrainGlyph(char glyph) => glyph switch
        {
            '#' => ECellTerrain.Wall,
            '.' => ECellTerrain.Floor,
            _ => throw new InvalidOperationException($"Invalid terrain glyph '{glyph}'.")
        };

        /// <summary>
        /// Keys compare ordinally and a duplicate key keeps its last value. Enumerating the pairs
        /// here makes a malformed token throw at once.
        /// </summary>
        private static IReadOnlyDictionary<string, string> KeyValues(IEnumerable<string> tokens)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in KeyValuePairs(tokens))
            {
                values[key] = value;
            }
            return values;
        }

        private static IEnumerable<(string key, string value)> KeyValuePairs(IEnumerable<string> tokens)
        {
            foreach (var token in tokens)
            {
                var equals = token.IndexOf('=');
                if (equals < 0)
                {
                    throw new InvalidOperationException($"Invalid key=value token '{token}'.");
                }
                // The split is at the first '=', so the value may contain '=' but the key cannot.
                yield return (token[..equals], token[(equals + 1)..]);
            }
        }

        private static GridPosition ParseCoord(string token)
        {
            // Expects exactly 'x,y'; bounds are left to Index.
            var parts = token.Split(',');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y))
            {
                throw new InvalidOperationException($"Invalid coordinate '{token}'.");
            }
            return new GridPosition(x, y);
        }

        /// <summary>
        /// Accepts only lowercase tokens, with 'coolant' for Water, mirroring CarrierToken.
        /// </summary>
        private static ECarrierType ParseCarrier(string token) => token switch
        {
            "fuel" => ECarrierType.Fuel,
            "coolant" => ECarrierType.Water,
            "electricity" => ECarrierType.Electricity,
            _ => throw new InvalidOperationException($"Unknown carrier '{token}'.")
        };

        private static EPropSwitchState ParseSwitch(string token) => token switch
        {
            "enabled" => EPropSwitchState.Enabled,
            "disabled" => EPropSwitchState.Disabled,
            _ => throw new InvalidOperationException($"Unknown switch state '{token}'.")
        };

        private static EPropSwitchState ParseOpen(string token) => token switch
        {
            "open" => EPropSwitchState.Enabled,
            "closed" => EPropSwitchState.Disabled,
            _ => throw new InvalidOperationException($"Unknown valve state '{token}'.")
        };

        private static ERemedyType ParseRemedy(string token) => token switch
        {
            "fuel" => ERemedyType.FuelNeutralizer,
            "coolant" => ERemedyType.WaterNeutralizer,
            "electricity" => ERemedyType.ElectricityNeutralizer,
            "heat" => ERemedyType.HeatShield,
            _ => throw new InvalidOperationException($"Unknown remedy kind '{token}'.")
        };

        /// <summary>
        /// Creates one default cell per index; these stay in place for layers that have no grid in
        /// the text.
        /// </summary>
        private static UndergroundCell[] NewLayer(int count) => Enumerable.Range(0, count).Select(_ => new UndergroundCell()).ToArray();

        /// <summary>
        /// Holds the normalized lines; m_LineIndex is the cursor that every reader advances.
        /// </summary>
        private readonly string[] m_Lines;

        /// <summary>
        /// Leak and reactor lists accumulate in line order across all leak and entity lines.
        /// </summary>
        private readonly List<LeakState> m_Leaks = new();

        private readonly List<ReactorState> m_Reactors = new();

        private UndergroundCell[] m_Electricity = Array.Empty<UndergroundCell>();

        private UndergroundCell[] m_Fuel = Array.Empty<UndergroundCell>();

        /// <summary>
        /// The default name, and the required count of 1 per carrier, apply when the matching
        /// headers are absent.
        /// </summary>
        private string m_Name = "New Reactor";

        private PropState[] m_Props = Array.Empty<PropState>();

        private int m_RequiredElectricity = 1;

        private int m_RequiredFuel = 1;

        private int m_RequiredWater = 1;

        /// <summary>
        /// Width and height stay zero until a valid size header is read, and Build rejects zero.
        /// </summary>
        private int m_Height;

        private int m_LineIndex;

        private RobotState m_Robot = new();

        private SurfaceState[] m_Surface = Array.Empty<SurfaceState>();

        /// <summary>
        /// Null until a [terrain] section is read; Build throws if it is still null.
        /// </summary>
        private ECellTerrain[]? m_Terrain;

        private UndergroundCell[] m_Water = Array.Empty<UndergroundCell>();

        private int m_Width;
    }
}
