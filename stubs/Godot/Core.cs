// Stand-in for the Godot engine (stubs/Godot): objects, names, paths, Variant and signal awaiters.
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Godot;

public enum Error
{
    Ok = 0, FileNotFound = 7, FileCantWrite = 13, CantCreate = 20, AlreadyExists = 32, ParseError = 43,
}

public partial class GodotObject : IDisposable
{
    Dictionary<StringName, List<SignalAwaiter>> m_Awaiters;
    internal bool m_Freed;

    internal static bool IsValid(GodotObject instance) => instance != null && !instance.m_Freed;

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        source.m_Awaiters ??= new();
        if (!source.m_Awaiters.TryGetValue(signal, out var list))
            source.m_Awaiters[signal] = list = new();
        list.Add(awaiter);
        return awaiter;
    }

    /// <summary>Raises a signal: its C# event handlers, each on its own, then the awaiters waiting for it.</summary>
    internal void EmitSignalTo(StringName signal, Delegate handlers, params object[] args)
    {
        StubHost.Invoke(handlers, args);
        if (m_Awaiters == null || !m_Awaiters.Remove(signal, out var list))
            return;
        foreach (var awaiter in list)
            awaiter.Resume();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}

public partial class RefCounted : GodotObject { }

public class SignalAwaiter : INotifyCompletion
{
    Action m_Continuation;
    bool m_Completed;

    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => m_Completed;
    /// <summary>
    /// Awaiting a signal always yields an empty array here, whereas Godot yields the signal's
    /// arguments.
    /// </summary>
    public Variant[] GetResult() => System.Array.Empty<Variant>();
    public void OnCompleted(Action continuation) => m_Continuation = continuation;

    internal void Resume()
    {
        m_Completed = true;
        var continuation = m_Continuation;
        m_Continuation = null;
        if (continuation != null)
            StubHost.Guard(continuation);
    }
}

public sealed class StringName
{
    readonly string m_Name;

    public StringName(string name) => m_Name = name ?? "";
    public static implicit operator StringName(string from) => new(from);
    internal bool IsEmpty => m_Name.Length == 0;
    public override string ToString() => m_Name;
    public override bool Equals(object obj) => obj is StringName other && other.m_Name == m_Name;
    public override int GetHashCode() => m_Name.GetHashCode();
}

public sealed class NodePath
{
    readonly string m_Path;

    public NodePath(string path) => m_Path = path ?? "";
    public static implicit operator NodePath(string from) => new(from);
    public override string ToString() => m_Path;
}

/// <summary>A dynamically typed value: wraps the boxed C# value.</summary>
public readonly struct Variant
{
    readonly object m_Value;

    Variant(object value) => m_Value = value;

    public object Obj => m_Value;

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new(from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);

    public static explicit operator bool(Variant from) => from.m_Value switch
    {
        null => false,
        bool value => value,
        string text => text.Length > 0,
        _ => Convert.ToDouble(from.m_Value, CultureInfo.InvariantCulture) != 0,
    };

    public static explicit operator int(Variant from) => (int)Math.Truncate((double)from);
    public static explicit operator double(Variant from) =>
        from.m_Value == null ? 0 : Convert.ToDouble(from.m_Value, CultureInfo.InvariantCulture);
}
