// Stand-in for the Godot engine (stubs/Godot): canvas items, controls, buttons, ranges and theme pieces. Drawing draws nothing.
namespace Godot;

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }

public abstract partial class CanvasItem : Node
{
    bool m_RedrawQueued;

    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;

    public virtual void _Draw() { }

    public void QueueRedraw() => m_RedrawQueued = true;

    /// <summary>Runs _Draw after QueueRedraw (and on entering the tree) while the item and its parents are visible.</summary>
    internal void DrawIfQueued()
    {
        for (Node node = this; node != null; node = node.GetParent())
            if (node is CanvasItem { Visible: false })
                return;
        if (!m_RedrawQueued)
            return;
        m_RedrawQueued = false;
        StubHost.Guard(_Draw);
    }

    /// <summary>
    /// Every draw call is accepted at any time here, while Godot reports an error when one is made
    /// outside the item's _Draw.
    /// </summary>
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 GlobalPosition { get; set; }
}

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum { None = 0, Click = 1, All = 2 }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public delegate void GuiInputEventHandler(InputEvent @event);

    Vector2 m_Size, m_MinimumSize;

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    /// <summary>
    /// MouseFilter starts at Stop for every control here, Labels included, whereas a Godot Label
    /// starts at Ignore.
    /// </summary>
    public MouseFilterEnum MouseFilter { get; set; }
    /// <summary>
    /// FocusMode starts at None for every control here, buttons included, whereas Godot's buttons
    /// start with All.
    /// </summary>
    public FocusModeEnum FocusMode { get; set; }
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }

    public event Action Resized;
    public event Action MouseEntered;
    public event GuiInputEventHandler GuiInput;

    public Vector2 Size
    {
        get => m_Size;
        set
        {
            value = value.Max(m_MinimumSize);
            if (value == m_Size)
                return;
            m_Size = value;
            EmitSignalTo("resized", Resized);
        }
    }

    /// <summary>A control is at least its minimum size, as a container would lay it out.</summary>
    public Vector2 CustomMinimumSize
    {
        get => m_MinimumSize;
        set
        {
            m_MinimumSize = value;
            Size = m_Size;
        }
    }

    /// <summary>The position on the canvas: the positions of the enclosing controls added up.</summary>
    public Vector2 GlobalPosition => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>Marks the event handled: it goes no further in _Input / _UnhandledInput.</summary>
    public void AcceptEvent()
    {
        if (GetTree() is { } tree)
            tree.m_InputHandled = true;
    }

    /// <summary>
    /// GrabFocus moves no focus here; in Godot it gives the control keyboard focus.
    /// </summary>
    public void GrabFocus() { }
    /// <summary>
    /// The theme overrides keep nothing here, while Godot stores them and applies them when the
    /// control is drawn.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }

    /// <summary>Called by the host for a mouse event over this control: GuiInput, then _GuiInput.</summary>
    internal void DeliverGuiInput(InputEvent @event)
    {
        EmitSignalTo("gui_input", GuiInput, @event);
        StubHost.Guard(() => _GuiInput(@event));
    }

    internal void NotifyMouseEntered() => EmitSignalTo("mouse_entered", MouseEntered);
}

public partial class Container : Control { }
public partial class BoxContainer : Container { }
public partial class HBoxContainer : BoxContainer { }
public partial class VBoxContainer : BoxContainer { }
public partial class CenterContainer : Container { }
public partial class PanelContainer : Container { }
public partial class GridContainer : Container { }

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    bool m_ButtonPressed;
    ButtonGroup m_Group;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public bool ButtonPressed
    {
        get => m_ButtonPressed;
        set => SetPressed(value, true);
    }

    public ButtonGroup ButtonGroup
    {
        get => m_Group;
        set
        {
            m_Group?.m_Buttons.Remove(this);
            m_Group = value;
            m_Group?.m_Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed) => SetPressed(pressed, false);

    void SetPressed(bool pressed, bool signal)
    {
        if (!ToggleMode || pressed == m_ButtonPressed)
            return;
        m_ButtonPressed = pressed;
        if (pressed && m_Group != null)
            foreach (var other in m_Group.m_Buttons.Where(other => other != this).ToArray())
                other.ButtonPressed = false;
        if (signal)
            EmitSignalTo("toggled", Toggled, pressed);
    }

    /// <summary>What a click does to an enabled button: a toggle flips (a grouped one stays on), then Pressed.</summary>
    internal void Click()
    {
        if (ToggleMode && !(m_ButtonPressed && m_Group != null))
            ButtonPressed = !m_ButtonPressed;
        EmitSignalTo("pressed", Pressed);
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool ExpandIcon { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public HorizontalAlignment IconAlignment { get; set; }
}

public partial class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}

public partial class ButtonGroup : Resource
{
    internal readonly List<BaseButton> m_Buttons = new();
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    readonly List<(string Text, int Id)> m_Items = new();

    int m_Selected = -1;
    public int ItemCount => m_Items.Count;
    public event ItemSelectedEventHandler ItemSelected;

    public void AddItem(string label, int id = -1)
    {
        m_Items.Add((label, id < 0 ? m_Items.Count : id));
        if (m_Selected < 0)
            Select(0);
    }

    public void Clear()
    {
        m_Items.Clear();
        m_Selected = -1;
        Text = "";
    }

    public void Select(int idx)
    {
        // An index out of range quietly deselects here, leaving ItemCount unchanged; Godot reports
        // an error for such an index and keeps the current selection, and only -1 deselects.
        m_Selected = idx >= 0 && idx < m_Items.Count ? idx : -1;
        Text = m_Selected < 0 ? "" : m_Items[m_Selected].Text;
    }

    public int GetSelectedId() => m_Selected < 0 ? -1 : m_Items[m_Selected].Id;
    internal string GetItemText(int idx) => m_Items[idx].Text;

    internal void SelectByUser(int idx)
    {
        Select(idx);
        EmitSignalTo("item_selected", ItemSelected, (long)idx);
    }
}

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    double m_Value, m_Min, m_Max = 100;

    public double Step { get; set; } = 0.01;
    public bool Rounded { get; set; }
    public event ValueChangedEventHandler ValueChanged;

    public double MinValue { get => m_Min; set { m_Min = value; Value = m_Value; } }
    public double MaxValue { get => m_Max; set { m_Max = value; Value = m_Value; } }

    public double Value
    {
        get => m_Value;
        set
        {
            double adjusted = Adjust(value);
            if (adjusted == m_Value)
                return;
            m_Value = adjusted;
            EmitSignalTo("value_changed", ValueChanged, adjusted);
        }
    }

    double Adjust(double value)
    {
        if (Step > 0)
            value = Math.Round((value - m_Min) / Step) * Step + m_Min;
        if (Rounded)
            value = Math.Round(value);
        return Math.Clamp(value, m_Min, Math.Max(m_Min, m_Max));
    }
}

public partial class Slider : Range
{
    public Slider() => Step = 1;
}

public partial class HSlider : Slider { }

public partial class SpinBox : Range
{
    public SpinBox() => Step = 1;
    public bool Editable { get; set; } = true;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
}

public partial class Font : Resource { }

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public partial class TextServer : GodotObject
{
    public enum AutowrapMode { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
}
