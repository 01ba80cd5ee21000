// Part of the game stand-in (stubs/Game): the host's setup (engine tree, game singletons), mod
// loading, the frame loop and simulated mouse/keyboard input on the visible controls.
using System.Reflection;
using System.Text;
using Godot;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Host;

public static class GameHost
{
    public const double FrameSeconds = 1.0 / 30;
    public static SceneTree Tree { get; private set; } = null!;

    // Starts the game without mods: the user folder for user://, the game version, the signed-in
    // player, the engine tree with its main-thread context, and the game's root node on the main menu.
    public static SceneTree Setup(string userDir, string version = "v0.103.2", ulong playerId = 10001)
    {
        ProjectSettings.UserDataDir = Path.GetFullPath(userDir);
        Directory.CreateDirectory(ProjectSettings.UserDataDir);
        ReleaseInfoManager.Instance.SetVersion(version);
        PlatformUtil.LocalPlayerId = playerId;
        SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
        Tree = new SceneTree();
        Engine.SetMainLoop(Tree);
        LocManager.Initialize();
        var game = new NGame();
        Tree.Root.AddChild(game);
        game.RootSceneContainer.SetCurrentScene(new NMainMenu());
        return Tree;
    }

    // Loads every mod DLL in the folder and its subfolders that has a [ModInitializer] type, then
    // calls each initializer; the game counts as modded from then on. Returns the loaded files.
    public static IReadOnlyList<string> LoadMods(string modsDir)
    {
        var loaded = new List<string>();
        if (!Directory.Exists(modsDir))
        {
            GD.Print($"[Mods] no mods folder at {modsDir}");
            return loaded;
        }
        var files = Directory.GetFiles(modsDir, "*.dll")
            .Concat(Directory.GetDirectories(modsDir).SelectMany(d => Directory.GetFiles(d, "*.dll")));
        var initializers = new List<(string File, MethodInfo Method)>();
        foreach (var file in files.Select(Path.GetFullPath))
        {
            try
            {
                var assembly = Assembly.LoadFrom(file);
                foreach (var type in SafeTypes(assembly))
                {
                    var attribute = type.GetCustomAttribute<ModInitializerAttribute>();
                    if (attribute == null) continue;
                    var method = type.GetMethod(attribute.InitializerMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (method == null) GD.PrintErr($"[Mods] {type.FullName}.{attribute.InitializerMethod} not found");
                    else initializers.Add((file, method));
                }
            }
            catch (Exception e) when (e is BadImageFormatException or FileLoadException)
            {
                // Not a .NET assembly, or a dependency already loaded: not a mod.
            }
        }
        if (initializers.Count > 0) UserDataPathProvider.IsRunningModded = true;
        foreach (var (file, method) in initializers)
        {
            GD.Print($"[Mods] loading {Path.GetFileName(file)}: {method.DeclaringType!.FullName}.{method.Name}()");
            try
            {
                method.Invoke(null, null);
                loaded.Add(file);
            }
            catch (TargetInvocationException e)
            {
                GD.PrintErr($"[Mods] {Path.GetFileName(file)} failed to initialize: {e.InnerException}");
            }
        }
        return loaded;
    }

    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
    }

    // One frame of the engine tree.
    public static void Frame() => Tree.Step(FrameSeconds);

    // ── Simulated input ────────────────────────────────────

    // The nodes the mods added to the root (everything but the game's own root node).
    public static IEnumerable<Node> OverlayRoots => Tree.Root.GetChildren().Where(n => n is not NGame);

    public static string DumpOverlay()
    {
        var sb = new StringBuilder();
        foreach (var root in OverlayRoots) Dump(root, 0, sb);
        return sb.Length == 0 ? "(no overlay)" : sb.ToString().TrimEnd();
    }

    private static void Dump(Node node, int depth, StringBuilder sb)
    {
        sb.Append(new string(' ', depth * 2)).Append(node.GetType().Name);
        var text = TextOf(node);
        if (text != null) sb.Append($" \"{text}\"");
        if (node is CanvasItem item) sb.Append(item.Visible ? " visible" : " hidden");
        if (node is BaseButton { Disabled: true }) sb.Append(" disabled");
        sb.Append('\n');
        foreach (var child in node.GetChildren()) Dump(child, depth + 1, sb);
    }

