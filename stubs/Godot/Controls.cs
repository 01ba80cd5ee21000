// Engine stand-in: canvas items, controls, input events and tweens, as plain state.
// Signals are C# events; the host raises them with the public EmitSignal* methods.
namespace Godot;

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
}

public enum VerticalAlignment
{
    Top,
    Center,
}

public enum MouseButton
{
    None,
    Left,
}

public partial class TextServer : GodotObject
{
    /// <summary>
    /// WordSmart is 1 here, while in Godot's TextServer it is 3.
    /// </summary>
    public enum AutowrapMode
    {
        Off,
        WordSmart,
    }
}

public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;

    /// <summary>True when this item and its canvas-item ancestors are visible and it is in the tree.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? node = this; node is CanvasItem item; node = node.GetParent())
            if (!item.Visible) return false;
        return true;
    }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
}

public partial class Line2D : Node2D
{
    public Vector2[] Points { get; set; } = Array.Empty<Vector2>();
    public bool Closed { get; set; }
    public float Width { get; set; } = 10f;
    public Color DefaultColor { get; set; } = Colors.White;
    public bool Antialiased { get; set; }
}

public partial class Control : CanvasItem
{
    [Flags]
    public enum SizeFlags
    {
        Fill = 1,
        ExpandFill = 3,
        ShrinkCenter = 4,
    }

    public enum MouseFilterEnum
    {
        Stop,
        Pass,
        Ignore,
    }

    /// <summary>
    /// Only two of Godot's focus modes exist here, and All is 1, whereas Godot's FOCUS_ALL is 2, so
    /// casts to or from int give different values.
    /// </summary>
    public enum FocusModeEnum
    {
        None,
        All,
    }

    public enum CursorShape
    {
        Arrow,
        PointingHand,
    }

    /// <summary>
    /// FullRect is 2 here, whereas Godot's PRESET_FULL_RECT is 15, and the presets Godot has
    /// between them are absent.
    /// </summary>
    public enum LayoutPreset
    {
        TopLeft,
        TopRight,
        FullRect,
    }

    private readonly Dictionary<string, Color> _colorOverrides = new();
    private readonly Dictionary<string, int> _constantOverrides = new();
    private readonly Dictionary<string, int> _fontSizeOverrides = new();
    private readonly Dictionary<string, Font> _fontOverrides = new();
    private readonly Dictionary<string, StyleBox> _styleboxOverrides = new();
    private Vector2 _size;
    private bool _hasFocus;

    public event Action<InputEvent>? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? Resized;

    public Vector2 Position { get; set; }

    /// <summary>Setting a different size raises Resized.</summary>
    public Vector2 Size
    {
        get => _size;
        set
        {
            // Any size is accepted here, whereas Godot keeps a control no smaller than its
            // combined minimum size.
            if (_size.X == value.X && _size.Y == value.Y) return;
            _size = value;
            Resized?.Invoke();
        }
    }

    public Vector2 CustomMinimumSize { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public CursorShape MouseDefaultCursorShape { get; set; } = CursorShape.Arrow;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public bool ClipContents { get; set; }
    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }

    public void SetAnchorsPreset(LayoutPreset preset)
    {
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
        {
            LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
            LayoutPreset.FullRect => (0f, 0f, 1f, 1f),
            _ => (0f, 0f, 0f, 0f),
        };
    }

    /// <summary>Sets the anchors; a full-rect preset also fills the parent control at once.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset)
    {
        SetAnchorsPreset(preset);
        // Only FullRect moves or resizes the control here; for TopLeft and TopRight the position
        // and size stay as they were, whereas Godot sets the offsets so the control sits at that
        // corner of its parent.
        if (preset == LayoutPreset.FullRect)
        {
            Position = default;
            if (GetParent() is Control parent) Size = parent.Size;
        }
    }

    /// <summary>Shrinks the control to its minimum size.</summary>
    public void ResetSize() => Size = CustomMinimumSize;

    /// <summary>
    /// Only EmitSignalFocusEntered sets this flag and nothing clears it, so a control that once had
    /// focus keeps reporting it, unlike Godot, where focus moves to one control at a time.
    /// </summary>
    public bool HasFocus() => _hasFocus;

