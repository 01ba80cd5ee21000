// Backend stand-in: the in-memory state (uploads, players, queue, matches) and the ladder rules.
// Everything is computed from what clients send; one instance per app, guarded by Gate.
using System.Text.Json;

namespace LadderServer;

public sealed class LadderOptions
{
    public string? UpdateDir { get; set; }
    public int MatchTimeoutSeconds { get; set; } = 3600;
    public int QueueTimeoutSeconds { get; set; } = 300;
    public int Ascension { get; set; }
    public string[] Characters { get; set; } = { "Warden", "Tinker", "Seer" };
}

public sealed record TraceUpload(string FileName, byte[] Data);

public sealed class PlayerRecord
{
    public string SteamId { get; init; } = "";
    public string Name { get; set; } = "";
    public int Elo { get; set; } = 1500;
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public bool Ranked { get; set; }
}

public sealed class MatchSide
{
    public string SteamId { get; init; } = "";
    public int EloAtStart { get; init; }
    public int Floor { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    /// <summary>Uploaded run blocks by file name (a re-upload replaces the earlier bytes).</summary>
    public Dictionary<string, byte[]> Blocks { get; } = new(StringComparer.Ordinal);
    public string? Result { get; set; }
    public string? Outcome { get; set; }
    public int EloChange { get; set; }
}

public sealed class Match
{
    public string Code { get; init; } = "";
    public bool Ranked { get; init; }
    public string Seed { get; init; } = "";
    public string Character { get; init; } = "";
    public int Ascension { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? ResolvedUtc { get; set; }
    public MatchSide Host { get; init; } = new();
    public MatchSide? Guest { get; set; }
    public string Status => ResolvedUtc != null ? "done" : Guest != null ? "playing" : "waiting";
    public MatchSide? SideOf(string steamId) =>
        Host.SteamId == steamId ? Host : Guest?.SteamId == steamId ? Guest : null;
    public MatchSide? OpponentOf(string steamId) =>
        Host.SteamId == steamId ? Guest : Guest?.SteamId == steamId ? Host : null;
}

public sealed class LadderState
{
    public static readonly string[] ValidResults = { "boss_killed", "died", "abandoned" };
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public object Gate { get; } = new();
    public LadderOptions Options { get; }
    public List<TraceUpload> Uploads { get; } = new();
    public Dictionary<string, PlayerRecord> Players { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Match> Matches { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Waiting players in arrival order.</summary>
    public List<(string SteamId, DateTime SinceUtc)> Queue { get; } = new();
    /// <summary>Last queue outcome per player: a match code, or "expired".</summary>
    public Dictionary<string, string> QueueOutcome { get; } = new(StringComparer.Ordinal);
    /// <summary>Clock used for timers and expiry; tests may replace it.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    private readonly Random _rng = new();

    public LadderState(LadderOptions options) => Options = options;

    public PlayerRecord Touch(string steamId, string? name)
    {
        if (!Players.TryGetValue(steamId, out var p))
            Players[steamId] = p = new PlayerRecord { SteamId = steamId };
        if (!string.IsNullOrWhiteSpace(name)) p.Name = name.Trim();
        return p;
    }

    public string NameOf(string steamId) => Players.TryGetValue(steamId, out var p) ? p.Name : "";

    private string RandomString(int length) =>
        new(Enumerable.Range(0, length).Select(_ => CodeChars[_rng.Next(CodeChars.Length)]).ToArray());

    public Match NewMatch(string hostId, bool ranked)
    {
        string code;
        do code = RandomString(6); while (Matches.ContainsKey(code));
        var chars = Options.Characters.Length > 0 ? Options.Characters : new[] { "Warden" };
        var match = new Match
        {
            Code = code, Ranked = ranked, Seed = RandomString(10),
            Character = chars[_rng.Next(chars.Length)], Ascension = Options.Ascension,
            CreatedUtc = Now(),
            Host = new MatchSide { SteamId = hostId, EloAtStart = Players[hostId].Elo },
        };
        Matches[code] = match;
        return match;
    }

    public void AddGuest(Match match, string guestId)
    {
        match.Guest = new MatchSide { SteamId = guestId, EloAtStart = Players[guestId].Elo };
        match.StartedUtc = Now();
    }

    /// <summary>Drops queue entries older than the queue timeout, marking them expired.</summary>
    public void ExpireQueue()
    {
        var cutoff = Now().AddSeconds(-Options.QueueTimeoutSeconds);
        foreach (var e in Queue.Where(e => e.SinceUtc < cutoff).ToList())
        {
            Queue.Remove(e);
            QueueOutcome[e.SteamId] = "expired";
        }
    }

    /// <summary>Queues the player, or pairs them with the longest-waiting other player.</summary>
    public Match? EnterQueue(string steamId)
    {
        ExpireQueue();
        QueueOutcome.Remove(steamId);
        Queue.RemoveAll(e => e.SteamId == steamId);
        if (Queue.Count == 0)
        {
            Queue.Add((steamId, Now()));
            return null;
        }
        var other = Queue[0].SteamId;
        Queue.RemoveAt(0);
        var match = NewMatch(other, ranked: true);
        AddGuest(match, steamId);
        Players[other].Ranked = Players[steamId].Ranked = true;
        QueueOutcome[other] = QueueOutcome[steamId] = match.Code;
        return match;
    }

    public void CancelQueue(string steamId)
    {
        Queue.RemoveAll(e => e.SteamId == steamId);
        QueueOutcome.Remove(steamId);
    }

    public int RemainingSeconds(Match m)
    {
        if (m.StartedUtc == null) return Options.MatchTimeoutSeconds;
        var elapsed = ((m.ResolvedUtc ?? Now()) - m.StartedUtc.Value).TotalSeconds;
        return Math.Max(0, Options.MatchTimeoutSeconds - (int)elapsed);
    }

    /// <summary>
    /// Map coordinates from the side's uploaded map blocks ("select_map_node" lines with col and
    /// row), in block order: start, block_N by number, end.
    /// </summary>
    public static List<(int Col, int Row)> VisitedNodes(MatchSide side)
    {
        var nodes = new List<(int, int)>();
        foreach (var name in side.Blocks.Keys.OrderBy(BlockSortKey).ThenBy(n => n, StringComparer.Ordinal))
        {
            using var reader = new StringReader(System.Text.Encoding.UTF8.GetString(side.Blocks[name]));
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var el = doc.RootElement;
                    if (el.ValueKind == JsonValueKind.Object &&
                        el.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String &&
                        t.GetString() == "select_map_node" &&
                        el.TryGetProperty("col", out var c) && c.TryGetInt32(out var col) &&
                        el.TryGetProperty("row", out var r) && r.TryGetInt32(out var row))
                        nodes.Add((col, row));
                }
                catch (JsonException) { }
            }
        }
        return nodes;
    }

