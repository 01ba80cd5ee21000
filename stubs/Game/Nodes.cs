// Part of the game stand-in (stubs/Game): the local-player context, the game's scene nodes (game
// root, main menu and submenus, run screen, map, hand, rewards, card choice screens, audio) and
// the dev console.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Debug;
using MegaCrit.Sts2.Core.Nodes.Rewards;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Context
{
    // Who "me" is: the local player of a state.
    public static class LocalContext
    {
        // The local player's net id in a networked game; null otherwise.
        public static ulong? NetId { get; set; }
        public static Player? GetMe(CombatState? state) => Find(state?.Players);
        public static Player? GetMe(IRunState? state) => Find(state?.Players);
        private static Player? Find(IReadOnlyList<Player>? players) =>
            players?.FirstOrDefault(p => NetId == null || p.NetId == NetId) ?? players?.FirstOrDefault();
    }
}

namespace MegaCrit.Sts2.Core.Nodes
{
    // The game's root node: the scene container (main menu or run), the dev console, the audio manager.
    public partial class NGame : Control
    {
        public NGame()
        {
            (Name, Instance, Size) = ("Game", this, new Vector2(1920, 1080));
            AddChild(RootSceneContainer);
            AddChild(DevConsole);
            AddChild(new Audio.NAudioManager());
        }
        public static NGame? Instance { get; private set; }
        public NSceneContainer RootSceneContainer { get; } = new() { Name = "RootSceneContainer" };
        public NDevConsole DevConsole { get; } = new();
        public NMainMenu? MainMenu => RootSceneContainer.CurrentScene as NMainMenu;
        public void ReturnToMainMenu() { NRun.ClearInstance(); RootSceneContainer.SetCurrentScene(new NMainMenu()); }
    }

    public partial class NSceneContainer : Control
    {
        public Node? CurrentScene { get; private set; }
        // Replaces the shown scene; the old one is freed.
        public void SetCurrentScene(Node scene)
        {
            if (CurrentScene != null && IsInstanceValid(CurrentScene)) { RemoveChild(CurrentScene); CurrentScene.QueueFree(); }
            AddChild(CurrentScene = scene);
        }
    }

