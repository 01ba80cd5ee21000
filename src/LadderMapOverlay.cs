/*
 * Draws the ladder opponent's path onto the game's map screen. ApplyPatches adds Harmony postfixes
 * to NMapScreen.Initialize and NMapScreen._Process. The Initialize hook resets the overlay state
 * and hangs a fresh Node2D container under the "TheMap" node. The per-frame hook polls
 * RecordingConfig's opponent node list and result, and calls Rebuild only when the node count or
 * the result string changes. Rebuild reads the screen's private point and edge dictionaries by
 * reflection. It recolours the edge sprites between consecutive opponent nodes and adds a ring at
 * each node, or a ring with an X on the last node when the result is "died".
 */
using System.Collections.Generic;
using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;

namespace TraceCollector
{
    public static class LadderMapOverlay
    {
        // ---- patch bookkeeping ------------------------------------------------
        private static bool _patched;

        // ---- overlay state ----------------------------------------------------
        private static Node? _container;
        /// <summary>
        /// -1 can never equal a list count, so the first frame after init always rebuilds, even for
        /// an empty list.
        /// </summary>
        private static int _lastNodeCount = -1;
        /// <summary>
        /// Change detection compares the count and this string only. A new node list of the same
        /// length with the same result does not trigger a redraw.
        /// </summary>
        private static string? _lastOpponentResult;
        /// <summary>
        /// Holds the sprites recoloured by the latest rebuild. Here it is cleared on init and
        /// rebuild, and its size is logged.
        /// </summary>
        private static readonly HashSet<TextureRect> _tintedEdgeSprites = new();
        /// <summary>
        /// Both FieldInfo values are resolved once through ??= in the reflection helpers and reused
        /// on later rebuilds.
        /// </summary>
        private static FieldInfo? _pointDictField;
        private static FieldInfo? _edgeDictField;

        // ---- rendering constants ------------------------------------------------
        private static readonly Color OpponentColor = new(0.95f, 0.22f, 0.22f, 0.95f);
        private static readonly Color OpponentDeathColor = new(1f, 0.35f, 0.35f, 1f);
        /// <summary>
        /// The ring is a closed polyline of 28 points at radius 22. Each step is Tau/28, about 12.9
        /// degrees.
        /// </summary>
        private const float RingRadius = 22f;
        private const float RingWidth = 3f;
        private const int RingSegments = 28;
        /// <summary>
        /// Each cross diagonal runs from (-18,-18) to (18,18). Its tips sit about 25.5 from the
        /// centre, so they poke roughly 3.5 past the 22-radius ring.
        /// </summary>
        private const float DeathCrossArm = 18f;
        private const float DeathCrossWidth = 4f;

        // ---- patch application ---------------------------------------------------
        public static void ApplyPatches(Harmony harmony)
        {
            if (_patched) return;

            try
            {
                // GetMethod returns null if the method is absent. That patch is then skipped with
                // no log line, but _patched still becomes true.
                var initMethod = typeof(NMapScreen).GetMethod(
                    "Initialize", BindingFlags.Public | BindingFlags.Instance);
                if (initMethod != null)
                {
                    harmony.Patch(initMethod,
                        postfix: new HarmonyMethod(typeof(LadderMapOverlay), nameof(OnMapInitialize)));
                    Log("Patched NMapScreen.Initialize");
                }

                var processMethod = typeof(NMapScreen).GetMethod(
                    "_Process", BindingFlags.Public | BindingFlags.Instance);
                if (processMethod != null)
                {
                    harmony.Patch(processMethod,
                        postfix: new HarmonyMethod(typeof(LadderMapOverlay), nameof(OnMapProcess)));
                    Log("Patched NMapScreen._Process");
                }

                _patched = true;
            }
            catch (System.Exception ex)
            {
                Log($"Patch error: {ex.Message}");
            }
        }

        // ---- map screen hooks ------------------------------------------------

