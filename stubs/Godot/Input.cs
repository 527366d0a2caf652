// Stand-in for the Godot engine (stubs/Godot): input events, keys, mouse buttons and the Input singleton (cursor calls do nothing).
namespace Godot;

public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public enum Key : long
{
    None = 0, Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    Insert = 4194311, Delete = 4194312, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320,
    Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326,
    Alt = 4194328, F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Space = 32, Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}

public partial class InputEvent : Resource
{
    public virtual bool IsPressed() => false;
}

public partial class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse { }

public static partial class Input
{
    public enum CursorShape
    {
        Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help,
    }

    /// <summary>
    /// Does nothing in this stub, unlike Godot, which sets the image as the mouse cursor for the
    /// given shape.
    /// </summary>
    public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
}
