// Stand-in for the Godot engine (stubs/Godot): the node tree, the scene tree with its frame, timers and windows.
namespace Godot.Collections
{
    /// <summary>The engine's array, here a plain list.</summary>
    public sealed class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}

namespace Godot
{
    public partial class Node : GodotObject
    {
        static readonly List<Node> s_DeleteQueue = new();
        readonly List<Node> m_Children = new();
        Node m_Parent;
        SceneTree m_Tree;
        bool m_ReadyDone, m_QueuedForDeletion, m_Processing = true;

        public StringName Name { get; set; } = "";

        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }

        public void AddChild(Node node, bool forceReadableName = false)
        {
            // Godot logs this error and leaves the node where it is; this stub throws instead.
            if (node.m_Parent != null)
                throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.m_Parent.Name}'.");
            // forceReadableName is ignored: a clashing name always gets a number appended (Label,
            // Label2, Label3) and an empty name takes the class name, whereas Godot builds
            // readable names only when asked and otherwise generates an @-marked one.
            node.Name = UniqueChildName(node.Name.IsEmpty ? node.GetType().Name : node.Name.ToString());
            node.m_Parent = this;
            m_Children.Add(node);
            if (m_Tree == null)
                return;
            node.Enter(m_Tree);
            node.ReadyPass();
        }

        public void RemoveChild(Node node)
        {
            // As with AddChild, Godot would log this error and return, where this stub throws.
            if (node.m_Parent != this)
                throw new InvalidOperationException($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
            if (node.m_Tree != null)
                node.Exit();
            m_Children.Remove(node);
            node.m_Parent = null;
        }

        public Node GetParent() => m_Parent;
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(m_Children);
        public bool IsInsideTree() => m_Tree != null;
        public SceneTree GetTree() => m_Tree;
        public void SetProcess(bool enable) => m_Processing = enable;
        public Tween CreateTween() => new(this, m_Tree);

        public void QueueFree()
        {
            if (m_QueuedForDeletion || m_Freed)
                return;
            m_QueuedForDeletion = true;
            s_DeleteQueue.Add(this);
        }

        /// <summary>Frees the nodes queued this frame: out of the tree (_ExitTree), then no longer valid.</summary>
        internal static void FlushDeleteQueue()
        {
            var queued = s_DeleteQueue.ToArray();
            s_DeleteQueue.Clear();
            foreach (var node in queued.Where(node => !node.m_Freed))
            {
                if (node.m_Parent != null)
                    StubHost.Guard(() => node.m_Parent.RemoveChild(node));
                foreach (var freed in node.Subtree())
                    freed.m_Freed = true;
            }
        }

        public T GetNode<T>(NodePath path) where T : class => (T)(object)Resolve(path.ToString(), typeof(T));
        public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path.ToString(), null) as T;

        /// <summary>
        /// Follows a path ("A/B", "%Unique", "..", "/root/A"). No scene files exist, so with a type to create
        /// a missing node is made there (intermediate ones as containers), standing in for the scene's node.
        /// </summary>
        Node Resolve(string path, Type create)
        {
            Node current = this;
            if (path.StartsWith('/'))
            {
                current = m_Tree?.Root;
                path = path.TrimStart('/');
                if (path.StartsWith("root"))
                    path = path.Substring(4).TrimStart('/');
            }

            string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < segments.Length && current != null; index++)
            {
                string segment = segments[index];
                Node next = segment switch
                {
                    "." => current,
                    ".." => current.m_Parent,
                    _ when segment.StartsWith('%') => current.FindDescendant(segment.Substring(1)),
                    _ => current.m_Children.FirstOrDefault(child => child.Name.ToString() == segment),
                };
                if (next == null && create != null)
                {
                    bool last = index == segments.Length - 1;
                    Type type = !last ? typeof(VBoxContainer)
                        : create.IsAbstract && create.IsAssignableFrom(typeof(Control)) ? typeof(Control) : create;
                    next = (Node)Activator.CreateInstance(type);
                    next.Name = segment.TrimStart('%');
                    current.AddChild(next);
                }
                current = next;
            }
            return current;
        }

        Node FindDescendant(string name)
        {
            foreach (var child in m_Children)
            {
                if (child.Name.ToString() == name)
                    return child;
                if (child.FindDescendant(name) is { } found)
                    return found;
            }
            return null;
        }

        string UniqueChildName(string name)
        {
            string candidate = name;
            for (int number = 2; m_Children.Any(child => child.Name.ToString() == candidate); number++)
                candidate = name + number;
            return candidate;
        }

        void Enter(SceneTree tree)
        {
            m_Tree = tree;
            if (this is CanvasItem item)
                item.QueueRedraw();
            foreach (var child in m_Children.ToArray())
                if (child.m_Parent == this && child.m_Tree == null)
                    child.Enter(tree);
        }

        void ReadyPass()
        {
            foreach (var child in m_Children.ToArray())
                if (child.m_Parent == this)
                    child.ReadyPass();
            if (m_ReadyDone || m_Tree == null)
                return;
            m_ReadyDone = true;
            StubHost.Guard(_Ready);
        }

        internal void Exit()
        {
            foreach (var child in m_Children.ToArray())
                if (child.m_Tree != null)
                    child.Exit();
            StubHost.Guard(_ExitTree);
            m_Tree = null;
        }

        internal void EnterAsRoot(SceneTree tree)
        {
            Enter(tree);
            ReadyPass();
        }

        /// <summary>Engine-side work each frame whether or not the node processes (audio, timers).</summary>
        private protected virtual void InternalProcess(double delta) { }

        internal void Frame(double delta)
        {
            if (m_Processing)
                StubHost.Guard(() => _Process(delta));
            if (m_Tree != null)
                InternalProcess(delta);
        }

        /// <summary>This node and its descendants in tree order.</summary>
        internal IEnumerable<Node> Subtree()
        {
            yield return this;
            foreach (var child in m_Children.ToArray())
                foreach (var node in child.Subtree())
                    yield return node;
        }
    }

    public partial class SceneTree : GodotObject
    {
        public class SignalName { public static readonly StringName ProcessFrame = "process_frame"; }

        internal readonly List<Tween> m_Tweens = new();
        readonly List<SceneTreeTimer> m_Timers = new();
        internal bool m_InputHandled;

        public Window Root { get; } = new() { Name = "root" };
        public event Action ProcessFrame;

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            // processAlways, processInPhysics and ignoreTimeScale are ignored, so every timer
            // counts down by the frame delta after the nodes' _Process, while Godot can tick one
            // in physics frames, while paused or in unscaled time.
            var timer = new SceneTreeTimer { m_TimeLeft = timeSec };
            m_Timers.Add(timer);
            return timer;
        }

        /// <summary>One frame as the engine runs it: process_frame, _Process, timers, tweens, deletions, drawing.</summary>
        internal void Frame(double delta)
        {
            EmitSignalTo(SignalName.ProcessFrame, ProcessFrame);
            foreach (var node in Root.Subtree())
                if (node.IsInsideTree())
                    node.Frame(delta);
            foreach (var timer in m_Timers.ToArray())
            {
                timer.m_TimeLeft -= delta;
                if (timer.m_TimeLeft > 0)
                    continue;
                m_Timers.Remove(timer);
                timer.Fire();
            }
            foreach (var tween in m_Tweens.ToArray())
                if (!tween.Step(delta))
                    m_Tweens.Remove(tween);
            Node.FlushDeleteQueue();
            foreach (var item in Root.Subtree().OfType<CanvasItem>())
                item.DrawIfQueued();
        }

        /// <summary>Delivers an input event to _Input, then _UnhandledInput, from the last node up, until it is handled.</summary>
        internal void PushInput(InputEvent @event)
        {
            m_InputHandled = false;
            var nodes = Root.Subtree().Reverse().ToArray();
            foreach (var node in nodes)
                if (!m_InputHandled && node.IsInsideTree())
                    StubHost.Guard(() => node._Input(@event));
            // Godot also passes the event to Controls' GUI input and to _ShortcutInput and
            // _UnhandledKeyInput between these two stages; here nothing runs in between.
            foreach (var node in nodes)
                if (!m_InputHandled && node.IsInsideTree())
                    StubHost.Guard(() => node._UnhandledInput(@event));
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        internal double m_TimeLeft;
        public event Action Timeout;

        internal void Fire() => EmitSignalTo("timeout", Timeout);
    }

    public partial class Timer : Node
    {
        double m_TimeLeft;

        public double WaitTime { get; set; } = 1.0;
        public bool OneShot { get; set; }
        public event Action Timeout;

        public void Start(double timeSec = -1)
        {
            if (timeSec > 0)
                WaitTime = timeSec;
            m_TimeLeft = WaitTime;
        }

        public void Stop() => m_TimeLeft = 0;

        private protected override void InternalProcess(double delta)
        {
            if (m_TimeLeft <= 0)
                return;
            m_TimeLeft -= delta;
            if (m_TimeLeft > 0)
                return;
            m_TimeLeft = OneShot ? 0 : m_TimeLeft + WaitTime;
            EmitSignalTo("timeout", Timeout);
        }
    }

    public partial class Viewport : Node
    {
        /// <summary>
        /// Each call builds a new texture whose GetSize is 0 x 0, unlike Godot, whose viewport
        /// texture reports the viewport's size.
        /// </summary>
        public ViewportTexture GetTexture() => new();
    }

    public partial class SubViewport : Viewport
    {
        public Vector2I Size { get; set; } = new(512, 512);
    }

    public partial class Window : Viewport
    {
        public enum ModeEnum { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

        public float ContentScaleFactor { get; set; } = 1f;
        public ModeEnum Mode { get; set; }
    }

    public partial class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
    }
}
