// Part of the game stand-in (stubs/Game): the act map, the run (state, manager, run history) and
// its serialized forms.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.Unlocks;

namespace MegaCrit.Sts2.Core.Map
{
    public readonly record struct MapCoord(int col, int row);
    public enum MapPointType { Monster, Elite, Boss, Event, Shop, RestSite, Treasure }

    public class MapPoint(MapCoord coord, MapPointType pointType)
    {
        public MapCoord Coord { get; } = coord;
        public MapPointType PointType { get; } = pointType;
        public List<MapCoord> Children { get; } = new();
    }

    // One act's map: five rows of three points, each linked to the points beside it in the next
    // row, and the boss above them.
    public class ActMap
    {
        private const string Layout = "MMM ESE TMT LRE RRR";
        public ActMap()
        {
            var rows = Layout.Split(' ');
            for (var row = 0; row < rows.Length; row++)
                for (var col = 0; col < rows[row].Length; col++)
                    Points[new(col, row)] = new MapPoint(new(col, row), rows[row][col] switch
                    {
                        'M' => MapPointType.Monster, 'E' => MapPointType.Event, 'S' => MapPointType.Shop,
                        'T' => MapPointType.Treasure, 'L' => MapPointType.Elite, _ => MapPointType.RestSite,
                    });
            BossCoord = new MapCoord(1, rows.Length);
            foreach (var point in Points.Values)
                point.Children.AddRange(point.Coord.row == rows.Length - 1 ? new[] { BossCoord }
                    : Enumerable.Range(point.Coord.col - 1, 3).Select(c => new MapCoord(c, point.Coord.row + 1)).Where(Points.ContainsKey));
            Points[BossCoord] = new MapPoint(BossCoord, MapPointType.Boss);
        }
        public Dictionary<MapCoord, MapPoint> Points { get; } = new();
        public MapCoord BossCoord { get; }
        public MapPoint GetPoint(MapCoord coord) => Points[coord];
        // Where the player may travel from where they stand (row 0 at the act's start).
        public IEnumerable<MapPoint> GetTravelablePoints(MapCoord? current) =>
            current is { } c ? Points[c].Children.Select(GetPoint) : Points.Values.Where(p => p.Coord.row == 0).OrderBy(p => p.Coord.col);
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public enum GameMode { Standard }

    public interface IRunState
    {
        IReadOnlyList<Player> Players { get; }
        RunRngSet Rng { get; }
        int AscensionLevel { get; }
        int CurrentActIndex { get; }
        MapCoord? CurrentMapCoord { get; }
        UnlockState UnlockState { get; }
        int TotalFloor { get; }
        AbstractRoom? CurrentRoom { get; }
    }