        public static void OnMapInitialize(NMapScreen __instance)
        {
            // On non-ladder runs nothing is reset or added, so OnMapProcess keeps bailing for as
            // long as _container stays null.
            if (!RecordingConfig.IsLadderRun) return;

            try
            {
                // Resetting the count to -1 forces the next OnMapProcess to redraw into the new
                // container.
                _tintedEdgeSprites.Clear();
                _lastNodeCount = -1;
                _lastOpponentResult = null;

                // Remove leftover container from previous init
                var old = __instance.GetNodeOrNull("TheMap/OpponentPath");
                old?.QueueFree();

                // _container is assigned before GetNode. If "TheMap" is missing, GetNode throws
                // and the exception is only logged.
                _container = new Node2D { Name = "OpponentPath" };
                __instance.GetNode("TheMap").AddChild(_container);
                Log("Container added to TheMap");
            }
            catch (System.Exception ex)
            {
                Log($"Init error: {ex.Message}");
            }
        }

        public static void OnMapProcess(NMapScreen __instance)
        {
            if (!RecordingConfig.IsLadderRun || _container == null) return;

            var nodes = RecordingConfig.LadderOpponentNodes;
            var currentResult = RecordingConfig.LadderOpponentResult;
            // For example, with the last state (3 nodes, null), a frame with 3 nodes and result
            // "died" rebuilds, while 3 nodes and null returns early.
            if (nodes.Count == _lastNodeCount && currentResult == _lastOpponentResult) return;

            _lastNodeCount = nodes.Count;
            _lastOpponentResult = currentResult;
            Rebuild(__instance, nodes, currentResult);
        }

        // ---- overlay rebuild -------------------------------------------------

        private static void Rebuild(
            NMapScreen mapScreen,
            List<(int col, int row)> nodes,
            string? opponentResult)
        {
            if (_container == null) return;

            // Clear old visuals
            foreach (var child in _container.GetChildren())
                child.QueueFree();
            _tintedEdgeSprites.Clear();

            // An empty list leaves the overlay blank after the clear above.
            if (nodes.Count == 0) return;

            // Get map point dictionary
            var mapPoints = GetPointDictionary(mapScreen);
            if (mapPoints == null)
            {
                Log("Rebuild: point dict unavailable");
                return;
            }

            // When the edge dictionary can't be read, the edges keep their normal look and only
            // the node markers are drawn.
            var edgeDict = GetEdgeDictionary(mapScreen);

            // Tint edge sprites between consecutive opponent nodes
            if (edgeDict != null)
            {
                // n nodes give n-1 consecutive pairs. For example, 4 nodes make 3 edge lookups.
                for (int i = 0; i < nodes.Count - 1; i++)
                {
                    var c1 = new MapCoord(nodes[i].col, nodes[i].row);
                    var c2 = new MapCoord(nodes[i + 1].col, nodes[i + 1].row);

                    // Edge keys are directional — try both orders
                    if (edgeDict.TryGetValue((c1, c2), out var sprites) ||
                        edgeDict.TryGetValue((c2, c1), out sprites))
                    {
                        foreach (var sprite in sprites)
                        {
                            // Modulate multiplies the sprite's colours, turning the path segment
                            // red.
                            if (sprite == null) continue;
                            sprite.Modulate = OpponentColor;
                            _tintedEdgeSprites.Add(sprite);
                        }
                    }
                }
            }

            // Draw vertex markers
            bool isDead = opponentResult == "died";
            int last = nodes.Count - 1;

            for (int i = 0; i < nodes.Count; i++)
            {
                var coord = new MapCoord(nodes[i].col, nodes[i].row);
                // A missing coordinate is logged and skipped. If the last node is missing, no
                // death cross appears at all.
                if (!mapPoints.TryGetValue(coord, out var point))
                {
                    Log($"Node ({coord.col},{coord.row}) not in point dict");
                    continue;
                }

                // Centres the marker on the point's rectangle. For example, position (100,200)
                // with size (40,40) gives (120,220).
                Vector2 center = point.Position + point.Size * 0.5f;

                if (isDead && i == last)
                    AddDeathCross(center);
                else
                    AddVertexRing(center);
            }

            Log($"Rebuilt: {nodes.Count} nodes, {_tintedEdgeSprites.Count} edge sprites, " +
                $"result={opponentResult ?? "playing"}");
        }