    private static string? TextOf(Node node) => node switch
    {
        Button b => b.Text,
        Label l => l.Text,
        LineEdit e => e.Text,
        _ => null,
    };

    private static IEnumerable<Node> All(Node node) => new[] { node }.Concat(node.GetChildren().SelectMany(All));

    // The first visible control that shows the text: the overlay first, then the game's screens.
    public static Control? FindVisible(string text) =>
        OverlayRoots.Concat(Tree.Root.GetChildren().OfType<NGame>()).SelectMany(All).OfType<Control>()
            .FirstOrDefault(c => c.IsVisibleInTree() && string.Equals(TextOf(c)?.Trim(), text.Trim(), StringComparison.Ordinal));

    // The control that gets the mouse over this one: itself unless it ignores the mouse, then a button beside or under it.
    private static Control? Receiver(Control control)
    {
        for (Control? current = control; current != null; current = current.GetParent() as Control)
        {
            if (current.MouseFilter != Control.MouseFilterEnum.Ignore) return current;
            var button = current.GetParent()?.GetChildren().OfType<BaseButton>().FirstOrDefault(b => b.IsVisibleInTree());
            if (button != null) return button;
        }
        return null;
    }

    public static Vector2 GlobalPositionOf(Node node)
    {
        var position = new Vector2(0, 0);
        for (var current = node; current != null; current = current.GetParent())
            position += current switch { Control c => c.Position, Node2D n => n.Position, _ => new Vector2(0, 0) };
        return position;
    }

    // GuiInput goes to the receiver and on up through controls that pass the mouse.
    private static void SendGuiInput(Control receiver, InputEvent @event)
    {
        for (Control? current = receiver; current != null; current = current.GetParent() as Control)
        {
            current.EmitSignalGuiInput(@event);
            if (current.MouseFilter != Control.MouseFilterEnum.Pass) break;
        }
    }

    private static InputEventMouseButton Mouse(Vector2 at, bool pressed) =>
        new() { ButtonIndex = MouseButton.Left, Pressed = pressed, GlobalPosition = at };

    // Clicks the visible control showing the text, as the engine would; returns an error or null.
    public static string? Click(string text)
    {
        var control = FindVisible(text);
        if (control == null) return $"no visible control shows \"{text}\"";
        var receiver = Receiver(control);
        if (receiver == null) return $"\"{text}\" does not take the mouse";
        var at = GlobalPositionOf(receiver) + receiver.Size * 0.5f;
        receiver.EmitSignalMouseEntered();
        SendGuiInput(receiver, Mouse(at, true));
        var button = receiver as BaseButton;
        if (button is { Disabled: false }) button.EmitSignalButtonDown();
        SendGuiInput(receiver, Mouse(at, false));
        if (button is { Disabled: false }) { button.EmitSignalButtonUp(); button.EmitSignalPressed(); }
        return button is { Disabled: true } ? $"\"{text}\" is disabled" : null;
    }

    // Presses on the control showing the text, moves the mouse by (dx, dy) and releases.
    public static string? Drag(string text, float dx, float dy)
    {
        var control = FindVisible(text);
        if (control == null) return $"no visible control shows \"{text}\"";
        var receiver = Receiver(control);
        if (receiver == null) return $"\"{text}\" does not take the mouse";
        var from = GlobalPositionOf(receiver) + receiver.Size * 0.5f;
        var to = from + new Vector2(dx, dy);
        SendGuiInput(receiver, Mouse(from, true));
        for (var i = 1; i <= 4; i++)
            SendGuiInput(receiver, new InputEventMouseMotion { GlobalPosition = from + new Vector2(dx, dy) * (i / 4f) });
        SendGuiInput(receiver, Mouse(to, false));
        return null;
    }

    // Focuses the first visible text field and types the text into it.
    public static string? Type(string text)
    {
        var field = OverlayRoots.Concat(Tree.Root.GetChildren().OfType<NGame>()).SelectMany(All).OfType<LineEdit>()
            .FirstOrDefault(e => e.IsVisibleInTree());
        if (field == null) return "no visible text field";
        field.EmitSignalFocusEntered();
        field.Text = text;
        return null;
    }
}
