// Stand-in for the Godot engine (stubs/Godot): files, folders and config files on the real disk
// (res:// is the game folder, user:// the per-user data folder; see StubHost), and OS feature tags.
using System.Globalization;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    FileStream m_Stream;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            var mode = flags switch { ModeFlags.Read => FileMode.Open, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create };
            var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            return new FileAccess { m_Stream = new FileStream(StubHost.Globalize(path), mode, access) };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool FileExists(string path) => File.Exists(StubHost.Globalize(path));

    public static string GetFileAsString(string path)
    {
        string file = StubHost.Globalize(path);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public bool StoreString(string @string)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(@string);
        m_Stream.Write(bytes, 0, bytes.Length);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        m_Stream?.Dispose();
        m_Stream = null;
    }
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(StubHost.Globalize(path));
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Error.CantCreate;
        }
    }
}

/// <summary>Godot's config text: [section] lines, then key=value lines with bools, ints, floats and quoted strings.</summary>
public partial class ConfigFile : RefCounted
{
    readonly Dictionary<string, Dictionary<string, Variant>> m_Sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (value.Obj == null)
        {
            // Erasing the last key of a section keeps the section here, so Save still writes its
            // header; Godot drops a section once it is empty.
            if (m_Sections.TryGetValue(section, out var keys))
                keys.Remove(key);
            return;
        }
        if (!m_Sections.TryGetValue(section, out var values))
            m_Sections[section] = values = new();
        values[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        m_Sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

    public Error Load(string path)
    {
        string file = StubHost.Globalize(path);
        if (!File.Exists(file))
            return Error.FileNotFound;
        m_Sections.Clear();
        string section = "";
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#')
                continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1];
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals <= 0)
                return Error.ParseError;
            SetValue(section, line[..equals].Trim(), Parse(line[(equals + 1)..].Trim()));
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, values) in m_Sections)
        {
            text.Append(text.Length > 0 ? "\n" : "").Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in values)
                text.Append(key).Append('=').Append(Format(value.Obj)).Append('\n');
        }
        try
        {
            File.WriteAllText(StubHost.Globalize(path), text.ToString());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantWrite;
        }
    }

    static string Format(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        float or double => Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.0################", CultureInfo.InvariantCulture),
        string or StringName => "\"" + value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    static Variant Parse(string text)
    {
        if (text is "true" or "false")
            return text == "true";
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return text[1..^1].Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
            return integer;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            return number;
        // Any other value, such as Vector2(1, 2) or an array, comes back as its raw text string
        // here, while Godot parses the full Variant text syntax.
        return text;
    }
}

public static partial class OS
{
    /// <summary>The feature tags given to the host (--feature NAME).</summary>
    public static bool HasFeature(string tagName) => StubHost.Features.Contains(tagName);
}