        // ---- vertex drawing helpers ------------------------------------------

        private static void AddVertexRing(Vector2 center)
        {
            if (_container == null) return;
            // The ring's points are local offsets around the origin. Setting Position then moves
            // the whole ring onto the node centre.
            var ring = new Line2D();
            var pts = new Vector2[RingSegments];
            for (int i = 0; i < RingSegments; i++)
            {
                float a = i * Mathf.Tau / RingSegments;
                pts[i] = new Vector2(
                    Mathf.Cos(a) * RingRadius,
                    Mathf.Sin(a) * RingRadius);
            }
            ring.Points = pts;
            ring.Closed = true;
            ring.Width = RingWidth;
            ring.DefaultColor = OpponentColor;
            ring.Antialiased = true;
            ring.Position = center;
            _container.AddChild(ring);
        }

        /// <summary>
        /// Draws the same ring as AddVertexRing but in the death colour, then adds two crossing
        /// diagonals at the same centre.
        /// </summary>
        private static void AddDeathCross(Vector2 center)
        {
            if (_container == null) return;

            // Ring outline
            var ring = new Line2D();
            var pts = new Vector2[RingSegments];
            for (int i = 0; i < RingSegments; i++)
            {
                float a = i * Mathf.Tau / RingSegments;
                pts[i] = new Vector2(
                    Mathf.Cos(a) * RingRadius,
                    Mathf.Sin(a) * RingRadius);
            }
            ring.Points = pts;
            ring.Closed = true;
            ring.Width = RingWidth;
            ring.DefaultColor = OpponentDeathColor;
            ring.Antialiased = true;
            ring.Position = center;
            _container.AddChild(ring);

            // X mark diagonals
            var line1 = new Line2D();
            // With Godot's y axis pointing down, this diagonal goes from top-left to bottom-right,
            // and line2 goes from bottom-left to top-right.
            line1.Points = new[] { new Vector2(-DeathCrossArm, -DeathCrossArm),
                                   new Vector2(DeathCrossArm, DeathCrossArm) };
            line1.Width = DeathCrossWidth;
            line1.DefaultColor = OpponentDeathColor;
            line1.Antialiased = true;
            line1.Position = center;
            _container.AddChild(line1);

            var line2 = new Line2D();
            line2.Points = new[] { new Vector2(-DeathCrossArm, DeathCrossArm),
                                   new Vector2(DeathCrossArm, -DeathCrossArm) };
            line2.Width = DeathCrossWidth;
            line2.DefaultColor = OpponentDeathColor;
            line2.Antialiased = true;
            line2.Position = center;
            _container.AddChild(line2);
        }

        // ---- reflection helpers ----------------------------------------------

        private static Dictionary<MapCoord, NMapPoint>? GetPointDictionary(NMapScreen mapScreen)
        {
            try
            {
                // If the field isn't found, the cache stays null, so the lookup is repeated on
                // each call. "as" yields null when the stored type differs.
                _pointDictField ??= typeof(NMapScreen).GetField(
                    "_mapPointDictionary", BindingFlags.NonPublic | BindingFlags.Instance);
                return _pointDictField?.GetValue(mapScreen) as Dictionary<MapCoord, NMapPoint>;
            }
            catch (System.Exception ex) { Log($"GetPointDict error: {ex.Message}"); return null; }
        }

        private static Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>>? GetEdgeDictionary(NMapScreen mapScreen)
        {
            try
            {
                // Keys are ordered coordinate pairs, each mapping to the sprites that draw that
                // edge. Rebuild therefore tries both orders.
                _edgeDictField ??= typeof(NMapScreen).GetField(
                    "_paths", BindingFlags.NonPublic | BindingFlags.Instance);
                return _edgeDictField?.GetValue(mapScreen)
                    as Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>>;
            }
            catch (System.Exception ex) { Log($"GetEdgeDict error: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Prefixes each line so overlay messages can be told apart in the shared RecordingConfig
        /// log.
        /// </summary>
        private static void Log(string msg) => RecordingConfig.Log($"[MapOverlay] {msg}");
    }
}
