// Stand-in for the Godot engine (stubs/Godot): the host and main loop. It plays the engine's window and input as text:
// one command a line in, answers out (see Run). Time is frame time: 60 frames a second.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Godot;

public static class StubHost
{
    const double c_FrameSeconds = 1.0 / 60.0;
    static string s_UserPath;
    static SceneTree s_Tree;
    static Control s_Hovered;

    /// <summary>The folder that res:// stands for (--path); by default the current folder.</summary>
    public static string ResPath { get; set; } = Directory.GetCurrentDirectory();

    /// <summary>The folder that user:// stands for: GODOT_STUB_USER_DIR, else Godot's app_userdata folder on Linux.</summary>
    public static string UserPath
    {
        get => s_UserPath ?? (Environment.GetEnvironmentVariable("GODOT_STUB_USER_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
                "godot", "app_userdata", "Subterranean Reactor Maintenance"));
        set => s_UserPath = value;
    }

    /// <summary>The feature tags that OS.HasFeature answers (--feature NAME).</summary>
    public static HashSet<string> Features { get; } = new();

    /// <summary>Frame time since the loop started, in seconds.</summary>
    public static double Seconds { get; private set; }

    internal static TextWriter Out { get; private set; } = Console.Out;

    /// <summary>Reads the engine's options: --path DIR (res://) and --feature NAME (repeatable). Others are left alone.</summary>
    public static void Configure(string[] args)
    {
        Features.Clear();
        for (int index = 0; index + 1 < args.Length; index++)
        {
            if (args[index] == "--path")
                ResPath = Path.GetFullPath(args[++index]);
            else if (args[index] == "--feature")
                Features.Add(args[++index]);
        }
    }

    /// <summary>Maps res:// and user:// paths onto real ones (creating the user folder); others stay as they are.</summary>
    public static string Globalize(string path)
    {
        if (path.StartsWith("res://"))
            return Path.Combine(ResPath, path.Substring(6));
        if (!path.StartsWith("user://"))
            return path;
        Directory.CreateDirectory(UserPath);
        return Path.Combine(UserPath, path.Substring(7));
    }

    public static int Run(Node mainNode) => Run(mainNode, Console.In, Console.Out);

