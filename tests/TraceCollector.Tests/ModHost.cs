using System.Net.Http.Json;
using System.Text.Json;
using Godot;
using LadderServer;
using MegaCrit.Sts2.Host;
using Microsoft.AspNetCore.Builder;
using TraceCollector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TraceCollector.Tests;

/// <summary>
/// The game as the mod sees it, once per test process: the backend stand-in on 127.0.0.1, the
/// engine tree and game singletons in a temp user folder, and ModEntry.Initialize called once.
/// </summary>
public static class ModHost
{
    public const ulong PlayerId = 10001;
    public static readonly string UserDir = Path.Combine(Path.GetTempPath(), "stl-tests-" + Guid.NewGuid().ToString("N"));
    public static WebApplication Server { get; }
    public static string Url { get; }
    public static readonly HttpClient Http = new();
    public static readonly List<string> Log = new();

    static ModHost()
    {
        Server = LadderApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--update-dir", Path.Combine(UserDir, "update") });
        Server.StartAsync().GetAwaiter().GetResult();
        Url = LadderApp.BoundUrl(Server);
        // Before BackendConfig is first touched.
        Environment.SetEnvironmentVariable("LADDER_SITE_BASE", Url);
        Console.SetOut(new LogWriter(Console.Out));
        GameHost.Setup(UserDir, playerId: PlayerId);
        ModEntry.Initialize();
        Pump(2);
    }

    /// <summary>Makes sure the game is up with the mod loaded.</summary>
    public static void Start() { }

    /// <summary>Makes this thread the engine's main thread: the UI's awaits resume in its frames.</summary>
    private static void MainThread() => SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());

    /// <summary>Runs frames on this thread as the engine's main thread.</summary>
    public static void Pump(int frames = 1)
    {
        MainThread();
        for (var i = 0; i < frames; i++) GameHost.Frame();
    }

    /// <summary>Runs frames (about 100 a second) until the condition holds; false on time-out.</summary>
    public static bool PumpUntil(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Pump();
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return condition();
    }

    public static void Click(string text)
    {
        MainThread();
        Assert.Null(GameHost.Click(text));
    }

    public static bool Shows(string text) => GameHost.FindVisible(text) != null;

    public static string Ui() => GameHost.DumpOverlay();

    /// <summary>Presses the panel's back button until the main page shows.</summary>
    public static void Home()
    {
        // The panel's ← is a glyph label over its button (a history page has a pager ← too).
        static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
        MainThread();
        for (var i = 0; i < 8 && GameHost.OverlayRoots.SelectMany(All).OfType<Label>()
                 .FirstOrDefault(l => l.Text == "←" && l.IsVisibleInTree()) is { } glyph; i++)
        {
            ((BaseButton)glyph.GetParent().GetChildren()[0]).EmitSignalPressed();
            Pump();
        }
        Assert.True(Shows("Match History"), Ui());
    }

    /// <summary>The folder of the run the mod started recording last.</summary>
    public static string RunDir()
    {
        lock (Log)
            return Path.Combine(RunsDir, Log.Last(l => l.Contains("Started recording run: ")).Split("run: ")[1].Split(' ')[0]);
    }

    /// <summary>A call to the backend as the second player would make it.</summary>
    public static JsonElement Api(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, Url + "/api" + path);
        if (body != null) req.Content = JsonContent.Create(body);
        var resp = Http.Send(req);
        var text = resp.Content.ReadAsStringAsync().Result;
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static string TraceDir => Path.Combine(ModEntry.ModDir, "traces");
    public static string RunsDir => Path.Combine(ModEntry.ModDir, "runs");

    /// <summary>Keeps what the game prints, so tests can read the mod's log.</summary>
    private sealed class LogWriter(TextWriter inner) : TextWriter
    {
        public override System.Text.Encoding Encoding => inner.Encoding;
        public override void WriteLine(string? value)
        {
            lock (Log) Log.Add(value ?? "");
            inner.WriteLine(value);
        }
    }
}
