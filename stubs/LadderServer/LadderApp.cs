// Backend stand-in: builds the minimal API the mod calls (trace upload, update files, ladder).
// Options (command line, as configuration keys): --urls, --update-dir DIR, --match-timeout S,
// --queue-timeout S, --ascension N, --characters A,B,C.
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;

namespace LadderServer;

public static class LadderApp
{
    /// <summary>Builds a fresh app with its own in-memory <see cref="LadderState"/> singleton.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ApplicationName = typeof(LadderApp).Assembly.GetName().Name,
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var cfg = builder.Configuration;
        var options = new LadderOptions { UpdateDir = cfg["update-dir"] };
        if (int.TryParse(cfg["match-timeout"], out var mt)) options.MatchTimeoutSeconds = mt;
        if (int.TryParse(cfg["queue-timeout"], out var qt)) options.QueueTimeoutSeconds = qt;
        if (int.TryParse(cfg["ascension"], out var asc)) options.Ascension = asc;
        if (!string.IsNullOrWhiteSpace(cfg["characters"]))
            options.Characters = cfg["characters"]!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        builder.Services.AddSingleton(new LadderState(options));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

        var app = builder.Build();
        MapUploadAndUpdate(app.MapGroup("/api"));
        MapLadder(app.MapGroup("/api/ladder"));
        return app;
    }

    /// <summary>The state of a built app (for tests).</summary>
    public static LadderState State(WebApplication app) => app.Services.GetRequiredService<LadderState>();

    /// <summary>The first address the started app listens on (useful with port 0).</summary>
    public static string BoundUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    private static readonly JsonSerializerOptions OmitNulls = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static async Task<JsonElement> ReadJson(HttpRequest req)
    {
        try { return await JsonSerializer.DeserializeAsync<JsonElement>(req.Body); }
        catch (JsonException) { return default; }
    }

    private static string? Field(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString()
            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null
            : null;

    private static int IntField(JsonElement el, string name) => int.TryParse(Field(el, name), out var n) ? n : 0;

    private static int? IntHeader(HttpRequest req, string name) =>
        int.TryParse(req.Headers[name].ToString(), out var n) ? n : null;

    // ---- trace upload and auto-update ----------------------------------------------------------

    private static void MapUploadAndUpdate(RouteGroupBuilder api)
    {
        api.MapPost("/upload", async (HttpRequest req, LadderState s) =>
        {
            var name = Path.GetFileName(req.Headers["X-Filename"].ToString());
            if (string.IsNullOrEmpty(name)) return Error(400, "X-Filename header is required");
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (s.Gate) s.Uploads.Add(new TraceUpload(name, ms.ToArray()));
            return Results.Json(new { status = "ok" });
        });

        api.MapGet("/version", (LadderState s) => Results.Json(new { version = ManifestVersion(s.Options.UpdateDir) }));

        api.MapGet("/update/manifest", (LadderState s) =>
        {
            var path = ManifestPath(s.Options.UpdateDir);
            return path == null ? Error(404, "No update available") : Results.File(File.ReadAllBytes(path), "application/json");
        });

        api.MapGet("/update/dll", (LadderState s) =>
        {
            var path = DllPath(s.Options.UpdateDir);
            return path == null ? Error(404, "No update available")
                : Results.File(File.ReadAllBytes(path), "application/octet-stream", Path.GetFileName(path));
        });
    }

    private static string? ManifestPath(string? dir)
    {
        var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "mod_manifest.json");
        return path != null && File.Exists(path) ? path : null;
    }

    private static string? DllPath(string? dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        var preferred = Path.Combine(dir, "slaytheladder.dll");
        return File.Exists(preferred) ? preferred : Directory.GetFiles(dir, "*.dll").Order(StringComparer.Ordinal).FirstOrDefault();
    }

    private static string ManifestVersion(string? dir)
    {
        try
        {
            var path = ManifestPath(dir);
            if (path == null) return "0.0.0";
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";
        }
        catch { return "0.0.0"; }
    }

    // ---- ladder ---------------------------------------------------------------------------------

    private static void MapLadder(RouteGroupBuilder ladder)
    {
        ladder.MapPost("/queue", async (HttpRequest req, LadderState s) =>
        {
            var body = await ReadJson(req);
            var id = Field(body, "steam_id");
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate)
            {
                s.ExpireQueue();
                if (s.Queue.Any(e => e.SteamId == id)) return Error(409, "Already in the queue");
                s.Touch(id, Field(body, "name"));
                var match = s.EnterQueue(id);
                return match == null
                    ? Results.Json(new { status = "queued" })
                    : Results.Json(new { status = "matched", match = QueueMatchView(s, match, id) });
            }
        });

        ladder.MapGet("/queue/status", ([FromQuery(Name = "steam_id")] string? id, LadderState s) =>
        {
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate)
            {
                s.ExpireQueue();
                if (s.Queue.Any(e => e.SteamId == id)) return Results.Json(new { status = "queued" });
                if (!s.QueueOutcome.TryGetValue(id, out var outcome)) return Results.Json(new { status = "idle" });
                if (outcome == "expired") return Results.Json(new { status = "expired" });
                return Results.Json(new { status = "matched", match = QueueMatchView(s, s.Matches[outcome], id) });
            }
        });

        ladder.MapDelete("/queue", ([FromQuery(Name = "steam_id")] string? id, LadderState s) =>
        {
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate) s.CancelQueue(id);
            return Results.Json(new { status = "cancelled" });
        });

        ladder.MapPost("/create", async (HttpRequest req, LadderState s) =>
        {
            var body = await ReadJson(req);
            var id = Field(body, "steam_id");
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate)
            {
                s.Touch(id, Field(body, "name"));
                var m = s.NewMatch(id, ranked: false);
                return Results.Json(new { code = m.Code, seed = m.Seed, character = m.Character, ascension = m.Ascension, ranked = false, status = m.Status });
            }
        });

        ladder.MapPost("/join/{code}", async (string code, HttpRequest req, LadderState s) =>
        {
            var body = await ReadJson(req);
            var id = Field(body, "steam_id");
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate)
            {
                if (!s.Matches.TryGetValue(code.Trim(), out var m) || m.Ranked) return Error(404, "Match not found");
                if (m.Host.SteamId == id) return Error(409, "You cannot join your own match");
                if (m.Guest != null) return Error(409, "Match is full");
                s.Touch(id, Field(body, "name"));
                s.AddGuest(m, id);
                return Results.Json(new { code = m.Code, seed = m.Seed, character = m.Character, ascension = m.Ascension, ranked = false, status = m.Status });
            }
        });

        ladder.MapGet("/match/{code}", (string code, [FromQuery(Name = "steam_id")] string? id, LadderState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Matches.TryGetValue(code, out var m)) return Error(404, "Match not found");
                var side = id == null ? null : m.SideOf(id);
                return Results.Json(new
                {
                    code = m.Code, ranked = m.Ranked, status = m.Status,
                    seed = m.Seed, character = m.Character, ascension = m.Ascension,
                    host = SideView(s, m, m.Host),
                    guest = m.Guest == null ? null : SideView(s, m, m.Guest),
                    timing = new { timeout_s = s.Options.MatchTimeoutSeconds, remaining_s = s.RemainingSeconds(m) },
                    perspective = new
                    {
                        steam_id = id ?? "",
                        notices = side == null ? new List<object>() : Notices(s, m, side, m.OpponentOf(id!)),
                    },
                });
            }
        });

        ladder.MapPost("/progress/{code}", async (string code, HttpRequest req, LadderState s) =>
        {
            var id = req.Headers["X-Steam-Id"].ToString();
            var blockName = Path.GetFileName(req.Headers["X-Block-Name"].ToString());
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(blockName))
                return Error(400, "X-Steam-Id and X-Block-Name headers are required");
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (s.Gate)
            {
                if (!s.Matches.TryGetValue(code, out var m)) return Error(404, "Match not found");
                var side = m.SideOf(id);
                if (side == null) return Error(403, "Not a player in this match");
                side.Floor = IntHeader(req, "X-Floor") ?? side.Floor;
                side.Hp = IntHeader(req, "X-Hp") ?? side.Hp;
                side.MaxHp = IntHeader(req, "X-Max-Hp") ?? side.MaxHp;
                side.Blocks[blockName] = ms.ToArray();
                var opp = m.OpponentOf(id);
                return Results.Json(new
                {
                    status = "ok", code = m.Code,
                    opponent = opp == null ? EmptySideView() : SideView(s, m, opp),
                });
            }
        });

        ladder.MapPost("/result/{code}", async (string code, HttpRequest req, LadderState s) =>
        {
            var body = await ReadJson(req);
            var id = Field(body, "steam_id");
            var result = Field(body, "result");
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            if (result == null || !LadderState.ValidResults.Contains(result))
                return Error(400, "result must be one of " + string.Join(", ", LadderState.ValidResults));
            lock (s.Gate)
            {
                if (!s.Matches.TryGetValue(code, out var m)) return Error(404, "Match not found");
                var side = m.SideOf(id);
                if (side == null) return Error(403, "Not a player in this match");
                if (m.Guest == null) return Error(409, "Match has not started");
                if (side.Result != null) return Error(409, "Result already submitted");
                side.Floor = IntField(body, "floor");
                side.Hp = IntField(body, "hp");
                side.MaxHp = IntField(body, "max_hp");
                side.Result = result;
                if (m.OpponentOf(id)!.Result == null)
                    return Results.Json(new { status = "waiting_for_opponent", code = m.Code });
                s.Resolve(m);
                return Results.Json(new
                {
                    status = "resolved", code = m.Code, outcome = side.Outcome, elo_change = side.EloChange,
                    elo = s.Players[id].Elo,
                });
            }
        });

        ladder.MapGet("/leaderboard", (LadderState s) =>
        {
            lock (s.Gate)
                return Results.Json(s.Players.Values.Where(p => p.Ranked)
                    .OrderByDescending(p => p.Elo).ThenByDescending(p => p.Wins).ThenBy(p => p.SteamId, StringComparer.Ordinal)
                    .Select(p => new { steam_id = p.SteamId, name = p.Name, elo = p.Elo, wins = p.Wins, losses = p.Losses, draws = p.Draws })
                    .ToList());
        });

        ladder.MapGet("/matches", ([FromQuery(Name = "steam_id")] string? id, LadderState s) =>
        {
            if (string.IsNullOrEmpty(id)) return Error(400, "steam_id is required");
            lock (s.Gate)
                return Results.Json(s.Matches.Values.Where(m => m.SideOf(id) != null)
                    .OrderByDescending(m => m.CreatedUtc).Select(m => HistoryView(s, m, id)).ToList(), OmitNulls);
        });
    }

    // ---- JSON views -----------------------------------------------------------------------------

    private static object QueueMatchView(LadderState s, Match m, string id)
    {
        var opp = m.OpponentOf(id)!;
        return new
        {
            code = m.Code, seed = m.Seed, character = m.Character, ascension = m.Ascension, ranked = m.Ranked,
            opponent = new { steam_id = opp.SteamId, name = s.NameOf(opp.SteamId), elo = opp.EloAtStart },
        };
    }

    private static object SideView(LadderState s, Match m, MatchSide side) => new
    {
        steam_id = side.SteamId, name = s.NameOf(side.SteamId), elo = side.EloAtStart,
        floor = side.Floor, hp = side.Hp, max_hp = side.MaxHp,
        visited_nodes = LadderState.VisitedNodes(side).Select(n => new { col = n.Col, row = n.Row }).ToList(),
        result = side.Result, outcome = side.Outcome, elo_change = side.EloChange,
        submission = new { phase = side.Result == null ? "not_submitted" : m.ResolvedUtc == null ? "submitted" : "resolved" },
    };

    private static object EmptySideView() => new
    {
        steam_id = "", name = "", elo = 0, floor = 0, hp = 0, max_hp = 0,
        visited_nodes = Array.Empty<object>(), result = (string?)null,
    };

    private static List<object> Notices(LadderState s, Match m, MatchSide me, MatchSide? opp)
    {
        var list = new List<object>();
        void Add(string level, string message) => list.Add(new { level, message });
        if (m.Guest == null) Add("info", "Waiting for an opponent to join.");
        if (m.ResolvedUtc != null)
        {
            var delta = m.Ranked ? $" ({(me.EloChange >= 0 ? "+" : "")}{me.EloChange})" : "";
            Add(me.Outcome == "lost" ? "error" : "success", me.Outcome switch
            {
                "won" => "You won the match" + delta + ".",
                "lost" => "You lost the match" + delta + ".",
                _ => "The match is a draw" + delta + ".",
            });
            return list;
        }
        if (opp?.Result != null)
            Add("info", $"Opponent finished on floor {opp.Floor} ({opp.Result.Replace('_', ' ')}).");
        if (me.Result != null) Add("info", "Your run is submitted. Waiting for the opponent.");
        var remaining = s.RemainingSeconds(m);
        if (m.Guest != null && me.Result == null)
        {
            if (remaining <= 0) Add("error", "Time is up.");
            else if (remaining <= 300) Add("warning", "Less than 5 minutes left.");
        }
        return list;
    }

    private static object HistoryView(LadderState s, Match m, string id)
    {
        var me = m.SideOf(id)!;
        var opp = m.OpponentOf(id);
        return new
        {
            // A private match has no ranked field: the mod counts a missing one as private.
            code = m.Code, ranked = m.Ranked ? true : (bool?)null, status = m.Status,
            seed = m.Seed, character = m.Character, ascension = m.Ascension,
            opponent_name = opp == null ? "" : s.NameOf(opp.SteamId),
            opponent_steam_id = opp?.SteamId ?? "",
            outcome = me.Outcome ?? m.Status,
            elo_change = me.EloChange,
            my_floor = me.Floor, my_hp = me.Hp, my_max_hp = me.MaxHp, my_result = me.Result,
            opponent_floor = opp?.Floor ?? 0,
        };
    }
}
