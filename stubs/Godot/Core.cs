// Engine stand-in: objects, the in-memory scene tree, the frame loop and the engine singletons.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

namespace Godot;

/// <summary>An interned-name stand-in: a plain wrapper around a string.</summary>
public sealed partial class StringName
{
    /// <summary>
    /// Equals and == are not overridden, so two StringNames with the same text are unequal here,
    /// unlike Godot's; the code in this stub compares their ToString() text instead.
    /// </summary>
    private readonly string _name;

    public StringName(string name) => _name = name ?? "";

    public static implicit operator StringName(string name) => new(name);

    public override string ToString() => _name;
}

/// <summary>A plain callable wrapping a C# delegate.</summary>
public readonly partial struct Callable
{
    private readonly Action? _action;

    private Callable(Action action) => _action = action;

    public static Callable From(Action action) => new(action);

    internal void Invoke() => _action?.Invoke();
}

public partial class GodotObject
{
    private static readonly ConcurrentQueue<(GodotObject Target, string Method, object?[] Args)> s_deferredCalls = new();
    private bool _freed;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

    /// <summary>Queues a call by its engine name ("add_child", "set_text", ...); it runs at the end of the frame.</summary>
    public void CallDeferred(StringName method, params object?[] args)
    {
        s_deferredCalls.Enqueue((this, method.ToString(), args ?? Array.Empty<object?>()));
    }

    internal void MarkFreed() => _freed = true;