    public void AddThemeColorOverride(StringName name, Color color) => _colorOverrides[name.ToString()] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => _constantOverrides[name.ToString()] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizeOverrides[name.ToString()] = fontSize;

    public void AddThemeFontOverride(StringName name, Font font) => _fontOverrides[name.ToString()] = font;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxOverrides[name.ToString()] = stylebox;

    /// <summary>The font override of that name, or null when none was set.</summary>
    public Font? GetThemeFont(StringName name) => _fontOverrides.GetValueOrDefault(name.ToString());

    public void EmitSignalGuiInput(InputEvent @event) => GuiInput?.Invoke(@event);

    public void EmitSignalMouseEntered() => MouseEntered?.Invoke();

    /// <summary>Gives the control focus, then raises FocusEntered.</summary>
    public void EmitSignalFocusEntered()
    {
        _hasFocus = true;
        FocusEntered?.Invoke();
    }
}

public partial class BaseButton : Control
{
    public event Action? Pressed;
    public event Action? ButtonDown;
    public event Action? ButtonUp;

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool Disabled { get; set; }

    /// <summary>
    /// Raises Pressed even while Disabled is true, whereas a disabled Godot button does not emit
    /// pressed.
    /// </summary>
    public void EmitSignalPressed() => Pressed?.Invoke();

    public void EmitSignalButtonDown() => ButtonDown?.Invoke();

    public void EmitSignalButtonUp() => ButtonUp?.Invoke();
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool Flat { get; set; }
}

public partial class Label : Control
{
    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
}

public partial class LineEdit : Control
{
    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Left;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum
    {
        KeepSize,
        IgnoreSize,
    }

    public enum StretchModeEnum
    {
        Scale,
    }

    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;
    public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class Container : Control
{
    // Containers let the mouse pass to their parents, as in the engine.
    public Container() => MouseFilter = MouseFilterEnum.Pass;
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode
    {
        Begin,
        Center,
    }

    public AlignmentMode Alignment { get; set; } = AlignmentMode.Begin;
}

public partial class VBoxContainer : BoxContainer
{
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class MarginContainer : Container
{
}

public partial class PanelContainer : Container
{
}

public partial class CenterContainer : Container
{
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode
    {
        Disabled,
        Auto,
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class InputEvent : Resource
{
}

public partial class InputEventMouse : InputEvent
{
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse
{
}

/// <summary>
/// A tween that sets each tweened property to its final value at once; Finished is raised in the
/// next frame unless the tween was killed or its node freed.
/// </summary>
public partial class Tween : RefCounted
{
    public enum EaseType
    {
        In,
        Out,
    }

    public enum TransitionType
    {
        Linear,
        Cubic,
    }

    private static readonly List<Tween> s_running = new();
    private readonly Node _boundNode;
    private bool _parallel;

    internal Tween(Node boundNode)
    {
        _boundNode = boundNode;
        s_running.Add(this);
    }

    public event Action? Finished;

    public Tween SetParallel(bool parallel = true)
    {
        _parallel = parallel;
        return this;
    }

    public PropertyTweener TweenProperty(GodotObject @object, string property, object finalVal, double duration)
    {
        SetPropertyByEngineName(@object, property, finalVal);
        return new PropertyTweener();
    }

    public void Kill() => s_running.Remove(this);

    internal static void FinishRunning()
    {
        var finished = s_running.ToArray();
        s_running.Clear();
        foreach (var tween in finished)
        {
            if (!IsInstanceValid(tween._boundNode)) continue;
            try
            {
                tween.Finished?.Invoke();
            }
            catch (Exception e)
            {
                GD.PrintErr($"Tween.Finished failed: {e}");
            }
        }
    }
}

public partial class Tweener : RefCounted
{
}

public partial class PropertyTweener : Tweener
{
    private Tween.EaseType _ease = Tween.EaseType.In;
    private Tween.TransitionType _trans = Tween.TransitionType.Linear;

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        _ease = ease;
        return this;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        _trans = trans;
        return this;
    }
}
