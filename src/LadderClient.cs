/*
 * Static HTTP wrappers for the ladder backend under BackendConfig.ApiBase, all sharing one
 * HttpClient with a 10-second timeout. POST calls parse the response body whatever its status,
 * while GET calls through GetStringAsync throw on a non-success status. Network, timeout and JSON
 * parse exceptions reach the caller everywhere except UploadProgress, which catches everything and
 * returns null. Each call takes the player id from GetSteamId, sent in a JSON body, a query string
 * or a header.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TraceCollector;

public static class LadderClient
{
    /// <summary>
    /// Returns "" if the platform lookup throws; that empty id is still sent as-is by the calls
    /// below.
    /// </summary>
    public static string GetSteamId()
    {
        try
        {
            var id = MegaCrit.Sts2.Core.Platform.PlatformUtil.GetLocalPlayerId(
                MegaCrit.Sts2.Core.Platform.PlatformUtil.PrimaryPlatform);
            return id.ToString();
        }
        catch { return ""; }
    }

    public static async Task<JsonElement> EnterQueue(string steamId)
    {
        var resp = await _http.PostAsync(
            $"{BackendConfig.ApiBase}/ladder/queue",
            new StringContent($"{{\"steam_id\":\"{steamId}\"}}", Encoding.UTF8, "application/json"));
        var body = await resp.Content.ReadAsStringAsync();
        // An empty or non-JSON body makes Deserialize throw a JsonException to the caller.
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    public static async Task<JsonElement> PollQueueStatus(string steamId)
    {
        var resp = await _http.GetStringAsync(
            $"{BackendConfig.ApiBase}/ladder/queue/status?steam_id={steamId}");
        return JsonSerializer.Deserialize<JsonElement>(resp);
    }

    public static async Task CancelQueue(string steamId)
    {
        // The response is neither read nor checked; only transport failures or the timeout throw.
        var req = new HttpRequestMessage(HttpMethod.Delete,
            $"{BackendConfig.ApiBase}/ladder/queue?steam_id={steamId}");
        await _http.SendAsync(req);
    }
    public static async Task<JsonElement> CreateMatch(string steamId)
    {
        var resp = await _http.PostAsync(
            $"{BackendConfig.ApiBase}/ladder/create",
            new StringContent($"{{\"steam_id\":\"{steamId}\"}}", Encoding.UTF8, "application/json"));
        var body = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    public static async Task<JsonElement> JoinMatch(string code, string steamId)
    {
        var resp = await _http.PostAsync(
            $"{BackendConfig.ApiBase}/ladder/join/{code}",
            new StringContent($"{{\"steam_id\":\"{steamId}\"}}", Encoding.UTF8, "application/json"));
        var body = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    /// <summary>
    /// Upload a progress save. <paramref name="blockData"/> is the raw bytes of
    /// a SerializableRun .block file.
    /// Returns parsed JSON on success, or null on any failure (non-2xx via IsSuccessStatusCode).
    /// </summary>
    public static async Task<JsonElement?> UploadProgress(
        string code, string steamId, int floor, int hp, int maxHp, string blockName,
        byte[] blockData)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{BackendConfig.ApiBase}/ladder/progress/{code}");
            // The metadata travels in headers because the body is the raw block bytes;
            // ByteArrayContent here sets no content type.
            req.Headers.Add("X-Steam-Id", steamId);
            req.Headers.Add("X-Floor", floor.ToString());
            req.Headers.Add("X-Hp", hp.ToString());
            req.Headers.Add("X-Max-Hp", maxHp.ToString());
            req.Headers.Add("X-Block-Name", blockName);
            req.Content = new ByteArrayContent(blockData);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // The body is read before the status check so that a failure can be logged with it.
            if (!resp.IsSuccessStatusCode)
            {
                RecordingConfig.Log($"[LadderClient] UploadProgress failed: {(int)resp.StatusCode} {resp.ReasonPhrase} body={body}");
                return null;
            }
            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // Server may return 200 with { error: "..." } for application-level failures
            if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var errorEl))
            {
                RecordingConfig.Log("[LadderClient] UploadProgress error body: " + (errorEl.GetString() ?? body));
                return null;
            }
            return json;
        }
        catch (Exception ex)
        {
            RecordingConfig.Log("[LadderClient] UploadProgress error: " + ex.Message);
            return null;
        }
    }

    public static async Task<JsonElement> SubmitResult(string code, string steamId, int floor, int hp, int maxHp, string result)
    {
        // The anonymous type serializes with its property names as written, giving steam_id,
        // floor, hp, max_hp and result.
        var json = JsonSerializer.Serialize(new
        {
            steam_id = steamId, floor, hp, max_hp = maxHp, result
        });
        var resp = await _http.PostAsync(
            $"{BackendConfig.ApiBase}/ladder/result/{code}",
            new StringContent(json, Encoding.UTF8, "application/json"));
        var body = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    public static async Task<JsonElement> GetMatchStatus(string code, string? steamId = null)
    {
        var url = $"{BackendConfig.ApiBase}/ladder/match/{code}";
        // Only this method escapes the id for the URL; a null or empty id leaves the query string
        // off entirely.
        if (!string.IsNullOrEmpty(steamId))
            url += $"?steam_id={Uri.EscapeDataString(steamId)}";
        var resp = await _http.GetStringAsync(url);
        return JsonSerializer.Deserialize<JsonElement>(resp);
    }

    public static async Task<JsonElement> GetLeaderboard()
    {
        var resp = await _http.GetStringAsync($"{BackendConfig.ApiBase}/ladder/leaderboard");
        return JsonSerializer.Deserialize<JsonElement>(resp);
    }

    public static async Task<JsonElement> GetMatchHistory(string steamId)
    {
        var resp = await _http.GetStringAsync(
            $"{BackendConfig.ApiBase}/ladder/matches?steam_id={steamId}");
        return JsonSerializer.Deserialize<JsonElement>(resp);
    }

    /// <summary>
    /// A single client is reused for every call rather than created per request; the 10-second
    /// timeout applies to each request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
}
