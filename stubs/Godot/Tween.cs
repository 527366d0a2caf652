// Stand-in for the Godot engine (stubs/Godot): tweens that move properties over the frames, then emit Finished.
using System.Globalization;
using System.Reflection;

namespace Godot;

public partial class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
    public enum EaseType { In, Out, InOut, OutIn }
    public class SignalName { public static readonly StringName Finished = "finished"; }

    readonly List<List<PropertyTweener>> m_Steps = new();
    readonly Node m_BoundNode;
    bool m_Parallel, m_Done;
    int m_Step;
    double m_StepTime;

    public event Action Finished;

    internal Tween(Node boundNode, SceneTree tree)
    {
        m_BoundNode = boundNode;
        tree?.m_Tweens.Add(this);
    }

    /// <summary>With true, the tweeners added next run together instead of one after another.</summary>
    public Tween SetParallel(bool parallel = true)
    {
        m_Parallel = parallel;
        return this;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var tweener = new PropertyTweener(@object, property.ToString(), finalVal.Obj, duration);
        if (!m_Parallel || m_Steps.Count == 0)
            m_Steps.Add(new List<PropertyTweener>());
        m_Steps[^1].Add(tweener);
        return tweener;
    }

    /// <summary>Advances one frame; false once the tween is done (Finished emitted) or its node is freed.</summary>
    internal bool Step(double delta)
    {
        if (m_Done || (m_BoundNode != null && !IsValid(m_BoundNode)))
            return false;
        if (m_BoundNode != null && !m_BoundNode.IsInsideTree())
            return true;
        m_StepTime += delta;
        while (m_Step < m_Steps.Count)
        {
            List<PropertyTweener> step = m_Steps[m_Step];
            foreach (var tweener in step)
                StubHost.Guard(() => tweener.Apply(m_StepTime));
            double length = step.Max(tweener => tweener.m_Delay + tweener.m_Duration);
            if (m_StepTime < length)
                return true;
            m_StepTime -= length;
            m_Step++;
        }
        m_Done = true;
        EmitSignalTo(SignalName.Finished, Finished);
        return false;
    }
}

/// <summary>Moves a property ("modulate", "modulate:a", "scale", "position", ...) linearly to its final value.</summary>
public partial class PropertyTweener : RefCounted
{
    readonly GodotObject m_Target;
    readonly string[] m_Path;
    readonly object m_Final;
    internal readonly double m_Duration;
    internal double m_Delay;
    object m_Initial;

    internal PropertyTweener(GodotObject target, string property, object final, double duration)
    {
        m_Target = target;
        m_Path = property.Split(':').Select(Pascal).ToArray();
        m_Final = final;
        m_Duration = duration;
    }

    /// <summary>
    /// Transition and ease are ignored, so each tweener moves linearly, unlike Godot, which applies
    /// the chosen curve.
    /// </summary>
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;
    public PropertyTweener SetEase(Tween.EaseType ease) => this;

    public PropertyTweener SetDelay(double delay)
    {
        m_Delay = delay;
        return this;
    }

    internal void Apply(double time)
    {
        if (time < m_Delay || !GodotObject.IsValid(m_Target))
            return;
        m_Initial ??= Read();
        double weight = m_Duration <= 0 ? 1 : Math.Min(1, (time - m_Delay) / m_Duration);
        Write(Interpolate(m_Initial, m_Final, (float)weight));
    }

    /// <summary>
    /// Only float, double, Vector2 and Color move gradually; any other type, int included, keeps
    /// its start value and jumps to the final one at the end, whereas Godot interpolates ints and
    /// other variant types too.
    /// </summary>
    static object Interpolate(object from, object to, float weight) => from switch
    {
        float value => value + ((float)Convert.ToDouble(to, CultureInfo.InvariantCulture) - value) * weight,
        double value => value + (Convert.ToDouble(to, CultureInfo.InvariantCulture) - value) * weight,
        Vector2 value => value.Lerp((Vector2)to, weight),
        Color value => value.Lerp((Color)to, weight),
        _ => weight >= 1 ? to : from,
    };

    object Read()
    {
        object value = m_Target.GetType().GetProperty(m_Path[0])!.GetValue(m_Target);
        return m_Path.Length > 1 ? value!.GetType().GetField(m_Path[1])!.GetValue(value) : value;
    }

    void Write(object value)
    {
        PropertyInfo property = m_Target.GetType().GetProperty(m_Path[0])!;
        if (m_Path.Length > 1)
        {
            object whole = property.GetValue(m_Target);
            FieldInfo field = whole!.GetType().GetField(m_Path[1])!;
            field.SetValue(whole, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            value = whole;
        }
        else if (value is IConvertible && property.PropertyType.IsPrimitive)
            value = Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
        property.SetValue(m_Target, value);
    }

    /// <summary>"modulate" -> "Modulate", "pivot_offset" -> "PivotOffset", "a" -> "A".</summary>
    static string Pascal(string name) =>
        string.Concat(name.Split('_').Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part.Substring(1)));
}
