// Part of the game stand-in (stubs/Game): the game's start. Sets up the game, loads the mods,
// then runs frames (about 30 a second) and one typed command per stdin line between frames.
using System.Collections.Concurrent;
using System.Globalization;
using MegaCrit.Sts2.Core.Rooms;

namespace MegaCrit.Sts2.Host;

public static class Program
{
    private const string Help = """
        commands (indices start at 0; TARGET = index among living enemies):
          help | state | quit | wait SECONDS
          ui                       the mod's overlay as a tree
          click TEXT | type TEXT | drag TEXT DX DY
          start CHARACTER [SEED] [ASCENSION]   new run (Warden, Tinker, Seer)
          map                      open the map        go COL ROW   enter a map node
          play CARD [TARGET] | end | potion SLOT [TARGET] | discard SLOT
          choose I [J ...]         answer the open card choice (hand, deck or generic)
          win | lose               all enemies die / the player dies
          reward I | card I|skip | leave     rewards screen (leave = proceed button)
          proceed                  leave the boss's rewards: next act
          option I                 event option
          tool Small|Big | cell X Y          crystal sphere
          buy card|potion|relic I | buy remove
          rest I | chest | relic I | skip    rest site, treasure
          console TEXT             dev console command (gold N, heal N, kill, help)
          endrun won|died|abandoned          end the run, back to the main menu
          history                  open the run history
        """;

    public static int Main(string[] args)
    {
        string? modsDir = null, userDir = "user", version = "v0.103.2";
        ulong playerId = 10001;
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--mods": modsDir = Next(); break;
                case "--user": userDir = Next(); break;
                case "--version": version = Next(); break;
                case "--player": playerId = ulong.Parse(Next(), CultureInfo.InvariantCulture); break;
                default:
                    Console.Error.WriteLine($"unknown option {args[i]}\nusage: sts2 [--mods DIR] [--user DIR] [--version V] [--player ID]");
                    return 2;
            }
        }
        modsDir ??= Path.Combine(AppContext.BaseDirectory, "mods");
        GameHost.Setup(userDir, version, playerId);
        Console.WriteLine($"[Game] version {version}, player {playerId}, user folder {Path.GetFullPath(userDir)}");
        var mods = GameHost.LoadMods(modsDir);
        Console.WriteLine($"[Game] {mods.Count} mod(s) loaded from {Path.GetFullPath(modsDir)}. Type 'help'.");
        var lines = new BlockingCollection<string?>();
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.Add(null);
        }) { IsBackground = true };
        reader.Start();
        var echo = Console.IsInputRedirected;
        var waitUntil = DateTime.MinValue;
        while (true)
        {
            var frameStart = DateTime.UtcNow;
            GameHost.Frame();
            if (DateTime.UtcNow >= waitUntil && lines.TryTake(out var line))
            {
                if (line == null) break;
                if (echo && line.Trim().Length > 0) Console.WriteLine($"> {line}");
                var (quit, wait) = Run(line);
                if (quit) break;
                if (wait > 0) waitUntil = DateTime.UtcNow.AddSeconds(wait);
            }
            var rest = TimeSpan.FromSeconds(GameHost.FrameSeconds) - (DateTime.UtcNow - frameStart);
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
        }
        GameHost.Frame();
        Console.Out.Flush();
        return 0;
    }

    // Runs one command line and prints its result; returns whether to quit and how long to wait.
    private static (bool Quit, double Wait) Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return (false, 0);
        var rest = line.Trim()[words[0].Length..].Trim();
        int Int(int index) => index < words.Length && int.TryParse(words[index], out var n) ? n : throw new MoveException($"'{words[0]}' needs a number at {index}");
        int? OptInt(int index) => index < words.Length ? Int(index) : null;
        string result = "ok";
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "help": result = Help.TrimEnd(); break;
                case "quit": case "exit": return (true, 0);
                case "wait":
                    var seconds = double.Parse(words.ElementAtOrDefault(1) ?? "1", CultureInfo.InvariantCulture);
                    Console.WriteLine($"ok (waiting {seconds}s)");
                    return (false, seconds);
                case "state": result = Moves.Describe(); break;
                case "ui": result = GameHost.DumpOverlay(); break;
                case "click": result = GameHost.Click(rest) is { } clickError ? $"error: {clickError}" : "ok"; break;
                case "type": result = GameHost.Type(rest) is { } typeError ? $"error: {typeError}" : "ok"; break;
                case "drag":
                    if (words.Length < 4) throw new MoveException("drag TEXT DX DY");
                    var text = string.Join(' ', words[1..^2]);
                    result = GameHost.Drag(text, float.Parse(words[^2], CultureInfo.InvariantCulture), float.Parse(words[^1], CultureInfo.InvariantCulture)) is { } dragError
                        ? $"error: {dragError}" : "ok";
                    break;
                case "start":
                    var run = Moves.StartRun(words.ElementAtOrDefault(1) ?? "Warden", words.ElementAtOrDefault(2), OptInt(3) ?? 0);
                    result = $"ok: run started, seed {run.Rng.StringSeed}, {run.Acts.Count} acts ({string.Join(", ", run.Acts.Select(a => a.Id))})";
                    break;
                case "map":
                    var points = Moves.OpenMap();
                    result = $"ok: can go to {string.Join(", ", points.Select(p => $"({p.Coord.col},{p.Coord.row}) {p.PointType}"))}";
                    break;
                case "go":
                    var room = Moves.EnterNode(Int(1), Int(2));
                    result = $"ok: entered {room.GetType().Name}";
                    break;
                case "play": Moves.PlayCard(Int(1), OptInt(2)); break;
                case "end": Moves.EndTurn(); break;
                case "potion": Moves.UsePotion(Int(1), OptInt(2)); break;
                case "discard": Moves.DiscardPotion(Int(1)); break;
                case "choose": Moves.Choose(words.Skip(1).Select((_, i) => Int(i + 1)).ToArray()); break;
                case "win": Moves.Win(); break;
                case "lose": Moves.Lose(); break;
                case "reward": Moves.ClaimReward(Int(1)); break;
                case "card": Moves.PickRewardCard(words.ElementAtOrDefault(1) == "skip" ? null : Int(1)); break;
                case "leave": case "proceed": Moves.LeaveRewards(); break;
                case "option": Moves.ChooseEventOption(Int(1)); break;
                case "tool": Moves.SetSphereTool(words.ElementAtOrDefault(1) ?? ""); break;
                case "cell": Moves.ClickSphereCell(Int(1), Int(2)); break;
                case "buy": Moves.Buy(words.ElementAtOrDefault(1) ?? "", OptInt(2) ?? 0); break;
                case "rest": Moves.Rest(Int(1)); break;
                case "chest": Moves.OpenChest(); break;
                case "relic": Moves.PickChestRelic(Int(1)); break;
                case "skip": Moves.PickChestRelic(null); break;
                case "console": result = $"ok: {Moves.ConsoleCommand(rest)}"; break;
                case "endrun": Moves.EndRun(words.ElementAtOrDefault(1) ?? ""); break;
                case "history":
                    var history = Moves.OpenRunHistory();
                    result = $"ok: {history.RunNames.Count} runs{(history.RunNames.Count > 0 ? "; " + history.DetailsText : "")}";
                    break;
                default: result = $"error: unknown command '{words[0]}' (type 'help')"; break;
            }
        }
        catch (MoveException e)
        {
            result = $"error: {e.Message}";
        }
        catch (Exception e)
        {
            result = $"error: {e.GetType().Name}: {e.Message}";
        }
        Console.WriteLine(result);
        return (false, 0);
    }
}