    internal static void FlushDeferredCalls()
    {
        while (s_deferredCalls.TryDequeue(out var call))
        {
            if (!IsInstanceValid(call.Target)) continue;
            try
            {
                CallByEngineName(call.Target, call.Method, call.Args);
            }
            catch (Exception e)
            {
                GD.PrintErr($"Deferred call '{call.Method}' on {call.Target.GetType().Name} failed: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
            }
        }
    }

    /// <summary>Calls a public method by its engine name (snake_case) or C# name; "set_x" falls back to property X.</summary>
    internal static void CallByEngineName(GodotObject target, string method, object?[] args)
    {
        var name = ToPascalCase(method);
        var candidate = target.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == name &&
                                 m.GetParameters().Length >= args.Length &&
                                 m.GetParameters().Skip(args.Length).All(p => p.IsOptional));
        if (candidate != null)
        {
            var parameters = candidate.GetParameters();
            var full = new object?[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
                full[i] = i < args.Length ? ConvertTo(args[i], parameters[i].ParameterType) : parameters[i].DefaultValue;
            candidate.Invoke(target, full);
            return;
        }

        if (method.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
        {
            SetPropertyByEngineName(target, method.Substring(4), args[0]);
            return;
        }

        GD.PrintErr($"Method '{method}' not found on {target.GetType().Name}.");
    }

    /// <summary>Sets a public property by its engine name ("scale", "modulate", "text", ...).</summary>
    internal static void SetPropertyByEngineName(GodotObject target, string property, object? value)
    {
        var info = target.GetType().GetProperty(ToPascalCase(property), BindingFlags.Public | BindingFlags.Instance);
        if (info == null || !info.CanWrite)
        {
            GD.PrintErr($"Property '{property}' not found on {target.GetType().Name}.");
            return;
        }
        info.SetValue(target, ConvertTo(value, info.PropertyType));
    }

    private static object? ConvertTo(object? value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            return Convert.ChangeType(value, type);
        return value;
    }

    private static string ToPascalCase(string name) =>
        string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
}

public partial class RefCounted : GodotObject
{
}

public partial class Node : GodotObject
{
    private static readonly ConcurrentQueue<Node> s_freeQueue = new();
    private static int s_autoNameCounter;
    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readyDone;
    private bool _queuedForDeletion;

    public string Name { get; set; } = "";

    public virtual void _Ready()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public void AddChild(Node node)
    {
        if (!IsInstanceValid(node) || !IsInstanceValid(this))
        {
            GD.PrintErr("AddChild: node is freed.");
            return;
        }
        if (node._parent != null)
        {
            GD.PrintErr($"AddChild: '{node.Name}' already has a parent '{node._parent.Name}'.");
            return;
        }

        if (string.IsNullOrEmpty(node.Name))
            node.Name = $"@{node.GetType().Name}@{Interlocked.Increment(ref s_autoNameCounter)}";
        if (_children.Any(c => c.Name == node.Name))
        {
            var n = 2;
            while (_children.Any(c => c.Name == node.Name + n)) n++;
            node.Name += n;
        }

        _children.Add(node);
        node._parent = this;
        if (_tree != null)
            node.EnterTree(_tree);
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PrintErr($"RemoveChild: '{node.Name}' is not a child of '{Name}'.");
            return;
        }
        _children.Remove(node);
        node._parent = null;
        if (node._tree != null)
            node.ExitTree();
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this)
        {
            GD.PrintErr($"MoveChild: '{childNode.Name}' is not a child of '{Name}'.");
            return;
        }
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        // An index past either end is clamped here, whereas Godot's move_child reports an invalid
        // index and leaves the order unchanged.
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    /// <summary>A copy of the child list, so callers may remove children while iterating.</summary>
    public List<Node> GetChildren() => new(_children);

    public Node? GetParent() => _parent;

    public bool IsInsideTree() => _tree != null;

    public Node GetNode(string path)
    {
        var node = GetNodeOrNull(path);
        if (node == null) GD.PrintErr($"Node not found: '{path}' (relative to '{Name}').");
        return node!;
    }

    /// <summary>Resolves "A/B", "../A", "." and absolute "/root/A" paths.</summary>
    public Node? GetNodeOrNull(string path)
    {
        Node? current = this;
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var start = 0;
        if (path.StartsWith('/'))
        {
            current = _tree?.Root;
            if (current == null || segments.Length == 0 || segments[0] != current.Name) return null;
            start = 1;
        }

        for (var i = start; i < segments.Length && current != null; i++)
        {
            var segment = segments[i];
            if (segment == ".") continue;
            // A %UniqueName segment is looked up as a plain child name here, so Godot's
            // scene-unique lookup does not work.
            current = segment == ".." ? current._parent : current._children.FirstOrDefault(c => c.Name == segment);
        }
        return current;
    }

    /// <summary>The nearest viewport at or above this node.</summary>
    public Viewport? GetViewport()
    {
        for (var node = this; node != null; node = node._parent)
            if (node is Viewport viewport) return viewport;
        return null;
    }

    /// <summary>Marks the node for deletion at the end of the frame.</summary>
    public void QueueFree()
    {
        if (!IsInstanceValid(this) || _queuedForDeletion) return;
        _queuedForDeletion = true;
        s_freeQueue.Enqueue(this);
    }

    public Tween CreateTween() => new(this);

    internal static void FlushFreeQueue()
    {
        while (s_freeQueue.TryDequeue(out var node))
            node.FreeNow();
    }

    private void FreeNow()
    {
        if (!IsInstanceValid(this)) return;
        // No exit-tree callback runs while freeing, since this Node has no _ExitTree to override,
        // unlike Godot, which calls _exit_tree on each node leaving the tree.
        _parent?.RemoveChild(this);
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.FreeNow();
        }
        MarkFreed();
    }

    internal void EnterTree(SceneTree tree)
    {
        SetTree(tree);
        PropagateReady();
    }

    private void SetTree(SceneTree? tree)
    {
        _tree = tree;
        foreach (var child in _children)
            child.SetTree(tree);
    }

    private void ExitTree() => SetTree(null);

    /// <summary>Children are readied before their parent, once per node.</summary>
    private void PropagateReady()
    {
        foreach (var child in GetChildren())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        _Ready();
    }

    internal void CollectTreeNodes(List<Node> into)
    {
        into.Add(this);
        foreach (var child in _children)
            child.CollectTreeNodes(into);
    }
}

public partial class Viewport : Node
{
    /// <summary>The stand-in screen is a plain 1920x1080.</summary>
    public Rect2 GetVisibleRect() => new(0, 0, 1920, 1080);
}