    private static (int, long) BlockSortKey(string name)
    {
        if (name == "start_run_block.jsonl") return (0, 0);
        if (name == "end_run_block.jsonl") return (2, 0);
        if (name.StartsWith("block_", StringComparison.Ordinal))
        {
            var sep = name.IndexOf('_', 6);
            return (1, sep > 6 && int.TryParse(name[6..sep], out var n) ? n : long.MaxValue);
        }
        return (3, 0);
    }

    /// <summary>
    /// Positive when a beat b. Leaving (abandoned) always loses; a boss kill beats a death; two
    /// boss kills compare HP, two deaths compare floor; equal is a draw.
    /// </summary>
    public static int Compare(MatchSide a, MatchSide b)
    {
        bool aLeft = a.Result == "abandoned", bLeft = b.Result == "abandoned";
        if (aLeft || bLeft) return aLeft == bLeft ? 0 : aLeft ? -1 : 1;
        bool aKill = a.Result == "boss_killed", bKill = b.Result == "boss_killed";
        if (aKill != bKill) return aKill ? 1 : -1;
        return aKill ? Math.Sign(a.Hp - b.Hp) : Math.Sign(a.Floor - b.Floor);
    }

    /// <summary>Scores a match once both sides have a result; ranked matches move Elo (K=32).</summary>
    public void Resolve(Match m)
    {
        var host = m.Host;
        var guest = m.Guest!;
        var cmp = Compare(host, guest);
        host.Outcome = cmp > 0 ? "won" : cmp < 0 ? "lost" : "draw";
        guest.Outcome = cmp < 0 ? "won" : cmp > 0 ? "lost" : "draw";
        m.ResolvedUtc = Now();
        if (!m.Ranked) return;

        var hp = Players[host.SteamId];
        var gp = Players[guest.SteamId];
        var expected = 1.0 / (1.0 + Math.Pow(10, (gp.Elo - hp.Elo) / 400.0));
        var score = cmp > 0 ? 1.0 : cmp < 0 ? 0.0 : 0.5;
        var change = (int)Math.Round(32 * (score - expected));
        host.EloChange = change;
        guest.EloChange = -change;
        hp.Elo += change;
        gp.Elo -= change;
        foreach (var (p, c) in new[] { (hp, cmp), (gp, -cmp) })
        {
            if (c > 0) p.Wins++;
            else if (c < 0) p.Losses++;
            else p.Draws++;
        }
    }
}