    public class RunState : IRunState
    {
        private RunState(IReadOnlyList<Player> players, IReadOnlyList<ActModel> acts, IReadOnlyList<ModifierModel> modifiers,
            GameMode gameMode, int ascensionLevel, string seed)
        {
            (Players, Acts, Modifiers, GameMode, AscensionLevel) = (players, acts, modifiers, gameMode, ascensionLevel);
            Rng = new RunRngSet(seed);
            UnlockState = players.FirstOrDefault()?.UnlockState ?? UnlockState.all;
            StartTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var player in players) player.JoinRun(this, seed);
        }
        public static RunState CreateForNewRun(IReadOnlyList<Player> players, IReadOnlyList<ActModel> acts,
            IReadOnlyList<ModifierModel> modifiers, GameMode gameMode, int ascensionLevel, string seed) =>
            new(players, acts, modifiers, gameMode, ascensionLevel, seed);
        public IReadOnlyList<Player> Players { get; }
        public IReadOnlyList<ActModel> Acts { get; }
        public IReadOnlyList<ModifierModel> Modifiers { get; }
        public GameMode GameMode { get; }
        public int AscensionLevel { get; }
        public RunRngSet Rng { get; }
        public UnlockState UnlockState { get; }
        public long StartTime { get; }
        public List<ActMap> Maps { get; } = new();
        public int CurrentActIndex { get; internal set; }
        public ActModel Act => Acts[Math.Min(CurrentActIndex, Acts.Count - 1)];
        public ActMap? Map => Maps.ElementAtOrDefault(CurrentActIndex);
        public MapCoord? CurrentMapCoord { get; internal set; }
        public List<List<MapCoord>> VisitedMapCoords { get; } = new();
        public int TotalFloor { get; internal set; }
        public AbstractRoom? CurrentRoom { get; internal set; }
        public SerializableRun ToSerializable() => new()
        {
            StartTime = StartTime,
            Ascension = AscensionLevel,
            SerializableRng = new SerializableRunRng { Seed = Rng.StringSeed },
            Players = Players.Select(p => new SerializablePlayer
            {
                NetId = p.NetId, CharacterId = p.Character.Id, CurrentHp = p.Creature.CurrentHp, MaxHp = p.Creature.MaxHp, Gold = p.Gold,
                Deck = p.Deck.Cards.Select(c => c.Id.ToString()).ToList(), Relics = p.Relics.Select(r => r.Id.ToString()).ToList(),
            }).ToList(),
            Acts = Acts.Select(a => a.Id.ToString()).ToList(),
            CurrentActIndex = CurrentActIndex,
            TotalFloor = TotalFloor,
            MapPointHistory = VisitedMapCoords.Select(act => act.ToList()).ToList(),
        };
    }

    public class RunManager
    {
        private bool _shouldSave;
        public static RunManager Instance { get; } = new();
        public RunState? State { get; private set; }
        public bool IsInProgress { get; private set; }
        public bool IsSinglePlayerOrFakeMultiplayer { get; private set; } = true;
        public bool IsAbandoned { get; private set; }
        // The players died (game-over screen) / the last act's boss is beaten (victory screen).
        public bool IsGameOver { get; private set; }
        public bool IsVictory { get; private set; }
        public EventSynchronizer EventSynchronizer { get; } = new();
        public RestSiteSynchronizer RestSiteSynchronizer { get; } = new();
        public TreasureRoomRelicSynchronizer TreasureRoomRelicSynchronizer { get; } = new();
        public PlayerChoiceSynchronizer PlayerChoiceSynchronizer { get; } = new();
        public RunState? DebugOnlyGetState() => State;
        public void SetUpNewSinglePlayer(RunState state, bool shouldSave)
        {
            (State, _shouldSave, IsSinglePlayerOrFakeMultiplayer) = (state, shouldSave, true);
            IsAbandoned = IsGameOver = IsVictory = false;
        }
        // Each player obtains the character's starting relic.
        public Task FinalizeStartingRelics()
        {
            foreach (var player in State!.Players.Where(p => p.Relics.Count == 0)) player.ObtainRelic(player.Character.CreateStartingRelic());
            return Task.CompletedTask;
        }
        // The run starts: in progress and saved; returns the state it launched.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RunState Launch() { IsInProgress = true; Save(); return State!; }
        // Lays out every act's map.
        public void GenerateRooms()
        {
            State!.Maps.Clear();
            State.VisitedMapCoords.Clear();
            foreach (var _ in State.Acts) { State.Maps.Add(new ActMap()); State.VisitedMapCoords.Add(new List<MapCoord>()); }
        }
        // Enters the act: the map screen shows its map, the player stands below row 0.
        public Task EnterAct(int actIndex)
        {
            var state = State!;
            (state.CurrentActIndex, state.CurrentMapCoord, state.CurrentRoom) = (actIndex, null, null);
            SaveManager.Instance.Progress.MarkActAsSeen(state.Act.Id);
            NRun.Instance?.MapScreen.Initialize(state);
            NRun.Instance?.MapScreen.Open();
            Save();
            return Task.CompletedTask;
        }
        // Travels to the map point and enters its room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterMapCoord(MapCoord coord)
        {
            var state = State!;
            state.CurrentMapCoord = coord;
            state.VisitedMapCoords[state.CurrentActIndex].Add(coord);
            state.TotalFloor++;
            var room = state.CurrentRoom = AbstractRoom.Create(state.Map!.GetPoint(coord), state);
            NRun.Instance?.MapScreen.Close();
            Save();
            room.Enter(state);
        }
        // After the boss's rewards: on to the next act, or the run is won.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProceedFromTerminalRewardsScreen()
        {
            var state = State!;
            NRun.Instance?.CloseRewardsScreen();
            if (state.CurrentActIndex + 1 < state.Acts.Count) EnterAct(state.CurrentActIndex + 1);
            else IsVictory = true;
        }
        internal void OnPlayersDied() => IsGameOver = true;
        // The pause menu's abandon.
        public void AbandonRun() { IsAbandoned = true; EndRun(victory: false); }
        // The main menu's abandon of a saved run: its history entry is written and the save deleted.
        public void AbandonSavedRun()
        {
            if (SaveManager.Instance.LoadRun() is not { } run) return;
            RunHistoryUtilities.CreateRunHistoryEntry(run, victory: false, isAbandoned: true);
            SaveManager.Instance.DeleteCurrentRun();
        }
        // The run is over (victory, game over or abandon): history entry, clean-up, main menu.
        public void EndRun(bool victory)
        {
            if (State is not { } state) return;
            RunHistoryUtilities.CreateRunHistoryEntry(state.ToSerializable(), victory, IsAbandoned);
            CleanUp();
            NGame.Instance?.ReturnToMainMenu();
        }
        // Forgets the run: combat, open choice, rewards screen, state and the run save.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CleanUp()
        {
            CombatManager.Instance.Reset();
            Commands.CardSelectCmd.CancelOpenChoice();
            Nodes.Screens.NRewardsScreen.DropWithRun();
            State = null;
            IsInProgress = IsAbandoned = IsGameOver = IsVictory = false;
            SaveManager.Instance.DeleteCurrentRun();
        }
        private void Save() { if (_shouldSave && State != null) SaveManager.Instance.SaveRun(State.ToSerializable()); }
    }