public partial class Window : Viewport
{
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
    public static partial class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    private readonly Dictionary<string, List<Callable>> _connections = new();

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.EnterTree(this);
    }

    public Window Root { get; }

    public void Connect(StringName signal, Callable callable)
    {
        var key = signal.ToString();
        if (!_connections.TryGetValue(key, out var list))
            _connections[key] = list = new List<Callable>();
        list.Add(callable);
    }

    /// <summary>
    /// Runs one frame: emits ProcessFrame, runs _Process on the nodes in the tree, finishes tweens,
    /// runs the calls queued by CallDeferred, frees the nodes queued by QueueFree, then runs the
    /// work posted to the main-thread SynchronizationContext. Call it on the main thread.
    /// </summary>
    public void Step(double delta)
    {
        if (_connections.TryGetValue(SignalName.ProcessFrame.ToString(), out var handlers))
        {
            foreach (var handler in handlers.ToArray())
                Guard("process_frame", handler.Invoke);
        }

        var nodes = new List<Node>();
        Root.CollectTreeNodes(nodes);
        foreach (var node in nodes)
        {
            if (IsInstanceValid(node) && node.IsInsideTree())
                Guard($"{node.GetType().Name}._Process", () => node._Process(delta));
        }

        Tween.FinishRunning();
        FlushDeferredCalls();
        Node.FlushFreeQueue();
        GodotSynchronizationContext.RunPosted();
    }

    private static void Guard(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            GD.PrintErr($"{what} failed: {e}");
        }
    }
}

/// <summary>
/// The main thread's SynchronizationContext: posted work runs in the next SceneTree.Step, so an
/// await in UI code resumes on the main thread. The host installs it with
/// SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext()).
/// </summary>
public partial class GodotSynchronizationContext : SynchronizationContext
{
    private static readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> s_posted = new();

    public override void Post(SendOrPostCallback d, object? state) => s_posted.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Current is GodotSynchronizationContext)
        {
            d(state);
            return;
        }

        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Post(_ =>
        {
            try { d(state); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error != null) throw error;
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the work posted before this call; work posted meanwhile waits for the next frame.</summary>
    internal static void RunPosted()
    {
        var count = s_posted.Count;
        for (var i = 0; i < count && s_posted.TryDequeue(out var work); i++)
        {
            try
            {
                work.Callback(work.State);
            }
            catch (Exception e)
            {
                GD.PrintErr($"Posted work failed: {e}");
            }
        }
    }
}

public static partial class Engine
{
    private static MainLoop? s_mainLoop;

    /// <summary>
    /// Returns null until the host calls SetMainLoop, whereas Godot always has a main loop while
    /// scripts run.
    /// </summary>
    public static MainLoop GetMainLoop() => s_mainLoop!;

    /// <summary>Host side: sets the tree that GetMainLoop returns.</summary>
    public static void SetMainLoop(MainLoop mainLoop) => s_mainLoop = mainLoop;
}

public static partial class GD
{
    public static void Print(params object?[] what) => Console.WriteLine(string.Concat(what));

    public static void PrintErr(params object?[] what) => Console.Error.WriteLine(string.Concat(what));
}

public static partial class ProjectSettings
{
    /// <summary>Host side: the folder that "user://" maps to.</summary>
    public static string UserDataDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "user");

    /// <summary>Host side: the folder that "res://" maps to.</summary>
    public static string ResDir { get; set; } = AppContext.BaseDirectory;

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return Path.Combine(UserDataDir, path.Substring("user://".Length));
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return Path.Combine(ResDir, path.Substring("res://".Length));
        return path;
    }
}

public static partial class DisplayServer
{
    private static string s_clipboard = "";

    /// <summary>
    /// The text stays in this process's memory and never reaches the system clipboard that Godot's
    /// DisplayServer uses.
    /// </summary>
    public static void ClipboardSet(string clipboard) => s_clipboard = clipboard ?? "";

    public static string ClipboardGet() => s_clipboard;
}

public static partial class Time
{
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    /// <summary>
    /// Counts from when this class's stopwatch starts, not from engine start as Godot does.
    /// </summary>
    public static ulong GetTicksMsec() => (ulong)s_clock.ElapsedMilliseconds;
}