    // The run's screen: the map, the combat hand and the overlays (rewards, card choices).
    public partial class NRun : Control
    {
        private NRun(RunState runState)
        {
            (Name, RunState) = ("Run", runState);
            AddChild(MapScreen);
            AddChild(Hand);
            AddChild(Overlays);
        }
        public static NRun? Instance { get; private set; }
        public RunState RunState { get; }
        public NMapScreen MapScreen { get; } = new();
        public NPlayerHand Hand { get; } = new();
        public Control Overlays { get; } = new() { Name = "Overlays" };
        public static NRun Create(RunState runState) => Instance = new NRun(runState);
        internal static void ClearInstance() => Instance = null;
        public void ShowOverlay(Control overlay) => Overlays.AddChild(overlay);
        public void CloseRewardsScreen() => NRewardsScreen.Current?.Close();
        // The hand follows the local player's hand pile while a fight is on.
        public override void _Process(double delta) { var pcs = LocalContext.GetMe(RunState)?.PlayerCombatState; Hand.Bind(pcs?.Hand); Hand.Visible = pcs != null; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Cards
{
    public partial class NCard : Control
    {
        public NCard(CardModel model)
        {
            (Model, Name) = (model, "Card");
            // In this stub, a card is drawn only as a text label of its id entry, with a plus sign
            // when it is upgraded, whereas the game's card node shows the full card.
            AddChild(new Label { Text = model.Id.Entry + (model.IsUpgraded ? "+" : "") });
        }
        public CardModel? Model { get; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Cards.Holders
{
    public partial class NCardHolder : Control
    {
        public NCardHolder(CardModel card) => AddChild(CardNode = new NCard(card));
        public NCard? CardNode { get; }
    }

    public partial class NHandCardHolder(CardModel card) : NCardHolder(card)
    {
        public bool IsSelectable { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    // The hand on screen: one holder per card of the bound hand pile.
    public partial class NPlayerHand : Control
    {
        private CardPile? _hand;
        public NPlayerHand() { Name = "Hand"; AddChild(CardHolderContainer); }
        public Control CardHolderContainer { get; } = new() { Name = "CardHolderContainer" };
        public Func<CardModel, bool>? SelectionFilter { get; private set; }
        public void Bind(CardPile? hand)
        {
            if (ReferenceEquals(hand, _hand)) return;
            if (_hand != null) _hand.ContentsChanged -= Refresh;
            if ((_hand = hand) != null) hand!.ContentsChanged += Refresh;
            Refresh();
        }
        public void Refresh()
        {
            foreach (var child in CardHolderContainer.GetChildren()) { CardHolderContainer.RemoveChild(child); child.QueueFree(); }
            foreach (var card in _hand?.Cards ?? Array.Empty<CardModel>())
                CardHolderContainer.AddChild(new NHandCardHolder(card) { IsSelectable = SelectionFilter?.Invoke(card) ?? false });
        }
        // Puts the hand in selection mode: the cards passing the filter can be chosen.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectCards(Func<CardModel, bool> filter)
        {
            SelectionFilter = filter;
            foreach (var holder in CardHolderContainer.GetChildren().OfType<NHandCardHolder>())
                holder.IsSelectable = holder.CardNode?.Model is { } card && filter(card);
        }
        public void EndSelection()
        {
            SelectionFilter = null;
            foreach (var holder in CardHolderContainer.GetChildren().OfType<NHandCardHolder>()) holder.IsSelectable = false;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rewards
{
    public partial class NRewardButton : Button
    {
        public NRewardButton(Reward reward, NRewardsScreen screen) { (Reward, Screen, Text) = (reward, screen, reward.Description); Pressed += OnRelease; }
        public Reward? Reward { get; }
        public NRewardsScreen Screen { get; }
        // The click on the reward is released: the reward is taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRelease() { if (Reward == null || Reward.IsClaimed) return; Reward.OnSelect(); Screen.RemoveClaimed(); }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens
{
    public partial class NRewardsScreen : Control
    {
        private bool _isTerminal;
        private Action? _onClosed;
        private NRewardsScreen() { Name = "RewardsScreen"; ProceedButton.Pressed += OnProceedButtonPressed; AddChild(ProceedButton); }
        public static NRewardsScreen? Current { get; private set; }
        public IReadOnlyList<NRewardButton> Buttons => GetChildren().OfType<NRewardButton>().ToList();
        public Button ProceedButton { get; } = new() { Name = "Proceed", Text = "Proceed" };
        public bool IsTerminal => _isTerminal;
        public static NRewardsScreen ShowScreen(IEnumerable<Reward> rewards, bool isTerminal, Action? onClosed)
        {
            Current?.Close();
            Current = new NRewardsScreen { _isTerminal = isTerminal, _onClosed = onClosed };
            NRun.Instance?.ShowOverlay(Current);
            Current.SetRewards(rewards);
            return Current;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRewards(IEnumerable<Reward> rewards)
        {
            foreach (var button in Buttons) RemoveChild(button);
            foreach (var reward in rewards.ToList()) AddChild(new NRewardButton(reward, this));
        }
        internal void RemoveClaimed()
        {
            foreach (var button in Buttons.Where(b => b.Reward?.IsClaimed == true)) { RemoveChild(button); button.QueueFree(); }
        }
        // The proceed button: a terminal screen (after a boss) moves on, any other closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProceedButtonPressed() { if (_isTerminal) RunManager.Instance.ProceedFromTerminalRewardsScreen(); else Close(); }
        internal void Close()
        {
            if (Current == this) Current = null;
            NCardRewardSelectionScreen.Current?.Close();
            GetParent()?.RemoveChild(this);
            QueueFree();
            AfterOverlayClosed();
        }
        // The run's screens go with the run: nothing is left open for the next one.
        internal static void DropWithRun() { NCardRewardSelectionScreen.Current?.Close(); if (Current != null) { Current.GetParent()?.RemoveChild(Current); Current.QueueFree(); Current = null; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AfterOverlayClosed() { var onClosed = _onClosed; _onClosed = null; onClosed?.Invoke(); }
    }

    // The card reward's choice: one holder per offered card.
    public partial class NCardRewardSelectionScreen : Control
    {
        private readonly CardReward _reward;
        private NCardRewardSelectionScreen(CardReward reward)
        {
            (Name, _reward) = ("CardRewardSelection", reward);
            foreach (var card in reward.Cards) AddChild(new NCardHolder(card));
        }
        public static NCardRewardSelectionScreen? Current { get; private set; }
        public IReadOnlyList<NCardHolder> Holders => GetChildren().OfType<NCardHolder>().ToList();
        public static NCardRewardSelectionScreen ShowScreen(CardReward reward)
        {
            Current?.Close();
            var screen = Current = new NCardRewardSelectionScreen(reward);
            NRun.Instance?.ShowOverlay(screen);
            return screen;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectCard(NCardHolder cardHolder)
        {
            if (cardHolder.CardNode?.Model is not { } card) return;
            _reward.TakeCard(card);
            Close();
            NRewardsScreen.Current?.RemoveClaimed();
        }
        internal void Close() { if (Current == this) Current = null; GetParent()?.RemoveChild(this); QueueFree(); }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.CardSelection
{
    public partial class NDeckCardSelectScreen : Control
    {
        private NDeckCardSelectScreen() => Name = "DeckCardSelect";
        public IReadOnlyList<NCardHolder> Holders => GetChildren().OfType<NCardHolder>().ToList();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NDeckCardSelectScreen Create(IReadOnlyList<CardModel> cards)
        {
            var screen = new NDeckCardSelectScreen();
            foreach (var card in cards) screen.AddChild(new NCardHolder(card));
            return screen;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Map
{
    public partial class NMapPoint : Control
    {
        public NMapPoint(MapPoint point) => (Point, Name, Size) = (point, $"Point_{point.Coord.col}_{point.Coord.row}", new Vector2(64, 64));
        public MapPoint Point { get; }
        public bool IsTravelable { get; set; }
        public bool IsVisited { get; set; }
    }

    // The act's map under "TheMap": a point per map point and three dots along each path.
    public partial class NMapScreen : Control
    {
        private readonly Dictionary<MapCoord, NMapPoint> _mapPointDictionary = new();
        private readonly Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>> _paths = new();
        private readonly Control _theMap = new() { Name = "TheMap", Size = new Vector2(1920, 1080) };
        private RunState? _runState;
        public NMapScreen() { (Name, Visible) = ("MapScreen", false); AddChild(_theMap); }
        public bool IsOpen => Visible;
        public IReadOnlyDictionary<MapCoord, NMapPoint> Points => _mapPointDictionary;
        public void Open() => Visible = true;
        public void Close() => Visible = false;
        private static Vector2 PositionOf(MapCoord coord) => new(760 + coord.col * 200, 900 - coord.row * 150);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(RunState runState)
        {
            _runState = runState;
            foreach (var child in _theMap.GetChildren()) { _theMap.RemoveChild(child); child.QueueFree(); }
            _mapPointDictionary.Clear();
            _paths.Clear();
            foreach (var point in runState.Map!.Points.Values)
                _theMap.AddChild(_mapPointDictionary[point.Coord] = new NMapPoint(point) { Position = PositionOf(point.Coord) });
            foreach (var point in runState.Map.Points.Values)
                foreach (var child in point.Children)
                {
                    var (from, to) = (PositionOf(point.Coord), PositionOf(child));
                    var dots = Enumerable.Range(1, 3).Select(i => new TextureRect { Position = from + (to - from) * (i / 4f), Size = new Vector2(8, 8) }).ToList();
                    dots.ForEach(_theMap.AddChild);
                    _paths[(point.Coord, child)] = dots;
                }
        }
        // Each frame the points show whether they were visited and whether they can be travelled to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Process(double delta)
        {
            if (_runState?.Map is not { } map || !Visible) return;
            var travelable = map.GetTravelablePoints(_runState.CurrentMapCoord).Select(p => p.Coord).ToHashSet();
            var visited = _runState.VisitedMapCoords.ElementAtOrDefault(_runState.CurrentActIndex) ?? new List<MapCoord>();
            foreach (var (coord, node) in _mapPointDictionary) (node.IsTravelable, node.IsVisited) = (travelable.Contains(coord), visited.Contains(coord));
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.MainMenu
{
    public partial class NSubmenu : Control
    {
        public virtual void OnSubmenuOpened() { }
    }

    public partial class NSubmenuStack : Control
    {
        public NSubmenuStack() => Name = "SubmenuStack";
        public NSubmenu? Current => GetChildren().OfType<NSubmenu>().LastOrDefault();
        // Opens a new submenu of that type on top of the stack.
        public T PushSubmenuType<T>() where T : NSubmenu, new()
        {
            if (Current != null) Current.Visible = false;
            var submenu = new T();
            AddChild(submenu);
            submenu.OnSubmenuOpened();
            return submenu;
        }
        public void Pop()
        {
            if (Current is not { } top) return;
            RemoveChild(top);
            top.QueueFree();
            if (Current != null) Current.Visible = true;
        }
    }

    public partial class NMainMenu : Control
    {
        public NMainMenu() { Name = "MainMenu"; AddChild(SubmenuStack); }
        public NSubmenuStack SubmenuStack { get; } = new();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen
{
    // Past runs: the profile's history files, newest first, one shown in detail.
    public partial class NRunHistory : NSubmenu
    {
        private List<string> _runNames = new();
        private readonly Label _details = new() { Name = "Details" };
        public NRunHistory() { Name = "RunHistory"; AddChild(_details); }
        public IReadOnlyList<string> RunNames => _runNames;
        public int SelectedIndex { get; private set; } = -1;
        public RunHistoryEntry? SelectedRun { get; private set; }
        public string DetailsText => _details.Text;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSubmenuOpened()
        {
            var dir = Path.GetDirectoryName(RunHistoryUtilities.GetHistoryPath("x.run"))!;
            _runNames = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.run").Select(f => Path.GetFileName(f)).OrderByDescending(n => n, StringComparer.Ordinal).ToList()
                : new List<string>();
            if (_runNames.Count > 0) TaskHelper.RunSafely(RefreshAndSelectRun(0));
        }
        private Task RefreshAndSelectRun(int index)
        {
            SelectedIndex = index;
            var entry = SelectedRun = JsonSerializer.Deserialize<RunHistoryEntry>(File.ReadAllText(RunHistoryUtilities.GetHistoryPath(_runNames[index])))!;
            var result = entry.IsAbandoned ? "abandoned" : entry.Victory ? "victory" : "defeat";
            _details.Text = $"{_runNames[index]}: {entry.Run.Players.FirstOrDefault()?.CharacterId} A{entry.Run.Ascension} " +
                            $"seed {entry.Run.SerializableRng?.Seed} floor {entry.Run.TotalFloor} {result}";
            return Task.CompletedTask;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Audio
{
    public partial class NAudioManager : Node
    {
        public NAudioManager() => (Name, Instance) = ("AudioManager", this);
        public static NAudioManager? Instance { get; private set; }
        public string? CurrentMusic { get; private set; }
        /// <summary>
        /// In this stub, StopMusic only clears the stored track name and no sound plays or stops,
        /// whereas the game's audio manager stops the music that is playing.
        /// </summary>
        public void StopMusic() => CurrentMusic = null;
    }
}

namespace MegaCrit.Sts2.Core.DevConsole
{
    public sealed class ConsoleCmd(string name, bool isNetworked, Func<Player?, int?, string> process)
    {
        public string Name { get; } = name;
        public bool IsNetworked { get; } = isNetworked;
        public string Process(Player? player, string[] args) => process(player, args.Length > 0 && int.TryParse(args[0], out var n) ? n : null);
    }

    // The console's commands by name.
    public class DevConsole
    {
        private readonly Dictionary<string, ConsoleCmd> _commands = new ConsoleCmd[]
        {
            new("gold", true, (p, n) => p == null ? "no run" : $"gold: {p.Gold += n ?? 100}"),
            new("heal", true, (p, n) =>
            {
                p?.Creature.Heal(n ?? p.Creature.MaxHp);
                return p == null ? "no run" : $"hp: {p.Creature.CurrentHp}/{p.Creature.MaxHp}";
            }),
            new("kill", true, (_, _) => KillAll() ? "enemies killed" : "not in combat"),
            new("help", false, (_, _) => "commands: gold [n], heal [n], kill, help"),
        }.ToDictionary(c => c.Name);
        private static bool KillAll()
        {
            if (CombatManager.Instance.DebugOnlyGetState() is not { } state) return false;
            foreach (var enemy in state.Enemies.Where(e => e.IsAlive).ToList()) enemy.LoseHp(enemy.CurrentHp);
            CombatManager.Instance.CheckForCombatEnd();
            return true;
        }
        private ConsoleCmd? Find(string input) =>
            _commands.GetValueOrDefault(input.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "");
        public bool IsNetworked(string input) => Find(input)?.IsNetworked == true;
        public string ProcessCommand(Player? player, string input) =>
            Find(input) is { } cmd ? cmd.Process(player, input.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..]) : $"unknown command: {input}";
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Debug
{
    // The dev console: an input line whose command runs on enter.
    public partial class NDevConsole : Control
    {
        private readonly DevConsole.DevConsole _devConsole = new();
        private readonly LineEdit _inputBuffer = new() { Name = "Input" };
        public NDevConsole() { (Name, Visible) = ("DevConsole", false); AddChild(_inputBuffer); }
        public List<string> Output { get; } = new();
        // Types the text into the console's input and presses enter; returns what it printed.
        public string Submit(string text)
        {
            _inputBuffer.Text = text;
            var before = Output.Count;
            ProcessCommand();
            return string.Join("\n", Output.Skip(before));
        }
        // Runs the input line's command; in multiplayer a networked command goes the net path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCommand()
        {
            var input = _inputBuffer.Text.Trim();
            _inputBuffer.Text = "";
            if (input.Length == 0) return;
            var me = LocalContext.GetMe(RunManager.Instance.DebugOnlyGetState());
            if (!RunManager.Instance.IsSinglePlayerOrFakeMultiplayer && me != null && _devConsole.IsNetworked(input)) ProcessNetCommand(me, input);
            else Output.Add(_devConsole.ProcessCommand(me, input));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessNetCommand(Player player, string inputValue) => Output.Add(_devConsole.ProcessCommand(player, inputValue));
    }
}
