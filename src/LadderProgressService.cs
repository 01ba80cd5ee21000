/*
 * Uploads a ladder run's recorded block files to the ladder server and submits the final result. A
 * written block is queued together with any not-yet-queued sibling .jsonl files found in its
 * folder. They are sorted as the start block, then numbered blocks, then the end block. One
 * background worker uploads the head of the queue in order, retrying with growing delays, and
 * copies the opponent data from each response into RecordingConfig, where the map overlay reads
 * it. The Gate lock guards the queue, the path index, the worker flag and the queue's code. When a
 * run completes, FinalizeSubmission queues the end block with the stats captured at that moment
 * and clears the ladder state. In the background it then waits up to 120 seconds for that upload
 * before calling SubmitResult and publishing a status message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Runs;

namespace TraceCollector
{
    internal static class LadderProgressService
    {
        /// <summary>
        /// Every read and write of Queue, ByPath, _workerRunning and _queueCode happens inside
        /// lock(Gate).
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// The worker peeks and dequeues only after a successful upload. A block that keeps failing
        /// therefore holds every later block behind it.
        /// </summary>
        private static readonly Queue<PendingLadderUpload> Queue = new();
        /// <summary>
        /// Deduplicates by path. A path already queued is not added again, and callers for that
        /// path share its Completion task. The entry is removed on success, so the same path can be
        /// queued later.
        /// </summary>
        private static readonly Dictionary<string, PendingLadderUpload> ByPath = new(StringComparer.Ordinal);
        /// <summary>
        /// Keeps at most one ProcessQueueAsync loop alive. EnqueueUpload sets it under the lock,
        /// and the worker clears it under the same lock when the queue empties.
        /// </summary>
        private static bool _workerRunning;
        /// <summary>
        /// The match code of the queued uploads. A new upload with a different code drops whatever
        /// is still queued.
        /// </summary>
        private static string? _queueCode;
        /// <summary>
        /// Makes FinalizeSubmission act once per run. OnRunStarted resets it.
        /// </summary>
        private static bool _resultSubmitted;

        public static void OnRunStarted()
        {
            _resultSubmitted = false;
        }

        public static void OnRunBlockWritten(string blockPath)
        {
            // Fire-and-forget. Results and failures show up only through the log and the status
            // messages.
            _ = EnqueueUpload(blockPath);
        }

        public static void OnRunCompleted(string endRunBlockPath)
        {
            FinalizeSubmission(endRunBlockPath);
        }

        private static void PublishStatus(string message)
        {
            RecordingConfig.PublishLadderStatus(message);
        }

        private static Task<JsonElement?> EnqueueUpload(
            string blockPath,
            string? codeOverride = null,
            string? steamIdOverride = null,
            int? floorOverride = null,
            int? hpOverride = null,
            int? maxHpOverride = null)
        {
            // Null here means the current run is not a ladder run, or no match code is available.
            var pending = BuildPendingUpload(blockPath, codeOverride, steamIdOverride, floorOverride, hpOverride, maxHpOverride);
            if (pending == null)
                return Task.FromResult<JsonElement?>(null);

            // The directory scan runs before taking the lock, keeping file IO out of the locked
            // section.
            var paths = DiscoverUploadPaths(pending.BlockPath);
            lock (Gate)
            {
                // For example, if two uploads for match "A" are queued and a pending upload for
                // "B" arrives, both "A" entries complete with null, the index is wiped, and then
                // B's files are queued.
                if (!string.IsNullOrEmpty(_queueCode) &&
                    !string.Equals(_queueCode, pending.Code, StringComparison.Ordinal) &&
                    Queue.Count > 0)
                {
                    RecordingConfig.Log($"[LadderProgress] Dropping {Queue.Count} stale ladder uploads for {_queueCode} before starting {pending.Code}");
                    // Completing with null makes anyone awaiting those uploads see a failure. For
                    // example, WaitForUploadAsync then returns null.
                    while (Queue.Count > 0)
                        Queue.Dequeue().Completion.TrySetResult(null);
                    ByPath.Clear();
                    _queueCode = null;
                }

                // Backlog files get the code, Steam id, floor and HP of the triggering upload.
                // Those are the values at the time of this call, not when each file was written.
                foreach (var path in paths)
                {
                    // A path already waiting is not re-added. Its existing entry reads the file
                    // from disk only when its upload actually starts.
                    if (ByPath.ContainsKey(path))
                        continue;

                    // The triggering path reuses its own entry, so its override values are kept.
                    // Every other path gets a new entry built from the pending upload's values.
                    var uploadForPath = string.Equals(path, pending.BlockPath, StringComparison.Ordinal)
                        ? pending
                        : BuildPendingUpload(path, pending.Code, pending.SteamId, pending.Floor, pending.Hp, pending.MaxHp);
                    if (uploadForPath == null)
                        continue;

                    Queue.Enqueue(uploadForPath);
                    ByPath[uploadForPath.BlockPath] = uploadForPath;
                    _queueCode ??= uploadForPath.Code;
                }

                if (!_workerRunning)
                {
                    _workerRunning = true;
                    _ = Task.Run(ProcessQueueAsync);
                }

                // Returns the task of whichever entry holds this path, which may be an earlier
                // caller's entry.
                return ByPath.TryGetValue(pending.BlockPath, out var queuedPending)
                    ? queuedPending.Completion.Task
                    : Task.FromResult<JsonElement?>(null);
            }
        }

        private static IReadOnlyList<string> DiscoverUploadPaths(string blockPath)
        {
            var all = new List<string>();
            try
            {
                // Only the block's own folder is scanned. A scan error is logged, and the given
                // path is still uploaded alone.
                var dir = Path.GetDirectoryName(blockPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    foreach (var file in Directory.GetFiles(dir, "*.jsonl"))
                    {
                        if (IsUploadPath(file))
                            all.Add(file);
                    }
                }
            }
            catch (Exception ex)
            {
                RecordingConfig.Log($"[LadderProgress] Backlog discovery failed: {ex.Message}");
            }

            // The given path is always included, even if the folder scan failed or its file name
            // doesn't match the upload pattern.
            if (!all.Contains(blockPath))
                all.Add(blockPath);

            all.Sort((a, b) => CompareUploadPath(a, b));
            return all;
        }

        private static bool IsUploadPath(string path)
        {
            var name = Path.GetFileName(path);
            // Accepts start_run_block.jsonl, end_run_block.jsonl and any block_*.jsonl name. The
            // checks are case-sensitive.
            if (string.Equals(name, "start_run_block.jsonl", StringComparison.Ordinal))
                return true;
            if (string.Equals(name, "end_run_block.jsonl", StringComparison.Ordinal))
                return true;
            return name.StartsWith("block_", StringComparison.Ordinal) && name.EndsWith(".jsonl", StringComparison.Ordinal);
        }

        /// <summary>
        /// Orders files by phase, then by block number, then by ordinal name as a tie-break.
        /// </summary>
        private static int CompareUploadPath(string a, string b)
        {
            var aKey = GetUploadSortKey(a);
            var bKey = GetUploadSortKey(b);
            var cmp = aKey.Phase.CompareTo(bKey.Phase);
            if (cmp != 0) return cmp;
            cmp = aKey.Number.CompareTo(bKey.Number);
            if (cmp != 0) return cmp;
            return string.CompareOrdinal(aKey.Name, bKey.Name);
        }

        /// <summary>
        /// Phases are 0 for the start block, 1 for numbered blocks, 2 for the end block and 3 for
        /// anything else. The number is parsed from the text between "block_" and the next
        /// underscore.
        /// </summary>
        private static (int Phase, int Number, string Name) GetUploadSortKey(string path)
        {
            var name = Path.GetFileName(path);
            if (string.Equals(name, "start_run_block.jsonl", StringComparison.Ordinal))
                return (0, 0, name);
            if (name.StartsWith("block_", StringComparison.Ordinal))
            {
                var prefixLen = "block_".Length;
                var separator = name.IndexOf('_', prefixLen);
                // "block_12_x.jsonl" gives 12, so it sorts after "block_3_y.jsonl", unlike a plain
                // ordinal sort. "block_5.jsonl" has no second underscore, so IndexOf returns -1
                // and it falls to int.MaxValue.
                if (separator > prefixLen && int.TryParse(name.Substring(prefixLen, separator - prefixLen), out var number))
                    return (1, number, name);
                return (1, int.MaxValue, name);
            }
            if (string.Equals(name, "end_run_block.jsonl", StringComparison.Ordinal))
                return (2, int.MaxValue, name);
            return (3, int.MaxValue, name);
        }

        private static PendingLadderUpload? BuildPendingUpload(
            string blockPath,
            string? codeOverride,
            string? steamIdOverride,
            int? floorOverride,
            int? hpOverride,
            int? maxHpOverride)
        {
            var code = codeOverride ?? RecordingConfig.LadderCode;
            // A non-empty codeOverride skips the ladder-run check. That lets backlog entries and
            // the final block build with a code captured earlier.
            if (!RecordingConfig.IsLadderRun && string.IsNullOrEmpty(codeOverride))
                return null;
            if (string.IsNullOrEmpty(code))
                return null;

            try
            {
                var player = GetCurrentPlayer();
                var state = GetRunState();
                // Each stat comes from the override first, then the live run, then 0 when the
                // player or run state can't be read.
                return new PendingLadderUpload
                {
                    Code = code,
                    SteamId = steamIdOverride ?? LadderClient.GetSteamId(),
                    BlockPath = blockPath,
                    BlockName = Path.GetFileName(blockPath),
                    Floor = floorOverride ?? state?.TotalFloor ?? 0,
                    Hp = hpOverride ?? player?.Creature?.CurrentHp ?? 0,
                    MaxHp = maxHpOverride ?? player?.Creature?.MaxHp ?? 0,
                };
            }
            catch (Exception ex)
            {
                RecordingConfig.Log($"[LadderProgress] Build upload failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Uploads the queue one entry at a time. Checking for an empty queue and clearing
        /// _workerRunning happen under one lock, so an entry enqueued concurrently either is seen
        /// here or starts a new worker.
        /// </summary>
        private static async Task ProcessQueueAsync()
        {
            while (true)
            {
                TimeSpan waitFor = TimeSpan.Zero;
                PendingLadderUpload? current;
                lock (Gate)
                {
                    if (Queue.Count == 0)
                    {
                        _workerRunning = false;
                        // Reset so that the next match's first upload is not treated as a
                        // different-code conflict.
                        _queueCode = null;
                        return;
                    }

                    current = Queue.Peek();
                    var now = DateTime.UtcNow;
                    // The wait happens outside the lock. After it, the loop re-peeks because the
                    // head may have been dropped or replaced meanwhile.
                    if (current.NextAttemptUtc > now)
                        waitFor = current.NextAttemptUtc - now;
                }

                if (waitFor > TimeSpan.Zero)
                {
                    await Task.Delay(waitFor);
                    continue;
                }

                JsonElement? resp = null;
                try
                {
                    // The file is read at send time. A read error is caught below and treated like
                    // a failed upload, then retried.
                    var blockData = File.ReadAllBytes(current.BlockPath);
                    RecordingConfig.Log($"[LadderProgress] Uploading {current.BlockName} floor={current.Floor} hp={current.Hp}/{current.MaxHp} attempt={current.AttemptCount + 1}");
                    resp = await LadderClient.UploadProgress(
                        current.Code, current.SteamId, current.Floor, current.Hp, current.MaxHp,
                        current.BlockName, blockData);
                }
                catch (Exception ex)
                {
                    RecordingConfig.Log($"[LadderProgress] Upload exception for {current.BlockName}: {ex.Message}");
                }

                // A non-null response counts as success. A null response or an exception schedules
                // a retry instead.
                if (resp != null)
                {
                    HandleProgressResponse(resp);
                    lock (Gate)
                    {
                        // Dequeues only if this entry is still the head. A stale-drop may have
                        // removed it during the upload, and its Completion was then already set to
                        // null, so the TrySetResult below has no effect.
                        if (Queue.Count > 0 && ReferenceEquals(Queue.Peek(), current))
                            Queue.Dequeue();
                        ByPath.Remove(current.BlockPath);
                    }
                    current.Completion.TrySetResult(resp);
                    continue;
                }

                // The entry stays at the head. The next loop sees the future NextAttemptUtc and
                // waits.
                current.AttemptCount++;
                var retryDelay = GetRetryDelay(current.AttemptCount);
                current.NextAttemptUtc = DateTime.UtcNow + retryDelay;
                RecordingConfig.Log($"[LadderProgress] Retry scheduled for {current.BlockName} in {retryDelay.TotalSeconds:0}s");
            }
        }

        /// <summary>
        /// The backoff goes 1, 2, 5 and 10 seconds, then 15 seconds for every later attempt. For
        /// example, the first five waits add up to 33 seconds.
        /// </summary>
        private static TimeSpan GetRetryDelay(int attemptCount)
        {
            return attemptCount switch
            {
                <= 1 => TimeSpan.FromSeconds(1),
                2 => TimeSpan.FromSeconds(2),
                3 => TimeSpan.FromSeconds(5),
                4 => TimeSpan.FromSeconds(10),
                _ => TimeSpan.FromSeconds(15),
            };
        }

        /// <summary>
        /// On timeout this returns null, but the upload stays queued and keeps retrying. Any
        /// exception also yields null.
        /// </summary>
        private static async Task<JsonElement?> WaitForUploadAsync(Task<JsonElement?> uploadTask, TimeSpan timeout)
        {
            try
            {
                var completed = await Task.WhenAny(uploadTask, Task.Delay(timeout));
                if (!ReferenceEquals(completed, uploadTask))
                    return null;
                return await uploadTask;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// opponent.floor, hp and max_hp are required, and a missing one throws. Anything after it
        /// is then skipped and the error logged. visited_nodes is optional, and when it is absent
        /// the previous node list is kept.
        /// </summary>
        private static void HandleProgressResponse(JsonElement? resp)
        {
            if (resp == null) return;
            try
            {
                var opp = resp.Value.GetProperty("opponent");
                RecordingConfig.LadderOpponentFloor = opp.GetProperty("floor").GetInt32();
                RecordingConfig.LadderOpponentHp = opp.GetProperty("hp").GetInt32();
                RecordingConfig.LadderOpponentMaxHp = opp.GetProperty("max_hp").GetInt32();

                if (opp.TryGetProperty("visited_nodes", out var vn))
                {
                    var list = new List<(int col, int row)>();
                    foreach (var n in vn.EnumerateArray())
                        list.Add((n.GetProperty("col").GetInt32(), n.GetProperty("row").GetInt32()));
                    RecordingConfig.LadderOpponentNodes = list;
                }

                // Missing or non-string results become null, which the overlay treats as still
                // playing.
                RecordingConfig.LadderOpponentResult =
                    opp.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String
                        ? r.GetString()
                        : null;
            }
            catch (Exception ex)
            {
                RecordingConfig.Log($"[LadderProgress] Response parse error: {ex.Message}");
            }
        }

        private static void FinalizeSubmission(string endRunBlockPath)
        {
            if (_resultSubmitted)
                return;
            _resultSubmitted = true;

            var code = RecordingConfig.LadderCode;
            // Non-ladder runs only clear the state. Nothing is uploaded or submitted.
            if (!RecordingConfig.IsLadderRun || string.IsNullOrEmpty(code))
            {
                ClearLadderRunState();
                return;
            }

            var player = GetCurrentPlayer();
            var state = GetRunState();
            if (player?.Creature == null || state == null)
            {
                PublishStatus("Match ended, but final ladder submission could not read run state.");
                ClearLadderRunState();
                return;
            }

            // Stats are captured now, because the run state is read before ClearLadderRunState and
            // the background task uses only these locals.
            var floor = state.TotalFloor;
            var hp = player.Creature.CurrentHp;
            var maxHp = player.Creature.MaxHp;
            // Death takes precedence. A dead player reports "died" even if the run was also
            // abandoned.
            var result = player.Creature.IsDead
                ? "died"
                : RunManager.Instance.IsAbandoned
                    ? "abandoned"
                    : "boss_killed";
            var steamId = LadderClient.GetSteamId();
            // Passing explicit values pins this upload to the captured code and stats. The
            // background task waits on its Completion task.
            var finalUploadTask = EnqueueUpload(endRunBlockPath, code, steamId, floor, hp, maxHp);
            PublishStatus($"Submitting run for match {code}...");
            ClearLadderRunState();

            _ = Task.Run(async () =>
            {
                try
                {
                    // SubmitResult is called only once the end block upload has succeeded within
                    // 120 seconds. A timeout or a dropped upload means no result is submitted.
                    var uploadResp = await WaitForUploadAsync(finalUploadTask, TimeSpan.FromSeconds(120));
                    if (uploadResp == null)
                    {
                        PublishStatus($"Final upload failed for match {code}. Result was not submitted.");
                        RecordingConfig.Log($"[LadderProgress] Final upload timed out: code={code} block={Path.GetFileName(endRunBlockPath)}");
                        return;
                    }

                    var response = await LadderClient.SubmitResult(code, steamId, floor, hp, maxHp, result);
                    // A non-string status makes GetString throw. The catch below then reports the
                    // submit as failed.
                    var status = response.TryGetProperty("status", out var statusEl)
                        ? statusEl.GetString() ?? ""
                        : "";
                    var validationStatus = "";
                    if (response.TryGetProperty("validation", out var validationEl) &&
                        validationEl.TryGetProperty("status", out var validationStatusEl))
                    {
                        validationStatus = validationStatusEl.GetString() ?? "";
                    }

                    var message = status switch
                    {
                        "resolved" => $"Match {code} finished. Reported result submitted.",
                        "waiting_for_opponent" => string.IsNullOrEmpty(validationStatus)
                            ? $"Run submitted for match {code}. Waiting for opponent."
                            : $"Run submitted for match {code}. Validation {validationStatus}.",
                        _ => $"Run submitted for match {code}.",
                    };
                    PublishStatus(message);
                    RecordingConfig.Log($"[LadderProgress] Final submit response: {response}");
                }
                catch (Exception ex)
                {
                    PublishStatus($"Final result submit failed for match {code}: {ex.Message}");
                    RecordingConfig.Log($"[LadderProgress] Final submit error: {ex.Message}");
                }
            });
        }

        internal static void ClearLadderRunState()
        {
            // Resets every ladder field that RecordingConfig exposes to this service. With
            // IsLadderRun false, the map overlay's per-frame hook stops redrawing.
            RecordingConfig.IsLadderRun = false;
            RecordingConfig.LadderCode = null;
            RecordingConfig.LadderRanked = false;
            RecordingConfig.LadderOpponentFloor = 0;
            RecordingConfig.LadderOpponentHp = 0;
            RecordingConfig.LadderOpponentMaxHp = 0;
            RecordingConfig.LadderOpponentNodes = new List<(int col, int row)>();
            RecordingConfig.LadderOpponentResult = null;
            RecordingConfig.LadderMatchTimeoutSeconds = 0;
            RecordingConfig.LadderMatchRemainingSeconds = 0;
            RecordingConfig.LadderNotices = new List<(string level, string message)>();
        }

        private static Player? GetCurrentPlayer()
        {
            try
            {
                var state = GetRunState();
                // Any exception, including from the run-state lookup, yields null. Callers fall
                // back to zeros or abort.
                return MegaCrit.Sts2.Core.Context.LocalContext.GetMe(state);
            }
            catch
            {
                return null;
            }
        }

        private static RunState? GetRunState()
        {
            try
            {
                // The State property is resolved by reflection on each call, not cached, and
                // accepts public or non-public access. A missing property or another type gives
                // null.
                var prop = typeof(RunManager).GetProperty("State",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return prop?.GetValue(RunManager.Instance) as RunState;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The payload fields are fixed when the entry is queued. Only AttemptCount and
        /// NextAttemptUtc change, as the worker retries.
        /// </summary>
        private sealed class PendingLadderUpload
        {
            public string Code { get; init; } = "";
            public string SteamId { get; init; } = "";
            public string BlockPath { get; init; } = "";
            public string BlockName { get; init; } = "";
            public int Floor { get; init; }
            public int Hp { get; init; }
            public int MaxHp { get; init; }
            public int AttemptCount { get; set; }
            /// <summary>
            /// Defaults to the creation time, so the first attempt runs without waiting.
            /// </summary>
            public DateTime NextAttemptUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// With RunContinuationsAsynchronously, awaiting code does not run inline on the thread
            /// that calls TrySetResult. That thread can be the worker, or a caller holding
            /// lock(Gate) during a stale-drop.
            /// </summary>
            public TaskCompletionSource<JsonElement?> Completion { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

    }
}