    /// <summary>
    /// Adds the main node under the root window and runs frames, reading one command a line until `quit` or the end:
    /// screen | press NAME-OR-TEXT | toggle NAME | select NAME ITEM | set NAME VALUE | click NAME X Y [right] |
    /// hover NAME X Y | drag NAME X1 Y1 X2 Y2 (left button held from one point to the other) | key KEY | wait SECONDS |
    /// quit. Every command but screen and quit is followed by a second of frames.
    /// </summary>
    public static int Run(Node mainNode, TextReader input, TextWriter output)
    {
        var previousContext = SynchronizationContext.Current;
        var context = new MainLoopContext();
        SynchronizationContext.SetSynchronizationContext(context);
        Out = output;
        Seconds = 0;
        s_Hovered = null;
        AudioServer.Reset();
        ResourceLoader.Reset();
        s_Tree = new SceneTree();
        try
        {
            s_Tree.Root.EnterAsRoot(s_Tree);
            s_Tree.Root.AddChild(mainNode);
            RunFrames(context, c_FrameSeconds, false);
            while (input.ReadLine() is { } line)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                string command = line.Split(' ')[0].ToLowerInvariant();
                string[] words = Words(line.Substring(command.Length));
                if (command == "quit")
                    break;
                if (command == "screen")
                {
                    PrintScreen(s_Tree.Root, 0);
                    continue;
                }
                double seconds = 1;
                try
                {
                    seconds = Execute(command, words);
                }
                catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentException)
                {
                    Out.WriteLine($"bad command: {line}");
                }
                RunFrames(context, seconds, command == "wait");
            }
            return 0;
        }
        finally
        {
            foreach (var child in s_Tree.Root.GetChildren())
                s_Tree.Root.RemoveChild(child);
            Out.Flush();
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }

    /// <summary>Runs a callback as the engine does: an exception is printed as an error and the loop goes on.</summary>
    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            while (exception is TargetInvocationException { InnerException: { } inner })
                exception = inner;
            Out.WriteLine($"ERROR: {exception.GetType().Name}: {exception.Message}");
            Console.Error.WriteLine(exception);
        }
    }

    /// <summary>Calls each handler of a signal on its own, as separate connections are.</summary>
    internal static void Invoke(Delegate handlers, object[] args)
    {
        if (handlers == null)
            return;
        foreach (var handler in handlers.GetInvocationList())
            Guard(() => handler.DynamicInvoke(args));
    }

    /// <summary>Frames at 60 a second; with realTime they also take that long, so that background work can finish.</summary>
    static void RunFrames(MainLoopContext context, double seconds, bool realTime)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int frames = Math.Max(1, (int)Math.Round(seconds * 60));
        for (int frame = 0; frame < frames; frame++)
        {
            if (realTime && TimeSpan.FromSeconds(frame * c_FrameSeconds) - clock.Elapsed is { Ticks: > 0 } ahead)
                Thread.Sleep(ahead);
            Seconds += c_FrameSeconds;
            context.Drain();
            s_Tree.Frame(c_FrameSeconds);
        }
    }

    static double Execute(string command, string[] words)
    {
        switch (command)
        {
            case "wait":
                double seconds = Number(words[0]);
                Out.WriteLine($"waited {words[0]}");
                return seconds;
            case "key":
                var key = words[0].Length == 1 ? (Key)char.ToUpperInvariant(words[0][0]) : Enum.Parse<Key>(words[0], true);
                Out.WriteLine($"key {key}");
                s_Tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });
                return 1;
            case "press" or "toggle" or "select" or "set" or "click" or "hover" or "drag":
                Act(command, words);
                return 1;
            default:
                Out.WriteLine($"unknown command: {command}");
                return 1;
        }
    }

    static void Act(string command, string[] words)
    {
        // The name is the words left over: "press" takes them all, the others leave their arguments at the end.
        int arguments = command switch { "select" => words.Length - 1, "set" => 1, "click" => IsButtonWord(words[^1]) ? 3 : 2, "hover" => 2, "drag" => 4, _ => 0 };
        string name = string.Join(' ', words[..^arguments]);
        string[] rest = words[^arguments..];
        if (name.Length == 0)
            throw new FormatException();
        Control control = Visible(s_Tree.Root).FirstOrDefault(c => c.Name.ToString() == name)
            ?? (command == "press" ? Visible(s_Tree.Root).OfType<Button>().FirstOrDefault(b => b.Text == name) : null);
        if (control == null)
        {
            Out.WriteLine($"not found: {name}");
            return;
        }

        if (command == "drag")
        {
            var from = new Vector2((float)Number(rest[0]), (float)Number(rest[1]));
            var to = new Vector2((float)Number(rest[2]), (float)Number(rest[3]));
            Out.WriteLine($"dragged {control.Name} {rest[0]},{rest[1]} to {rest[2]},{rest[3]}");
            Hover(control, from, false);
            control.DeliverGuiInput(new InputEventMouseButton { Position = from, ButtonIndex = MouseButton.Left, Pressed = true });
            control.DeliverGuiInput(new InputEventMouseMotion { Position = to });
            control.DeliverGuiInput(new InputEventMouseButton { Position = to, ButtonIndex = MouseButton.Left, Pressed = false });
            return;
        }

        if (command is "click" or "hover")
        {
            var position = new Vector2((float)Number(rest[0]), (float)Number(rest[1]));
            bool right = rest.Length > 2 && rest[2].ToLowerInvariant() == "right";
            Out.WriteLine($"{Past(command)} {control.Name} {rest[0]},{rest[1]}{(right ? " right" : "")}");
            if (command == "hover")
                Hover(control, position, true);
            else
                Click(control, position, right ? MouseButton.Right : MouseButton.Left);
            return;
        }

        if (control is BaseButton { Disabled: true } or SpinBox { Editable: false })
        {
            Out.WriteLine($"disabled: {control.Name}");
            return;
        }
        switch (command, control)
        {
            case ("press", BaseButton):
            case ("toggle", BaseButton { ToggleMode: true }):
                Click(control, control.Size * 0.5f, MouseButton.Left);
                Out.WriteLine($"{Past(command)} {control.Name}{(control is BaseButton { ToggleMode: true } b ? b.ButtonPressed ? " on" : " off" : "")}");
                break;
            case ("select", OptionButton options):
                string item = string.Join(' ', rest);
                int index = Enumerable.Range(0, options.ItemCount).FirstOrDefault(i => options.GetItemText(i) == item, -1);
                if (index < 0 && (!int.TryParse(item, out index) || index < 0 || index >= options.ItemCount))
                {
                    Out.WriteLine($"no item {item} in {control.Name}");
                    break;
                }
                options.SelectByUser(index);
                Out.WriteLine($"selected {control.Name} {options.GetItemText(index)}");
                break;
            case ("set", Range range):
                range.Value = Number(rest[0]);
                Out.WriteLine($"set {control.Name} {Format(range.Value)}");
                break;
            default:
                Out.WriteLine($"cannot {command} {control.GetType().Name} {control.Name}");
                break;
        }
    }

    static string Past(string command) => command.EndsWith('e') ? command + "d" : command + "ed";
    static bool IsButtonWord(string word) => word.ToLowerInvariant() is "right" or "left";

    /// <summary>The mouse moves onto the control (MouseEntered when it comes from elsewhere), with a motion event if asked.</summary>
    static void Hover(Control control, Vector2 position, bool motion)
    {
        if (s_Hovered != control)
        {
            s_Hovered = control;
            control.NotifyMouseEntered();
        }
        if (motion)
            control.DeliverGuiInput(new InputEventMouseMotion { Position = position });
    }

    /// <summary>A press and a release at the position, to GuiInput and _GuiInput; an enabled button then acts on the left button.</summary>
    static void Click(Control control, Vector2 position, MouseButton button)
    {
        Hover(control, position, false);
        foreach (bool pressed in new[] { true, false })
            control.DeliverGuiInput(new InputEventMouseButton { Position = position, ButtonIndex = button, Pressed = pressed });
        if (control is BaseButton { Disabled: false } target && button == MouseButton.Left && control.IsInsideTree())
            target.Click();
    }

    /// <summary>The visible controls in tree order (inside non-control nodes such as CanvasLayer too).</summary>
    static IEnumerable<Control> Visible(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasItem { Visible: false })
                continue;
            if (child is Control control)
                yield return control;
            foreach (var inner in Visible(child))
                yield return inner;
        }
    }

    static void PrintScreen(Node node, int depth)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasItem { Visible: false })
                continue;
            if (child is Control control)
                Out.WriteLine(new string(' ', depth * 2) + Describe(control));
            PrintScreen(child, child is Control ? depth + 1 : depth);
        }
    }

    /// <summary>Type, name and what a person reads there: text, disabled, a toggle's state, a value, the selected item, a tooltip.</summary>
    static string Describe(Control control)
    {
        var line = new StringBuilder($"{control.GetType().Name} {control.Name}");
        switch (control)
        {
            case Label label when label.Text.Length > 0:
                line.Append($" \"{Escape(label.Text)}\"");
                break;
            case OptionButton options:
                line.Append($" selected=\"{Escape(options.Text)}\"");
                break;
            case Button button:
                line.Append(button.Text.Length > 0 ? $" \"{Escape(button.Text)}\"" : "");
                line.Append(button.ToggleMode ? button.ButtonPressed ? " [on]" : " [off]" : "");
                break;
            case Range range:
                line.Append($" value={Format(range.Value)}");
                break;
        }
        if (control is BaseButton { Disabled: true } or SpinBox { Editable: false })
            line.Append(" disabled");
        if (control.TooltipText.Length > 0)
            line.Append($" tooltip=\"{Escape(control.TooltipText)}\"");
        return line.ToString();
    }

    static string Escape(string text) => text.TrimEnd('\n').Replace("\n", "\\n").Replace("\"", "\\\"");
    static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
    static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Splits on spaces, keeping "quoted words" together.</summary>
    static string[] Words(string text)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in text + " ")
        {
            if (c == '"')
                quoted = !quoted;
            else if (c == ' ' && !quoted)
            {
                if (any)
                    words.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            else
                word.Append(c);
            any = true;
        }
        return words.ToArray();
    }

    /// <summary>Runs posted continuations (e.g. after `await Task.Run(...)`) on the main loop, once a frame.</summary>
    sealed class MainLoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> m_Queue = new();

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;

        public void Drain()
        {
            while (m_Queue.TryDequeue(out var item))
                Guard(() => item.Callback(item.State));
        }
    }
}