    public static class RunHistoryUtilities
    {
        public static string GetHistoryPath(string fileName) => ProjectSettings.GlobalizePath(
            SaveManager.Instance.GetProfileScopedPath(Path.Combine(UserDataPathProvider.SavesDir, "history", fileName)));
        // Writes the finished run to <StartTime>.run in the profile's history folder.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateRunHistoryEntry(SerializableRun run, bool victory, bool isAbandoned)
        {
            var path = GetHistoryPath($"{run.StartTime}.run");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new RunHistoryEntry { Run = run, Victory = victory, IsAbandoned = isAbandoned },
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

namespace MegaCrit.Sts2.Core.Saves.Runs
{
    // Marks a model property whose value is saved with the run.
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SavedPropertyAttribute : Attribute;

    public class SerializableRunRng
    {
        public string Seed { get; set; } = "";
    }

    public class SerializablePlayer
    {
        public ulong NetId { get; set; }
        public ModelId CharacterId { get; set; } = new("CHARACTER", "");
        public int CurrentHp { get; set; }
        public int MaxHp { get; set; }
        public int Gold { get; set; }
        public List<string> Deck { get; set; } = new();
        public List<string> Relics { get; set; } = new();
    }

    public class SerializableRun
    {
        public long StartTime { get; set; }
        public int Ascension { get; set; }
        public SerializableRunRng? SerializableRng { get; set; }
        public List<SerializablePlayer> Players { get; set; } = new();
        public List<string> Acts { get; set; } = new();
        public int CurrentActIndex { get; set; }
        public int TotalFloor { get; set; }
        public List<List<MapCoord>> MapPointHistory { get; set; } = new();
    }

    public class RunHistoryEntry
    {
        public SerializableRun Run { get; set; } = new();
        public bool Victory { get; set; }
        public bool IsAbandoned { get; set; }
    }
}
