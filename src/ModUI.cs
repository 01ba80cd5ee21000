/*
 * Builds and drives an in-game overlay for the ladder mode. The overlay is a draggable panel on
 * canvas layer 100 that collapses to a draggable dot, with pages for menus, ranked queueing,
 * private matches, match history, the leaderboard and settings. ShowPage rebuilds a page from
 * scratch, and Navigate and GoBack keep a stack of page names. Async calls through LadderClient
 * write shared static match fields, then either rebuild the page or raise a flag. OnFrame, called
 * every frame after Setup, consumes those flags, ticks the queue timer, throttles live match
 * syncing and keeps the panel on screen. A launched match starts a single-player run from its
 * seed, character and ascension.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Godot;
using MegaCrit.Sts2.addons.mega_text;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.Fonts;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Audio;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Unlocks;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace TraceCollector;

/// <summary>
/// Holds the overlay's widget references and its per-instance navigation, drag and queue state. The
/// match description (code, seed, character, ascension, opponent) lives in internal static fields,
/// so it outlives any one instance and other classes in the assembly can read it.
/// </summary>
public class ModUI
{
    /// <summary>
    /// Names of pages to return to. Navigate pushes the page being left, and GoBack pops it,
    /// falling back to "main" when the stack is empty. Pages shown through ShowPage directly, such
    /// as refreshes and error redisplays, push nothing.
    /// </summary>
    private readonly Stack<string> _pageStack = new();
    /// <summary>
    /// Name last passed to ShowPage. OnFrame, the async fetchers and the sizing helpers compare it
    /// against string literals, so a new page name has to match those checks as well as the switch
    /// in ShowPage.
    /// </summary>
    private string _currentPage = "main";

    /// <summary>
    /// True while the panel is shown and the dot is hidden. Squish and Expand flip it. OnFrame
    /// skips page refreshes while it is false, so a collapsed overlay is rebuilt only on Expand.
    /// </summary>
    private bool _expanded = true;
    /// <summary>
    /// Setup attaches the canvas through CallDeferred, so the page built in Setup is laid out
    /// before the canvas is in the tree. Clearing this flag after one rebuild limits the relayout
    /// to a single frame.
    /// </summary>
    private bool _needsInitialRelayout = true;  // force rebuild on first OnFrame
    /// <summary>
    /// Text given to SetUpdateStatus. The main page shows it unless it is empty or contains "Up to
    /// date".
    /// </summary>
    private string _updateStatus = "";
    /// <summary>
    /// One of "all", "ranked" or "private". RenderLadderHistory drops rows that do not match it,
    /// and AddHistoryFilterButton disables the button for the active value.
    /// </summary>
    private string _matchHistoryFilter = "all";
    /// <summary>
    /// Fallback size returned by GetResponsivePanelSize when no viewport can be read or measuring
    /// throws.
    /// </summary>
    private static readonly Vector2 PANEL_BASE_SIZE = new(360f, 520f);
    private static readonly Vector2 PANEL_MIN_SIZE = new(304f, 392f);
    /// <summary>
    /// Pixel gap that ClampPanelPosition keeps between the panel and each viewport edge. It is also
    /// the dot's top offset, the height of the spacer above the title and one of the terms in
    /// GetContentWidth.
    /// </summary>
    private const float PanelScreenMargin = 12f;
    private static readonly Color TITLE = StsColors.cream;
    private static readonly Color TEXT = StsColors.cream;
    private static readonly Color DIM = new(0.62f, 0.62f, 0.66f, 0.92f);
    private static readonly Color ACCENT = StsColors.gold;
    private static readonly Color GREEN = new(0.55f, 0.88f, 0.55f, 1f);
    private static readonly Color REC_RED = new(1f, 0.3f, 0.3f, 1f);
    /// <summary>
    /// Fully transparent background and border, so the outer PanelContainer draws nothing itself
    /// and only its children are visible.
    /// </summary>
    private static readonly Color PANEL_BG = new(0f, 0f, 0f, 0f);
    private static readonly Color PANEL_BORDER = new(0f, 0f, 0f, 0f);
    private static readonly Color CARD_BG = new(0.10f, 0.09f, 0.07f, 0.78f);
    private static readonly Color CARD_BG_SOFT = new(0.09f, 0.095f, 0.10f, 0.68f);
    /// <summary>
    /// Both card borders take their alpha from fixed values over palette colors. The gold variant
    /// marks every history row and the top three leaderboard rows.
    /// </summary>
    private static readonly Color CARD_BORDER = new(StsColors.settingTabsButtonOutline, 0.36f);
    private static readonly Color CARD_BORDER_GOLD = new(StsColors.gold, 0.22f);

    /// <summary>
    /// Setup gives it layer 100, so the overlay draws above canvas layers with a lower layer
    /// number.
    /// </summary>
    private CanvasLayer _canvas;
    private Button _dot;
    private PanelContainer _panel;
    private GamePopupFrame _bodyFrame;
    private VBoxContainer _pageContainer;
    /// <summary>
    /// Theme font taken from the first Label in the scene tree that has one. It is shared by all
    /// instances and applied by ApplyGameFont. If no font is found it stays null, and controls keep
    /// their own theme font.
    /// </summary>
    private static Font? _gameUiFont;
    private GameTitleLabel _titleLabel;
    private Label _footerLabel;
    private GameChromeButton _backBtn;
    private GameChromeButton _squishBtn;

    // Drag support
    private bool _dragging;
    /// <summary>
    /// Pointer position minus panel position at press time, so the panel keeps the same grab point
    /// under the pointer while it moves.
    /// </summary>
    private Vector2 _dragOffset;
    /// <summary>
    /// True between a left press and its release on the dot. Motion events move the dot only while
    /// it is set.
    /// </summary>
    private bool _dotDragging;
    private Vector2 _dotDragOffset;
    private bool _dotDragged; // true if actual drag occurred, false if just a click

    // State
    private volatile bool _updateStatusChanged = false;
    /// <summary>
    /// Code of the current or most recent ladder match. It is set when a match is created, joined
    /// or found in the queue, copied into RecordingConfig.LadderCode on launch, and used by the
    /// banner and live sync requests.
    /// </summary>
    internal static string _ladderCode;
    internal static string _ladderSeed;
    internal static string _ladderCharacter;
    /// <summary>
    /// Ascension read from the server's match description and passed to RunState.CreateForNewRun.
    /// </summary>
    internal static int _ladderAscension;
    /// <summary>
    /// Set by LaunchLadderRun, and cleared when the launch fails or when a ladder page finds
    /// RecordingConfig.IsLadderRun false. While it is true, TryBuildRunLockedState shows the active
    /// match view and PollActiveLadderMatchState keeps syncing.
    /// </summary>
    internal static bool _isLadderRun;
    internal static bool _ladderRanked;
    internal static string _ladderOpponentName;
    internal static int _ladderOpponentElo;
    /// <summary>
    /// One-line message shown on the ladder, ranked, private and history pages; text containing
    /// "error" or "failed" in any case is drawn red. Navigate and GoBack clear it, so it is only
    /// seen on the page that set it.
    /// </summary>
    internal static string _ladderStatusMessage;

    // Queue support
    private bool _queuePolling;
    /// <summary>
    /// Raised by the live sync and by MarkLadderStatusChanged. OnFrame consumes it only while a
    /// ladder page is open; elsewhere it stays raised, so opening a ladder page later causes one
    /// extra rebuild.
    /// </summary>
    private volatile bool _ladderStatusChanged = false;
    /// <summary>
    /// Stops a second status request from starting before the previous one finishes.
    /// SyncActiveLadderMatchState clears it in its finally block.
    /// </summary>
    private bool _ladderSyncInFlight = false;
    /// <summary>
    /// Engine tick time, in milliseconds, before which no new sync may start. Each sync moves it
    /// two seconds ahead of the time it started.
    /// </summary>
    private ulong _nextLadderSyncAtMs = 0;
    /// <summary>
    /// Tick time when the current search began. It drives the queue timer and also identifies the
    /// search, so an older PollQueue loop stops once a newer search writes a new value.
    /// </summary>
    private ulong _queueStartedAtMs;
    /// <summary>
    /// Created by BuildSearchingState together with the timer label below. UpdateQueueSearchUi
    /// rewrites both every frame while a search runs.
    /// </summary>
    private Label _searchingLabel;
    private Label _queueTimerLabel;

    // Ladder status
    private Label _ladderRatingLabel;
    /// <summary>
    /// Zero-based page of match history. RenderLadderHistory clamps it to the pages available, and
    /// the filter buttons reset it to zero.
    /// </summary>
    private int _matchHistoryPage = 0;
    private const int MatchHistoryPageSize = 10;

    /// <summary>
    /// Read-only access to the cached font for other classes in the assembly; null until
    /// TryCacheGameUiFont finds one.
    /// </summary>
    internal static Font? GameUiFont => _gameUiFont;

    /// <summary>
    /// Builds the whole overlay once: it caches the game font, creates the canvas, the collapsed
    /// dot, and the expanded panel with its chrome buttons, hooks up the drag handlers, queues the
    /// canvas for the root and shows the main page. It has to run before OnFrame or any page
    /// method, since those dereference the widgets created here.
    /// </summary>
    public void Setup(SceneTree tree, string version)
    {
        // Runs first so every label built below can pick up the cached font.
        TryCacheGameUiFont(tree.Root);
        _canvas = new CanvasLayer();
        _canvas.Layer = 100;

        // === Dot (collapsed state) ===
        _dot = new Button();
        // Fixed pixel start position. Squish moves the dot to the panel's position before the dot
        // is ever shown.
        _dot.Position = new Vector2(1240, PanelScreenMargin);
        _dot.CustomMinimumSize = new Vector2(52, 52);
        _dot.Size = new Vector2(52, 52);
        _dot.Flat = true;
        // No focus and empty style boxes for every state keep the button from drawing a frame of
        // its own, so only the texture and label added below are visible.
        _dot.FocusMode = Control.FocusModeEnum.None;

        var dotStyle = new StyleBoxEmpty();
        _dot.AddThemeStyleboxOverride("normal", dotStyle);
        _dot.AddThemeStyleboxOverride("hover", dotStyle);
        _dot.AddThemeStyleboxOverride("pressed", dotStyle);
        _dot.AddThemeStyleboxOverride("focus", dotStyle);

        var dotBg = new TextureRect();
        dotBg.Name = "DotBackground";
        dotBg.Texture = GD.Load<Texture2D>("res://images/atlases/ui_atlas.sprites/popup_vertical.tres");
        dotBg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        dotBg.StretchMode = TextureRect.StretchModeEnum.Scale;
        // Ignore lets clicks pass through the texture and the label to the dot button, which owns
        // the GuiInput handler.
        dotBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        dotBg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _dot.AddChild(dotBg);

        var dotLabel = new Label();
        dotLabel.Text = "SL";
        dotLabel.HorizontalAlignment = HorizontalAlignment.Center;
        dotLabel.VerticalAlignment = VerticalAlignment.Center;
        dotLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        dotLabel.AddThemeColorOverride("font_color", StsColors.cream);
        dotLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.78f));
        dotLabel.AddThemeConstantOverride("outline_size", 2);
        dotLabel.AddThemeFontSizeOverride("font_size", 15);
        ApplyGameFont(dotLabel, ThemeConstants.Label.Font);
        SafeApplyLocaleFontSubstitution(dotLabel, FontType.Normal, ThemeConstants.Label.Font);
        dotLabel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _dot.AddChild(dotLabel);

        // Input goes through GuiInput rather than the Pressed signal, so a press-and-move can be
        // told apart from a click; see OnDotGuiInput.
        _dot.GuiInput += OnDotGuiInput;
        // Hidden at start because the overlay opens expanded.
        _dot.Visible = false;
        _canvas.AddChild(_dot);

        // === Panel (expanded state) ===
        _panel = new PanelContainer();
        // Sized for _currentPage, which is still "main" here, and placed at the top-right corner
        // inside the margin.
        var initialPanelSize = GetResponsivePanelSize();
        _panel.Position = GetDefaultPanelPosition(initialPanelSize);
        _panel.CustomMinimumSize = initialPanelSize;
        var panelStyle = CreateSurfaceStyle(PANEL_BG, PANEL_BORDER, 10, 6, 6);
        // CreateSurfaceStyle sets every border to one pixel, so the widths are zeroed here,
        // leaving only the corner radius and the content margins.
        panelStyle.BorderWidthLeft = 0;
        panelStyle.BorderWidthTop = 0;
        panelStyle.BorderWidthRight = 0;
        panelStyle.BorderWidthBottom = 0;
        _panel.AddThemeStyleboxOverride("panel", panelStyle);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 0);
        vbox.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _panel.AddChild(vbox);

        _bodyFrame = new GamePopupFrame();
        _bodyFrame.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _bodyFrame.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        vbox.AddChild(_bodyFrame);
        // Spacer, title, page container and footer are stacked in the frame's content container in
        // this order.
        _bodyFrame.Content.AddThemeConstantOverride("separation", 10);

        var titleSpacer = new Control();
        titleSpacer.CustomMinimumSize = new Vector2(0, PanelScreenMargin);
        _bodyFrame.Content.AddChild(titleSpacer);

        _titleLabel = new GameTitleLabel();
        _titleLabel.Text = "Slay The Ladder";
        ApplyGameFont(_titleLabel, ThemeConstants.Label.Font);
        SafeApplyLocaleFontSubstitution(_titleLabel, FontType.Normal, ThemeConstants.Label.Font);
        _bodyFrame.Content.AddChild(_titleLabel);

        // This is the only node that ClearPage empties. Everything page-specific goes into it,
        // while the title label and the footer persist across pages.
        _pageContainer = new VBoxContainer();
        _pageContainer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Vertical Fill without Expand, so spare height in the frame is not handed to the page
        // container.
        _pageContainer.SizeFlagsVertical = Control.SizeFlags.Fill;
        _pageContainer.AddThemeConstantOverride("separation", 12);
        _bodyFrame.Content.AddChild(_pageContainer);

        _footerLabel = new Label();
        _footerLabel.Text = "v" + version;
        _footerLabel.HorizontalAlignment = HorizontalAlignment.Left;
        ApplyGameLabelStyle(_footerLabel, new Color(0.52f, 0.52f, 0.58f, 0.9f), 8);
        _bodyFrame.Content.AddChild(_footerLabel);

        // Fixed chrome overlay — not inside vbox, pinned to panel corners
        var overlay = new Control();
        // Covers the whole panel and ignores the mouse. That lets it pin the back and squish
        // buttons to corners without blocking clicks on the page or on the panel's drag handler.
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        overlay.MouseFilter = Control.MouseFilterEnum.Ignore;
        _panel.AddChild(overlay);

        // Back button — top-left
        _backBtn = new GameChromeButton("←", GoBack, 68);
        _backBtn.Visible = false;
        overlay.AddChild(_backBtn.Root);
        _backBtn.Root.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        _backBtn.Root.Position = new Vector2(32, 20);

        // Squish button — top-right
        _squishBtn = new GameChromeButton("–", Squish, 68);
        overlay.AddChild(_squishBtn.Root);
        _squishBtn.Root.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _squishBtn.Root.Position = new Vector2(-_squishBtn.CustomMinimumSize.X - 32, 20);

        // Drag handling
        _panel.GuiInput += OnGuiInput;

        _canvas.AddChild(_panel);
        // Deferred, so the canvas joins the tree at idle time instead of during this call. The
        // first OnFrame rebuilds the page once the canvas is attached.
        tree.Root.CallDeferred("add_child", _canvas);

        ShowPage("main");
    }

    /// <summary>
    /// The only place pages are built. It records the page, empties the container, resizes and
    /// reclamps the panel, then calls the matching Build method. An unknown name leaves an empty
    /// page with the previous title. It never touches _pageStack, so it serves for refreshes as
    /// well as navigation.
    /// </summary>
    private void ShowPage(string page)
    {
        _currentPage = page;
        ClearPage();

        // Back button visible on all non-main pages
        _backBtn.Visible = page != "main";

        // Only the width is forced. The minimum height is zero, so the panel's height follows its
        // content.
        var panelSize = GetResponsivePanelSize();
        _panel.CustomMinimumSize = new Vector2(panelSize.X, 0);
        // Uses the panel's current size, measured before the new content exists. A taller page may
        // overhang until OnFrame clamps again with the new size.
        _panel.Position = ClampPanelPosition(_panel.Position, _panel.Size);
        _bodyFrame?.ConfigureForPage(page);
        switch (page)
        {
            case "main": BuildMainPage(); break;
            case "ladder": BuildLadderPage(); break;
            case "ladder_ranked": BuildRankedPage(); break;
            case "ladder_private": BuildPrivateMatchPage(); break;
            case "matches": BuildMatchesPage(); break;
            case "leaderboard": BuildLeaderboardPage(); break;
            case "settings": BuildSettingsPage(); break;
        }
        // Force panel to shrink to fit new content
        _panel.CallDeferred("reset_size");
    }

    /// <summary>
    /// Reports whether a run or a combat in progress has more than one player. The run state is
    /// read by reflection from a property named State, public or not. A failure in either check
    /// counts as "not multiplayer" for that check, so false means both checks saw at most one
    /// player or threw.
    /// </summary>
    private static bool IsInMultiplayerMatch()
    {
        try
        {
            // Check runs with more than one player
            var rm = RunManager.Instance;
            if (rm.IsInProgress)
            {
                // GetProperty returns null when no such property exists, and the null-conditional
                // then yields null, which skips the player count instead of throwing.
                var runState = typeof(RunManager).GetProperty("State",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    ?.GetValue(rm) as RunState;
                if (runState != null && runState.Players.Count > 1) return true;
            }
        }
        catch { }
        try
        {
            // Check for combat with multiple players (multiplayer combat)
            var cm = CombatManager.Instance;
            if (cm.IsInProgress)
            {
                var combatState = cm.DebugOnlyGetState();
                if (combatState != null && combatState.Players.Count > 1) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// While a search is running, the back button cancels it and stays on the ranked page instead
    /// of popping. Otherwise it returns to the last pushed page, or to main when nothing was
    /// pushed.
    /// </summary>
    private void GoBack()
    {
        _ladderStatusMessage = null;
        if (_queuePolling)
        {
            CancelQueueSearch();
            return;
        }
        if (_pageStack.Count > 0)
            ShowPage(_pageStack.Pop());
        else
            ShowPage("main");
    }

    /// <summary>
    /// Pushes the page being left before switching, so GoBack can return to it. The status message
    /// is cleared first so it does not follow the user onto the new page.
    /// </summary>
    private void Navigate(string page)
    {
        _ladderStatusMessage = null;
        _pageStack.Push(_currentPage);
        ShowPage(page);
    }

    // === Collapse/Expand ===

    private void Squish()
    {
        // Hides the panel and shows the dot at the panel's top-left corner. Calling it while
        // already collapsed does nothing.
        if (!_expanded) return;
        _expanded = false;
        _panel.Visible = false;
        _dot.Visible = true;
        _dot.Position = _panel.Position; // dot appears where panel was
    }

    /// <summary>
    /// Reverses Squish and places the panel wherever the dot was dragged. It rebuilds the current
    /// page because OnFrame skipped refreshes while collapsed, and the next frame clamps the panel
    /// back on screen.
    /// </summary>
    private void Expand()
    {
        if (_expanded) return;
        _expanded = true;
        var pos = _dot.Position;
        _dot.Visible = false;
        _panel.Visible = true;
        _panel.Position = pos; // panel appears where dot was
        ShowPage(_currentPage);
    }

    // === Pages ===

    private void BuildMainPage()
    {
        // The version warning comes first when the game version is unsupported, then the update
        // status when it carries news, then three nav buttons between two flexible spacers. Ladder
        // and Match History are disabled on unsupported versions; Settings stays available.
        _titleLabel.Text = "Slay The Ladder";
        if (!ModEntry.IsSupportedGameVersion)
        {
            AddText(ModEntry.UnsupportedGameVersionMessage ?? "Unsupported game version.", new Color(1f, 0.4f, 0.4f, 1f), 11);
            AddText("Recording and ladder features stay disabled until the mod/env stack is updated for this game version.", ACCENT, 10);
            // An empty label at size 2 acts as a small vertical gap.
            AddText("", TEXT, 2);
        }
        // A status containing "Up to date" is hidden, so only news about an update appears.
        if (!string.IsNullOrEmpty(_updateStatus) && !_updateStatus.Contains("Up to date"))
        {
            var updateLabel = new Label();
            updateLabel.Text = _updateStatus;
            updateLabel.HorizontalAlignment = HorizontalAlignment.Center;
            ApplyGameLabelStyle(updateLabel, GREEN, 11);
            _pageContainer.AddChild(updateLabel);
        }

        // Push buttons to bottom
        _pageContainer.AddChild(MakeFlexibleSpacer());

        var mainActions = AddCenteredStack(_pageContainer, 16);

        var ladderBtn = MakeNavButton("Ladder", () => Navigate("ladder"));
        SetNavButtonEnabled(ladderBtn, ModEntry.IsSupportedGameVersion);
        AddCenteredControl(mainActions, ladderBtn.Root);

        var matchesBtn = MakeNavButton("Match History", () => Navigate("matches"));
        SetNavButtonEnabled(matchesBtn, ModEntry.IsSupportedGameVersion);
        AddCenteredControl(mainActions, matchesBtn.Root);

        var settingsBtn = MakeNavButton("Settings", () => Navigate("settings"));
        AddCenteredControl(mainActions, settingsBtn.Root);

        _pageContainer.AddChild(MakeFlexibleSpacer());
    }

    /// <summary>
    /// The toggle flips the setting through ModEntry and rebuilds the page, so the button label
    /// shows the new value. The page text notes that a restart is needed before the change applies.
    /// </summary>
    private void BuildSettingsPage()
    {
        _titleLabel.Text = "Settings";

        var content = BeginFormFlow(_pageContainer, 10, 10, 290);
        AddCenteredTextTo(content, "Game: " + FormatGameVersionLabel(), DIM, 10);
        if (!ModEntry.IsSupportedGameVersion)
            AddCenteredTextTo(content, ModEntry.UnsupportedGameVersionMessage ?? "Unsupported game version.", new Color(1f, 0.4f, 0.4f, 1f), 10);
        AddSeparator(content, null, 4, 8);

        var sameSaveSection = AddPlainSection(content);
        AddCenteredTextTo(sameSaveSection, "Use Same Save Slot for Ladder", ACCENT, 12);
        AddCenteredTextTo(sameSaveSection, "Keep ladder runs on the shared game save slot instead of isolating them.", DIM, 10);
        var toggle = MakeNavButton(ModSettings.UseSameSaveFile ? "On" : "Off", () =>
        {
            ModEntry.ToggleSameSaveFile();
            ShowPage("settings");
        });
        AddCenteredControl(sameSaveSection, toggle.Root);
        AddCenteredTextTo(sameSaveSection, "Restart the game after changing this setting.", DIM, 10);
    }

    /// <summary>
    /// Stores the text and raises a flag instead of rebuilding, so it can be called from outside
    /// the frame loop. OnFrame applies it on the next frame if the main page is open and the panel
    /// is expanded.
    /// </summary>
    public void SetUpdateStatus(string status)
    {
        _updateStatus = status;
        _updateStatusChanged = true;
    }

    /// <summary>
    /// Per-frame driver in which each step is cheap unless a flag asks for a rebuild. The order is:
    /// initial relayout, update status, ladder status, queue timer, throttled live sync, panel
    /// clamping, then dot tint.
    /// </summary>
    public void OnFrame()
    {
        // Force rebuild on first frame if the tree wasn't ready at Setup time
        if (_needsInitialRelayout)
        {
            _needsInitialRelayout = false;
            ShowPage(_currentPage);
        }

        // Refresh main page when update status arrives async
        if (_updateStatusChanged && _expanded && _currentPage == "main")
        {
            _updateStatusChanged = false;
            // A status saying up to date clears the flag without a rebuild, since the main page
            // would not show it.
            if (!string.IsNullOrEmpty(_updateStatus) && !_updateStatus.Contains("Up to date"))
                ShowPage("main");
        }

        // Only ladder pages show live match data. Elsewhere the flag is left raised and is
        // consumed when one of those pages is open.
        if (_ladderStatusChanged &&
            _expanded &&
            (_currentPage == "ladder" || _currentPage == "ladder_ranked" || _currentPage == "ladder_private"))
        {
            _ladderStatusChanged = false;
            ShowPage(_currentPage);
        }

        // Runs every frame so the dots and the timer advance. It returns at once unless a search
        // is active and its labels exist.
        if (_expanded && _currentPage == "ladder_ranked")
            UpdateQueueSearchUi();

        // Runs even while collapsed, so opponent progress keeps reaching RecordingConfig when the
        // panel is hidden.
        PollActiveLadderMatchState();

        // Reclamping every frame keeps the panel on screen after drags, viewport resizes and
        // growth of its content.
        if (_expanded && _panel != null)
            _panel.Position = ClampPanelPosition(_panel.Position, _panel.Size);

        if (_dot != null && !_expanded)
        {
            // The dot is gold while TraceRecorder reports recording and white otherwise. Modulate
            // is written only when the tint changes.
            var dotTint = TraceRecorder.IsRecording ? new Color(StsColors.gold, 1f) : new Color(1f, 1f, 1f, 1f);
            if (_dot.Modulate != dotTint) _dot.Modulate = dotTint;
        }
    }

    // === Drag ===

    private void OnDotGuiInput(InputEvent @event)
    {
        // A press records the grab offset. Motion moves the dot only when the new position is more
        // than five pixels from where the dot sits, and that marks it as dragged. A release with
        // no such move counts as a click and expands the panel. Because each move is measured from
        // the dot's current spot, the dot follows in steps over five pixels. A three-pixel jitter
        // still expands; a twenty-pixel move only repositions.
        if (_dot == null) return;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                _dotDragging = true;
                _dotDragged = false;
                _dotDragOffset = mb.GlobalPosition - _dot.Position;
            }
            else
            {
                _dotDragging = false;
                if (!_dotDragged)
                    Expand(); // click — open the panel
                // Reset so the next press starts clean.
                _dotDragged = false;
            }
        }
        else if (@event is InputEventMouseMotion mm && _dotDragging)
        {
            var newPos = mm.GlobalPosition - _dotDragOffset;
            if ((newPos - _dot.Position).Length() > 5f)
            {
                _dot.Position = newPos;
                _dotDragged = true;
            }
        }
    }

    private void OnGuiInput(InputEvent @event)
    {
        // Any left-button event sets dragging to the pressed state, and motion then moves the
        // panel so the grab point stays under the pointer. There is no threshold, and no clamping
        // happens here; OnFrame clamps on the next frame.
        if (_panel == null) return;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            _dragging = mb.Pressed;
            if (mb.Pressed)
                _dragOffset = mb.GlobalPosition - _panel.Position;
        }
        else if (@event is InputEventMouseMotion mm && _dragging)
        {
            _panel.Position = mm.GlobalPosition - _dragOffset;
        }
    }

    // === Ladder pages ===

    private void BuildLadderPage()
    {
        // Each ladder page repeats the same guard sequence: version check, stale flag reset, run
        // lock, and only then its own view.
        _titleLabel.Text = "Ladder";

        // On an unsupported version only the warning is shown.
        if (!EnsureSupportedGameVersion()) return;

        // Reset stale state from a finished/abandoned run
        if (!RecordingConfig.IsLadderRun && _isLadderRun)
            _isLadderRun = false;

        // When a run exists, in memory or as a save, the landing view is replaced by the active
        // match view or a notice.
        if (TryBuildRunLockedState()) return;

        BuildLadderLandingState();
    }

    private void BuildRankedPage()
    {
        _titleLabel.Text = "Ranked";

        if (!EnsureSupportedGameVersion()) return;

        // Reset stale state from a finished/abandoned run
        if (!RecordingConfig.IsLadderRun && _isLadderRun)
            _isLadderRun = false;

        if (TryBuildRunLockedState()) return;

        // An active search takes precedence over the idle view, so rebuilding this page during a
        // search keeps showing the timer.
        if (_queuePolling)
        {
            BuildSearchingState();
            return;
        }

        BuildRankedIdleState();
    }

    private void BuildPrivateMatchPage()
    {
        _titleLabel.Text = "Private Match";

        if (!EnsureSupportedGameVersion()) return;

        // Reset stale state from a finished/abandoned run
        if (!RecordingConfig.IsLadderRun && _isLadderRun)
            _isLadderRun = false;

        if (TryBuildRunLockedState()) return;

        BuildPrivateIdleState();
    }

    /// <summary>
    /// Returns true when it has filled the page because a run is in progress or a run save exists;
    /// callers then stop building. A ladder run gets the live match view, and any other run gets a
    /// one-line notice.
    /// </summary>
    private bool TryBuildRunLockedState()
    {
        if (RunManager.Instance.IsInProgress || SaveManager.Instance.HasRunSave)
        {
            if (_isLadderRun) BuildActiveMatchState();
            else AddText("Finish or abandon your current run first.", ACCENT, 12);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shows the player's rating, filled in asynchronously, then any status message. When a match
    /// code is remembered it adds a hidden banner that FetchActiveLadderBanner reveals if the
    /// server reports that match as unfinished.
    /// </summary>
    private void BuildLadderLandingState()
    {
        var infoFlow = BeginFormFlow(_pageContainer, 6, 6, 292);
        _ladderRatingLabel = new Label();
        _ladderRatingLabel.Text = "Your Rating: ...";
        ApplyGameLabelStyle(_ladderRatingLabel, TEXT, 10);
        _ladderRatingLabel.HorizontalAlignment = HorizontalAlignment.Center;
        infoFlow.AddChild(_ladderRatingLabel);
        FetchCurrentLadderRating(_ladderRatingLabel);

        if (!string.IsNullOrEmpty(_ladderStatusMessage))
        {
            // The color is chosen by substring: a message mentioning error or failed, in any case,
            // is red, and anything else is green.
            var statusColor = _ladderStatusMessage.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                              _ladderStatusMessage.Contains("failed", StringComparison.OrdinalIgnoreCase)
                ? new Color(1f, 0.35f, 0.35f, 1f)
                : GREEN;
            AddCenteredTextTo(infoFlow, _ladderStatusMessage, statusColor, 10);
        }

        if (!string.IsNullOrEmpty(_ladderCode))
        {
            var bannerLabel = new Label();
            // Starts empty and hidden, so nothing appears if the request fails or reports the
            // match as done.
            bannerLabel.Text = "";
            bannerLabel.Visible = false;
            ApplyGameLabelStyle(bannerLabel, ACCENT, 10);
            bannerLabel.HorizontalAlignment = HorizontalAlignment.Center;
            infoFlow.AddChild(bannerLabel);
            FetchActiveLadderBanner(_ladderCode, bannerLabel);
        }

        // Push buttons to center
        _pageContainer.AddChild(MakeFlexibleSpacer());

        var actions = AddCenteredStack(_pageContainer, 16);

        var rankedBtn = MakeNavButton("Ranked", () => Navigate("ladder_ranked"));
        AddCenteredControl(actions, rankedBtn.Root);

        var privateBtn = MakeNavButton("Private Match", () => Navigate("ladder_private"));
        AddCenteredControl(actions, privateBtn.Root);

        _pageContainer.AddChild(MakeFlexibleSpacer());
    }

    /// <summary>
    /// Same rating and status layout as the landing view, plus the warning that leaving counts as a
    /// loss, followed by the queue and leaderboard buttons.
    /// </summary>
    private void BuildRankedIdleState()
    {
        var infoFlow = BeginFormFlow(_pageContainer, 8, 6, 292);
        _ladderRatingLabel = new Label();
        _ladderRatingLabel.Text = "Your Rating: ...";
        ApplyGameLabelStyle(_ladderRatingLabel, TEXT, 10);
        _ladderRatingLabel.HorizontalAlignment = HorizontalAlignment.Center;
        infoFlow.AddChild(_ladderRatingLabel);
        FetchCurrentLadderRating(_ladderRatingLabel);

        AddCenteredTextTo(infoFlow, "Leaving a ladder run counts as a loss.", ACCENT, 10);
        if (!string.IsNullOrEmpty(_ladderStatusMessage))
        {
            var statusColor = _ladderStatusMessage.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                              _ladderStatusMessage.Contains("failed", StringComparison.OrdinalIgnoreCase)
                ? new Color(1f, 0.35f, 0.35f, 1f)
                : GREEN;
            AddCenteredTextTo(infoFlow, _ladderStatusMessage, statusColor, 10);
        }

        var actionFlow = BeginFormFlow(_pageContainer, 18, 12, 292);
        // EnterRankedQueue checks for an existing run itself before joining the queue.
        var findMatch = MakeNavButton("Find Match", () => EnterRankedQueue());
        AddCenteredControl(actionFlow, findMatch.Root);

        var leaderboard = MakeNavButton("Leaderboard", () => Navigate("leaderboard"));
        AddCenteredControl(actionFlow, leaderboard.Root);
    }

    /// <summary>
    /// Private matches are created or joined from here. A status message, if any, sits above the
    /// buttons.
    /// </summary>
    private void BuildPrivateIdleState()
    {
        var infoFlow = BeginFormFlow(_pageContainer, 8, 8, 292);

        if (!string.IsNullOrEmpty(_ladderStatusMessage))
        {
            var statusColor = _ladderStatusMessage.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                              _ladderStatusMessage.Contains("failed", StringComparison.OrdinalIgnoreCase)
                ? new Color(1f, 0.35f, 0.35f, 1f)
                : GREEN;
            AddCenteredTextTo(infoFlow, _ladderStatusMessage, statusColor, 10);
        }

        var actionFlow = BeginFormFlow(_pageContainer, 18, 12, 292);
        var createBtn = MakeNavButton("Create Match", () => CreateFriendlyMatch());
        AddCenteredControl(actionFlow, createBtn.Root);

        AddCenteredTextTo(actionFlow, "Enter code to join:", TEXT, 10);
        var codeInput = new LineEdit();
        codeInput.PlaceholderText = "ABC123";
        var fieldMinSize = GetPrimaryButtonSize();
        // The field is 18 pixels narrower than the primary button but never below 220; for
        // example, a 270-wide button gives a 252-wide field.
        codeInput.CustomMinimumSize = new Vector2(System.Math.Max(220, fieldMinSize.X - 18), 34);
        StyleLineEdit(codeInput);
        actionFlow.AddChild(codeInput);

        // The text is trimmed and upper-cased when the button is released, so " abc123 " is sent
        // as "ABC123". An empty field makes JoinFriendlyMatch return at once.
        var joinBtn = MakeNavButton("Join Match", () => JoinFriendlyMatch(codeInput.Text.Trim().ToUpper()));
        AddCenteredControl(actionFlow, joinBtn.Root);
    }

    /// <summary>
    /// Overrides the title set by BuildRankedPage. The labels start at zero, and
    /// UpdateQueueSearchUi fills in the real elapsed time immediately and then every frame.
    /// </summary>
    private void BuildSearchingState()
    {
        _titleLabel.Text = "Searching for Match";

        _searchingLabel = new Label();
        _searchingLabel.Text = "Searching";
        ApplyGameLabelStyle(_searchingLabel, GREEN, 13);
        _searchingLabel.HorizontalAlignment = HorizontalAlignment.Center;
        var infoFlow = BeginFormFlow(_pageContainer, 8, 6, 292);
        infoFlow.AddChild(_searchingLabel);

        _queueTimerLabel = new Label();
        _queueTimerLabel.Text = "Time in Queue: 0:00";
        ApplyGameLabelStyle(_queueTimerLabel, TEXT, 11);
        _queueTimerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        infoFlow.AddChild(_queueTimerLabel);

        var footerFlow = BeginFormFlow(_pageContainer, 18, 12, 292);
        var cancelBtn = MakeNavButton("Cancel Search", () => CancelQueueSearch());
        AddCenteredControl(footerFlow, cancelBtn.Root);

        UpdateQueueSearchUi();
    }

    /// <summary>
    /// Renders from the static match fields and the RecordingConfig values that
    /// SyncActiveLadderMatchState refreshes; OnFrame rebuilds it when those change.
    /// </summary>
    private void BuildActiveMatchState()
    {
        _titleLabel.Text = _ladderRanked ? "Ranked Match" : "Private Match";

        var content = BeginFormFlow(_pageContainer, 8, 6, 292);
        // Only private matches show their code.
        if (!_ladderRanked && !string.IsNullOrEmpty(_ladderCode))
            AddCenteredTextTo(content, "Code: " + _ladderCode, DIM, 10);

        // An empty or whitespace name falls back to "Opponent". Ranked matches add the opponent's
        // rating in parentheses.
        var oppLabel = string.IsNullOrWhiteSpace(_ladderOpponentName) ? "Opponent" : _ladderOpponentName;
        var modeInfo = _ladderRanked ? $"vs {oppLabel}  ({_ladderOpponentElo})" : $"vs {oppLabel}";
        AddCenteredTextTo(content, modeInfo, ACCENT, 12);
        // Floor 0 means no progress from the opponent yet.
        if (RecordingConfig.LadderOpponentFloor > 0)
            AddCenteredTextTo(content, $"Floor {RecordingConfig.LadderOpponentFloor}  |  HP {RecordingConfig.LadderOpponentHp}/{RecordingConfig.LadderOpponentMaxHp}", TEXT, 11);

        // The timeout is zero from launch until a sync returns timing data, and the timer stays
        // hidden until then.
        if (RecordingConfig.LadderMatchTimeoutSeconds > 0)
        {
            var remaining = RecordingConfig.LadderMatchRemainingSeconds;
            // Red once no time remains, gold at 300 seconds or less, plain text otherwise; for
            // example, 299 seconds shows "4:59" in gold.
            var timerColor = remaining <= 0 ? new Color(1f, 0.35f, 0.35f, 1f) :
                remaining <= 300 ? ACCENT : TEXT;
            AddCenteredTextTo(content, $"Time Left: {FormatDuration(remaining)} / {FormatDuration(RecordingConfig.LadderMatchTimeoutSeconds)}", timerColor, 11);
        }

        // Each notice is drawn in the color NoticeColor picks for its level.
        if (RecordingConfig.LadderNotices.Count > 0)
        {
            var notices = AddSectionCard(_pageContainer, 6, null, null, 10, 8);
            foreach (var (level, message) in RecordingConfig.LadderNotices)
            {
                var color = NoticeColor(level);
                AddCenteredTextTo(notices, message, color, 10);
            }
        }

        AddSeparator(_pageContainer, new Color(StsColors.gold, 0.18f), 4, 10);

        var infoFlow = BeginFormFlow(_pageContainer, 0, 4, 292);
        AddCenteredTextTo(infoFlow, "Leaving the run counts as a loss.", ACCENT, 10);
    }

    /// <summary>
    /// Builds the filter buttons and a list container holding "Loading...", whose children
    /// FetchLadderHistory later replaces. Non-error status text on this page is gold rather than
    /// green.
    /// </summary>
    private void BuildMatchesPage()
    {
        _titleLabel.Text = "Match History";

        if (!EnsureSupportedGameVersion()) return;

        if (!string.IsNullOrEmpty(_ladderStatusMessage))
        {
            var statusColor = _ladderStatusMessage.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                              _ladderStatusMessage.Contains("failed", StringComparison.OrdinalIgnoreCase)
                ? new Color(1f, 0.30f, 0.30f, 1f)
                : ACCENT;
            AddText(_ladderStatusMessage, statusColor, 10);
            AddText("", TEXT, 2);
        }

        var filterCenter = new CenterContainer();
        filterCenter.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _pageContainer.AddChild(filterCenter);

        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 4);
        filterCenter.AddChild(filters);
        AddHistoryFilterButton(filters, "All", "all");
        AddHistoryFilterButton(filters, "Ranked", "ranked");
        AddHistoryFilterButton(filters, "Private", "private");

        var listContainer = new VBoxContainer();
        listContainer.AddThemeConstantOverride("separation", 3);
        listContainer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _pageContainer.AddChild(listContainer);

        AddTextTo(listContainer, "Loading...", DIM, 11);
        FetchLadderHistory(listContainer);
    }

    /// <summary>
    /// Starts a ranked search. It refuses while a run or run save exists, sets the polling flag and
    /// start time before the request so the searching view appears at once, then launches directly
    /// on an immediate match or hands off to PollQueue. Any error ends the search and shows the
    /// message on the ranked page.
    /// </summary>
    private async void EnterRankedQueue()
    {
        try
        {
            if (RunManager.Instance.IsInProgress || SaveManager.Instance.HasRunSave)
            {
                _ladderStatusMessage = "Return to the main menu and abandon your current run before queueing.";
                ShowPage("ladder_ranked");
                return;
            }

            var steamId = LadderClient.GetSteamId();
            _ladderStatusMessage = null;
            // Set before the await, so the searching view and GoBack's cancel path apply while the
            // request is in flight.
            _queuePolling = true;
            _queueStartedAtMs = Godot.Time.GetTicksMsec();
            ShowPage("ladder_ranked");

            var doc = await LadderClient.EnterQueue(steamId);

            // A reply carrying an error property counts as failure even though the request itself
            // succeeded.
            if (doc.TryGetProperty("error", out var err))
            {
                _queuePolling = false;
                _ladderStatusMessage = "Queue error: " + err.GetString();
                ShowPage("ladder_ranked");
                return;
            }

            // Any other status without an error means the player is queued, so polling starts.
            if (doc.GetProperty("status").GetString() == "matched")
            {
                OnQueueMatched(doc.GetProperty("match"));
                return;
            }

            PollQueue(steamId);
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Ladder queue error: {ex.Message}");
            _queuePolling = false;
            _ladderStatusMessage = "Queue error: " + ex.Message;
            ShowPage("ladder_ranked");
        }
    }

    /// <summary>
    /// Stops polling locally before telling the server, so the UI returns to idle at once. The
    /// cancel request runs on the thread pool with failures ignored, and clearing _queuePolling
    /// makes a running PollQueue loop exit after its current delay.
    /// </summary>
    private void CancelQueueSearch()
    {
        var steamId = LadderClient.GetSteamId();
        _queuePolling = false;
        _ladderStatusMessage = "Search cancelled.";
        Task.Run(async () =>
        {
            try { await LadderClient.CancelQueue(steamId); }
            catch { }
        });
        ShowPage("ladder_ranked");
    }

    /// <summary>
    /// Loops until polling is turned off by a match, expiry, cancel or error elsewhere; the check
    /// after the delay stops a cancelled search from acting on one more response. A loop whose
    /// search was replaced by a newer one (another start time) stops as well.
    /// </summary>
    private async void PollQueue(string steamId)
    {
        // EnterRankedQueue writes a new start time for every search, so comparing against this
        // copy tells the loop whether its search is still the current one.
        var searchStartedAtMs = _queueStartedAtMs;
        while (_queuePolling && searchStartedAtMs == _queueStartedAtMs)
        {
            await Task.Delay(2000);
            if (!_queuePolling || searchStartedAtMs != _queueStartedAtMs) break;

            // A failed poll is ignored, and the loop tries again after the next two-second delay.
            try
            {
                var doc = await LadderClient.PollQueueStatus(steamId);
                var status = doc.GetProperty("status").GetString();

                // Statuses other than matched and expired keep the loop going.
                if (status == "matched")
                {
                    _queuePolling = false;
                    OnQueueMatched(doc.GetProperty("match"));
                    break;
                }
                else if (status == "expired")
                {
                    _queuePolling = false;
                    _ladderStatusMessage = "Search expired. No opponent found.";
                    ShowPage("ladder_ranked");
                    break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Copies the server's match object into the static fields, marks the match as ranked and
    /// launches the run. Required properties are read with GetProperty, so a missing one throws out
    /// to the caller.
    /// </summary>
    private void OnQueueMatched(JsonElement match)
    {
        _queuePolling = false;
        _ladderCode = match.GetProperty("code").GetString();
        _ladderSeed = match.GetProperty("seed").GetString();
        _ladderCharacter = match.GetProperty("character").GetString();
        _ladderAscension = match.GetProperty("ascension").GetInt32();
        _ladderRanked = true;
        var opp = match.GetProperty("opponent");
        _ladderOpponentName = opp.GetProperty("name").GetString();
        // An empty name falls back to the opponent's id, cut to eight characters plus "..." when
        // longer. A 17-character id shows its first eight characters and "...", while an id of
        // eight or fewer characters is shown whole.
        if (string.IsNullOrEmpty(_ladderOpponentName))
        {
            var oppId = opp.GetProperty("steam_id").GetString() ?? "";
            _ladderOpponentName = oppId.Length > 8 ? oppId.Substring(0, 8) + "..." : oppId;
        }
        _ladderOpponentElo = opp.GetProperty("elo").GetInt32();
        LaunchLadderRun();
    }

    /// <summary>
    /// Creates a private match on the server, stores its description, and replaces the page with a
    /// code button and waiting text before polling for a guest. The page is rebuilt by hand rather
    /// than through ShowPage, so _currentPage stays "ladder_private".
    /// </summary>
    private async void CreateFriendlyMatch()
    {
        try
        {
            var steamId = LadderClient.GetSteamId();
            var doc = await LadderClient.CreateMatch(steamId);
            _ladderCode = doc.GetProperty("code").GetString();
            _ladderSeed = doc.GetProperty("seed").GetString();
            _ladderCharacter = doc.GetProperty("character").GetString();
            _ladderAscension = doc.GetProperty("ascension").GetInt32();
            _ladderRanked = false;

            // Show code with copy button
            ClearPage();
            _titleLabel.Text = "Private Match";
            var waitCard = BeginFormFlow(_pageContainer, 10, 8, 292);

            GameTabButton? codeBtn = null;
            // Declared first so the lambda can refer to its own button. A click copies the code to
            // the clipboard and shows "copied" for two seconds.
            codeBtn = MakeNavButton("Code: " + _ladderCode, () =>
            {
                DisplayServer.ClipboardSet(_ladderCode ?? "");
                SetNavButtonText(codeBtn, "Code: " + _ladderCode + " copied");
                // The continuation is not tied to the engine's main loop, so the text is restored
                // through the deferred setter.
                Task.Delay(2000).ContinueWith(_ =>
                    SetNavButtonTextDeferred(codeBtn, "Code: " + _ladderCode));
            });
            // Uses the same width rule as the join code field: 18 pixels under the primary button
            // width, at least 220.
            codeBtn.Root.CustomMinimumSize = new Vector2(System.Math.Max(220f, GetPrimaryButtonSize().X - 18f), 40);
            AddCenteredControl(waitCard, codeBtn.Root);

            AddCenteredTextTo(waitCard, "Share this code with your opponent.", DIM, 11);
            AddCenteredTextTo(waitCard, "Waiting for opponent to join...", DIM, 11);

            PollForFriendlyOpponent();
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Ladder create error: {ex.Message}");
            AddText("Error: " + ex.Message, new Color(1f, 0.3f, 0.3f, 1f), 11);
        }
    }

    /// <summary>
    /// Checks the match status every two seconds, up to 120 times (about four minutes), until it
    /// reports "playing". It then takes as opponent whichever of host and guest is not this player,
    /// and launches the run. Failed requests still use up attempts.
    /// </summary>
    private async void PollForFriendlyOpponent()
    {
        for (int i = 0; i < 120; i++)
        {
            await Task.Delay(2000);
            try
            {
                var doc = await LadderClient.GetMatchStatus(_ladderCode);
                if (doc.GetProperty("status").GetString() == "playing")
                {
                    // Get opponent info
                    var steamId = LadderClient.GetSteamId();
                    var host = doc.GetProperty("host");
                    var guest = doc.GetProperty("guest");
                    var hostId = host.GetProperty("steam_id").GetString() ?? "";
                    // Comparing the host's id with this player's id decides the side: the host
                    // sees the guest as opponent, and the guest sees the host.
                    var opp = hostId == steamId ? guest : host;
                    _ladderOpponentName = opp.GetProperty("name").GetString();
                    if (string.IsNullOrEmpty(_ladderOpponentName))
                    {
                        var oppId = opp.GetProperty("steam_id").GetString() ?? "";
                        _ladderOpponentName = oppId.Length > 8 ? oppId.Substring(0, 8) + "..." : oppId;
                    }
                    _ladderOpponentElo = opp.GetProperty("elo").GetInt32();

                    LaunchLadderRun();
                    return;
                }
            }
            catch { }
        }

        // Appended below the waiting text once all attempts are used up.
        AddText("Timeout — no opponent joined.", new Color(1f, 0.3f, 0.3f, 1f), 11);
    }

    /// <summary>
    /// Joins a match by code. An error property in the reply is shown on the current page and
    /// nothing else changes. On success the match description comes from the join reply, and the
    /// opponent details from a second status request.
    /// </summary>
    private async void JoinFriendlyMatch(string code)
    {
        if (string.IsNullOrEmpty(code)) return;
        try
        {
            var steamId = LadderClient.GetSteamId();
            var result = await LadderClient.JoinMatch(code, steamId);

            if (result.TryGetProperty("error", out var err))
            {
                AddText("Error: " + err.GetString(), new Color(1f, 0.3f, 0.3f, 1f), 11);
                return;
            }

            _ladderCode = code;
            _ladderSeed = result.GetProperty("seed").GetString();
            _ladderCharacter = result.GetProperty("character").GetString();
            _ladderAscension = result.GetProperty("ascension").GetInt32();
            _ladderRanked = false;

            // Get opponent name from match status
            try
            {
                var matchDoc = await LadderClient.GetMatchStatus(code);
                var host = matchDoc.GetProperty("host");
                var guest = matchDoc.GetProperty("guest");
                var hostId = host.GetProperty("steam_id").GetString() ?? "";
                var opp = hostId == steamId ? guest : host;
                _ladderOpponentName = opp.GetProperty("name").GetString();
                if (string.IsNullOrEmpty(_ladderOpponentName))
                {
                    var oppId = opp.GetProperty("steam_id").GetString() ?? "";
                    _ladderOpponentName = oppId.Length > 8 ? oppId.Substring(0, 8) + "..." : oppId;
                }
                _ladderOpponentElo = opp.GetProperty("elo").GetInt32();
            }
            catch
            {
                // If the status lookup fails, the run still starts with a generic name and a
                // rating of 1500.
                _ladderOpponentName = "Opponent";
                _ladderOpponentElo = 1500;
            }

            LaunchLadderRun();
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Ladder join error: {ex.Message}");
            AddText("Error: " + ex.Message, new Color(1f, 0.3f, 0.3f, 1f), 11);
        }
    }

    /// <summary>
    /// Marks a ladder run and resets every opponent, timer and notice value in RecordingConfig, so
    /// nothing from an earlier match shows before the first sync. The run setup continues in
    /// LaunchLadderRunAsync, which is not awaited.
    /// </summary>
    private void LaunchLadderRun()
    {
        _isLadderRun = true;
        _ladderStatusMessage = null;
        RecordingConfig.IsLadderRun = true;
        RecordingConfig.LadderCode = _ladderCode;
        RecordingConfig.LadderRanked = _ladderRanked;
        RecordingConfig.LadderOpponentFloor = 0;
        RecordingConfig.LadderOpponentHp = 0;
        RecordingConfig.LadderOpponentMaxHp = 0;
        RecordingConfig.LadderOpponentNodes = new();
        RecordingConfig.LadderMatchTimeoutSeconds = 0;
        RecordingConfig.LadderMatchRemainingSeconds = 0;
        RecordingConfig.LadderNotices = new();

        ModEntry.Log($"Starting ladder run: {_ladderCharacter} seed={_ladderSeed} A{_ladderAscension} code={_ladderCode} ranked={_ladderRanked}");
        LaunchLadderRunAsync();
    }

    /// <summary>
    /// Creates and enters a single-player run for the match: the character named by the server, the
    /// canonical seed, the ascension, and acts drawn by a generator seeded from the seed's hash.
    /// The steps run in order: build the run state, delete the existing run save, set up and save
    /// the new run, preload assets, finalize starting relics, launch, generate rooms, swap in the
    /// run scene, enter act 0. Any failure clears both ladder flags.
    /// </summary>
    private async void LaunchLadderRunAsync()
    {
        try
        {
            var rm = RunManager.Instance;

            // Find the character model
            var characterModel = ModelDb.AllCharacters
                .FirstOrDefault(c => c.GetType().Name == _ladderCharacter);
            // A character is found only when a model's runtime type name equals the server's
            // string exactly; otherwise both ladder flags are cleared and nothing launches.
            if (characterModel == null)
            {
                ModEntry.Log($"Ladder: character '{_ladderCharacter}' not found");
                _isLadderRun = false;
                RecordingConfig.IsLadderRun = false;
                return;
            }

            // Create player with all unlocks
            var unlockState = UnlockState.all;
            // The same canonical seed feeds both the act hash and RunState, so the two agree.
            var canonicalSeed = SeedHelper.CanonicalizeSeed(_ladderSeed ?? "");
            // Falls back to 1 when no network id is set.
            ulong localNetId = LocalContext.NetId ?? 1UL;
            var player = Player.CreateForNewRun(characterModel, unlockState, localNetId);

            // Build act list — need MarkActAsSeen to unlock multi-act runs
            // Must temporarily mark acts as seen so ForwardActs isn't filtered down to just 1 act
            var originalProgress = SaveManager.Instance.Progress;
            List<ActModel> acts;
            try
            {
                // Create temp progress with all acts seen
                var fullProgress = ProgressState.CreateDefault();
                fullProgress.MarkActAsSeen(ModelId.Deserialize("ACT.OVERGROWTH"));
                fullProgress.MarkActAsSeen(ModelId.Deserialize("ACT.UNDERDOCKS"));
                fullProgress.MarkActAsSeen(ModelId.Deserialize("ACT.HIVE"));
                fullProgress.MarkActAsSeen(ModelId.Deserialize("ACT.GLORY"));
                SaveManager.Instance.Progress = fullProgress;

                // Now get acts using the game's actual randomization
                var seedHash = StringHelper.GetDeterministicHashCode(canonicalSeed!);
                // The int hash is reinterpreted as uint, so a negative hash wraps; for example, -1
                // becomes 4294967295.
                var actRng = new Rng((uint)seedHash, 0);
                acts = ActModel.GetRandomList(actRng, unlockState)
                    .Select(a => a.ToMutable())
                    .ToList();
            }
            finally
            {
                // Restored in finally, so the temporary all-acts progress never outlives act
                // selection, even when drawing the acts throws.
                SaveManager.Instance.Progress = originalProgress;
            }

            // No modifiers and the standard game mode; only the ascension comes from the match.
            var runState = RunState.CreateForNewRun(
                new List<Player> { player },
                acts,
                Array.Empty<MegaCrit.Sts2.Core.Models.ModifierModel>(),
                GameMode.Standard,
                _ladderAscension,
                canonicalSeed);

            // Delete existing run save using the proper SaveManager method
            try
            {
                // If deleting fails, the error is logged and the launch carries on.
                SaveManager.Instance.DeleteCurrentRun();
            }
            catch (Exception ex)
            {
                ModEntry.Log($"Ladder launch: DeleteCurrentRun failed: {ex.Message}");
            }

            // Setup singleplayer run
            rm.SetUpNewSinglePlayer(runState, shouldSave: true);

            // Preload assets
            await PreloadManager.LoadRunAssets(
                runState.Players.Select(p => p.Character));
            await PreloadManager.LoadActAssets(runState.Act);

            // Finalize and launch
            await rm.FinalizeStartingRelics();
            // Launch, room generation and the scene swap happen in this order, before the first
            // act is entered.
            rm.Launch();
            rm.GenerateRooms();

            // Load the run scene
            var runScene = NRun.Create(runState);
            NGame.Instance.RootSceneContainer.SetCurrentScene(runScene);
            await rm.EnterAct(0);

            // Stop music
            try
            {
                NAudioManager.Instance?.StopMusic();
            }
            catch { }

            // Update UI to show ladder match info (don't close)
            ModEntry.Log($"Ladder run started: {_ladderCharacter} seed={_ladderSeed}");
            // The page is replaced by hand with a short summary. _currentPage does not change, so
            // the next ShowPage call builds the normal view for that page.
            ClearPage();
            _titleLabel.Text = _ladderRanked ? "Ranked Match" : "Private Match";
            AddText($"vs {_ladderOpponentName}  (ELO: {_ladderOpponentElo})", ACCENT, 14);
            AddText("Code: " + _ladderCode, DIM, 10);
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Ladder launch error: {ex.GetType().Name}: {ex.Message}");
            _isLadderRun = false;
            RecordingConfig.IsLadderRun = false;
        }
    }

    /// <summary>
    /// Asks the server about the remembered match and, unless it is done, reveals the banner. Its
    /// text depends on this player's submission phase. Submitted, validating, validated_passed,
    /// validated_failed and validation_error all mean the match is resolving and a new one may be
    /// played. Any other phase means the match is still active.
    /// </summary>
    private async void FetchActiveLadderBanner(string code, Label target)
    {
        try
        {
            var steamId = LadderClient.GetSteamId();
            var doc = await LadderClient.GetMatchStatus(code, steamId);
            // The label may have been freed by a page change or rebuild while the request ran.
            if (!GodotObject.IsInstanceValid(target)) return;
            var host = doc.GetProperty("host");
            var guest = doc.GetProperty("guest");
            var hostId = host.GetProperty("steam_id").GetString() ?? "";
            var isHost = hostId == steamId;
            var me = isHost ? host : guest;
            // A missing status or phase string becomes "unknown", which leads to the active-match
            // text.
            var matchStatus = doc.GetProperty("status").GetString() ?? "unknown";
            var myPhase = me.GetProperty("submission").GetProperty("phase").GetString() ?? "unknown";

            if (matchStatus == "done")
            {
                target.Text = "";
                target.Visible = false;
                return;
            }

            target.Text = myPhase switch
            {
                "submitted" or "validating" or "validated_passed" or "validated_failed" or "validation_error"
                    => "Latest match is still resolving. You can already play the next match.",
                _ => "You still have an active ladder match."
            };
            target.Visible = true;
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Active ladder banner error: {ex.Message}");
            if (!GodotObject.IsInstanceValid(target)) return;
            target.Text = "";
            target.Visible = false;
        }
    }

    /// <summary>
    /// Loads this player's history and renders it only if the user is still on the ladder or
    /// matches page and the container still exists. Failures, including a missing id, replace the
    /// container's content with the error message.
    /// </summary>
    private async void FetchLadderHistory(VBoxContainer target)
    {
        try
        {
            var steamId = LadderClient.GetSteamId();
            // Throwing here sends an empty id down the same error path as a failed request.
            if (string.IsNullOrEmpty(steamId)) throw new InvalidOperationException("Steam is not available.");
            var doc = await LadderClient.GetMatchHistory(steamId);
            if (_currentPage != "ladder" && _currentPage != "matches") return;
            if (!GodotObject.IsInstanceValid(target)) return;
            RenderLadderHistory(target, doc);
        }
        catch (Exception ex)
        {
            if (!GodotObject.IsInstanceValid(target)) return;
            ClearChildren(target);
            AddTextTo(target, "History error: " + ex.Message, new Color(1f, 0.3f, 0.3f, 1f), 10);
        }
    }

    /// <summary>
    /// Filters by _matchHistoryFilter, clamps the page index, shows at most ten rows in a scroll
    /// area and adds a pager when there is more than one page. For example, 23 matching rows give
    /// ceil(23/10) = 3 pages, and page index 2 starts at row 20 with min(10, 23 - 20) = 3 rows.
    /// </summary>
    private void RenderLadderHistory(VBoxContainer target, JsonElement matches)
    {
        ClearChildren(target);
        // Anything other than a non-empty JSON array, including an object, is shown as having no
        // matches.
        if (matches.ValueKind != JsonValueKind.Array || matches.GetArrayLength() == 0)
        {
            AddTextTo(target, "No ladder matches yet.", DIM, 11);
            return;
        }

        var filtered = new List<JsonElement>();
        foreach (var match in matches.EnumerateArray())
        {
            // A match without a ranked property counts as private.
            var ranked = match.TryGetProperty("ranked", out var rankedEl) && rankedEl.GetBoolean();
            if (_matchHistoryFilter == "ranked" && !ranked) continue;
            if (_matchHistoryFilter == "private" && ranked) continue;
            // Clone gives an element that stays valid after the parsed document it came from is
            // disposed.
            filtered.Add(match.Clone());
        }

        if (filtered.Count == 0)
        {
            AddTextTo(target, "No matches for this filter.", DIM, 11);
            return;
        }

        var pageCount = System.Math.Max(1, (int)System.Math.Ceiling(filtered.Count / (double)MatchHistoryPageSize));
        // Clamped because a changed filter or a shorter list can leave the stored index past the
        // last page.
        _matchHistoryPage = System.Math.Clamp(_matchHistoryPage, 0, pageCount - 1);
        var start = _matchHistoryPage * MatchHistoryPageSize;
        var count = System.Math.Min(MatchHistoryPageSize, filtered.Count - start);

        var scroll = new ScrollContainer();
        scroll.CustomMinimumSize = new Vector2(0, 230);
        scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        scroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        target.AddChild(scroll);

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 3);
        stack.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(stack);

        for (int i = 0; i < count; i++)
        {
            BuildLadderHistoryRow(stack, filtered[start + i]);
        }

        if (pageCount > 1)
        {
            var pager = new HBoxContainer();
            pager.AddThemeConstantOverride("separation", 6);
            target.AddChild(pager);

            var prev = MakeSmallButton("←", 44);
            prev.Disabled = _matchHistoryPage == 0;
            // Both pager buttons rebuild the whole page through ShowPage, which fetches the
            // history again.
            prev.Pressed += () =>
            {
                _matchHistoryPage = System.Math.Max(0, _matchHistoryPage - 1);
                ShowPage("matches");
            };
            pager.AddChild(prev);

            var pageLabel = new Label();
            pageLabel.Text = $"Page {_matchHistoryPage + 1}/{pageCount}";
            ApplyGameLabelStyle(pageLabel, DIM, 10);
            pageLabel.HorizontalAlignment = HorizontalAlignment.Center;
            pager.AddChild(pageLabel);

            var next = MakeSmallButton("→", 44);
            next.Disabled = _matchHistoryPage >= pageCount - 1;
            next.Pressed += () =>
            {
                _matchHistoryPage = System.Math.Min(pageCount - 1, _matchHistoryPage + 1);
                ShowPage("matches");
            };
            pager.AddChild(next);
        }
    }

    /// <summary>
    /// Lays out one history entry as a card with three text lines and a My Run button. Code,
    /// character, ascension, opponent name or id, outcome and status are read with GetProperty and
    /// must be present. The numeric extras default to zero when missing.
    /// </summary>
    private void BuildLadderHistoryRow(VBoxContainer parent, JsonElement match)
    {
        var row = new PanelContainer();
        var rowStyle = CreateSurfaceStyle(CARD_BG_SOFT, CARD_BORDER, 7, 8, 6);
        // This overwrites the border passed in just above, so every history row gets the gold
        // border.
        rowStyle.BorderColor = CARD_BORDER_GOLD;
        row.AddThemeStyleboxOverride("panel", rowStyle);
        parent.AddChild(row);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 8);
        row.AddChild(hbox);

        var textCol = new VBoxContainer();
        textCol.AddThemeConstantOverride("separation", 0);
        textCol.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hbox.AddChild(textCol);

        var code = match.GetProperty("code").GetString() ?? "";
        // A match without a "ranked" field counts as private, as in the filter.
        var rankedMatch = match.TryGetProperty("ranked", out var rankedEl) && rankedEl.GetBoolean();
        var ranked = rankedMatch ? "Ranked" : "Private";
        var character = match.GetProperty("character").GetString() ?? "?";
        var ascension = match.GetProperty("ascension").GetInt32();
        var opponent = match.GetProperty("opponent_name").GetString();
        if (string.IsNullOrEmpty(opponent))
        {
            var oppId = match.GetProperty("opponent_steam_id").GetString() ?? "";
            opponent = oppId.Length > 8 ? oppId.Substring(0, 8) + "..." : oppId;
        }
        // Cut to 14 characters in total; for example, a 20-character name becomes its first 11
        // characters plus "...".
        opponent = ShortenName(opponent, 14);

        var outcome = match.GetProperty("outcome").GetString() ?? "unknown";
        var status = match.GetProperty("status").GetString() ?? "unknown";
        var eloChange = match.TryGetProperty("elo_change", out var eloChangeEl) ? eloChangeEl.GetInt32() : 0;
        var myFloor = match.TryGetProperty("my_floor", out var floorEl) ? floorEl.GetInt32() : 0;
        var myHp = match.TryGetProperty("my_hp", out var hpEl) ? hpEl.GetInt32() : 0;
        var myMaxHp = match.TryGetProperty("my_max_hp", out var maxHpEl) ? maxHpEl.GetInt32() : 0;
        var opponentFloor = match.TryGetProperty("opponent_floor", out var oppFloorEl) ? oppFloorEl.GetInt32() : 0;
        var myResult = GetOptionalString(match, "my_result");

        var headline = new Label();
        headline.Text = $"{FormatOutcomeLabel(outcome, eloChange)}  vs {opponent}";
        ApplyGameLabelStyle(headline, TEXT, 10);
        textCol.AddChild(headline);

        // Only the detail line takes the outcome color; the headline stays in plain text.
        var resultColor = outcome switch
        {
            "won" => GREEN,
            "lost" => new Color(1f, 0.45f, 0.45f, 1f),
            "draw" => ACCENT,
            _ => DIM,
        };

        var detail = new Label();
        detail.Text = $"{ranked}  {character} A{ascension}  •  F{myFloor} vs F{opponentFloor}";
        ApplyGameLabelStyle(detail, resultColor, 9);
        textCol.AddChild(detail);

        // The meta line always starts with HP, then adds in order: the rating change for finished
        // ranked matches, this player's result text if present, and the raw status while the match
        // is not done.
        var secondary = new List<string> { $"HP {myHp}/{myMaxHp}" };

        // The opponent's change is shown as the negation of this player's; for example, +12
        // displays as "MMR +12  (opp -12)".
        if (rankedMatch && status == "done")
            secondary.Add($"MMR {FormatRatingDelta(eloChange)}  (opp {FormatRatingDelta(-eloChange)})");
        if (!string.IsNullOrEmpty(myResult))
            secondary.Add(myResult!);
        if (status != "done")
            secondary.Add(status);

        var meta = new Label();
        meta.Text = string.Join("  •  ", secondary);
        ApplyGameLabelStyle(meta, DIM, 8);
        textCol.AddChild(meta);

        var myRunBtn = MakeSmallButton("My Run", 58);
        // Enabled only if a local run for this code exists and LadderRunHistory allows opening
        // from the current screen. Both are checked once, when the row is built.
        myRunBtn.Disabled = !LadderRunHistory.HasLocalRun(code) || !LadderRunHistory.CanOpenFromCurrentScreen();
        myRunBtn.Pressed += () => OpenMyRun(code);
        hbox.AddChild(myRunBtn);
    }

    /// <summary>
    /// Collapses the overlay once the run opens. On failure it shows the error on the match history
    /// page instead.
    /// </summary>
    private void OpenMyRun(string code)
    {
        try
        {
            LadderRunHistory.OpenMyRun(code);
            Squish();
        }
        catch (Exception e)
        {
            _ladderStatusMessage = "My Run error: " + e.Message;
            ShowPage("matches");
        }
    }

    /// <summary>
    /// Returns null for a missing or JSON null property. Other values go to GetString, which throws
    /// for non-string kinds.
    /// </summary>
    private static string? GetOptionalString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.GetString();
    }

    /// <summary>
    /// A sign is shown only when it agrees with the outcome. A win with +15 gives "WIN +15", a win
    /// with 0 or less gives just "WIN", and a loss with -15 gives "LOSS -15". Unknown outcomes are
    /// upper-cased as they come.
    /// </summary>
    private static string FormatOutcomeLabel(string outcome, int eloChange)
    {
        return outcome switch
        {
            "won" => eloChange > 0 ? $"WIN +{eloChange}" : "WIN",
            "lost" => eloChange < 0 ? $"LOSS {eloChange}" : "LOSS",
            "draw" => "DRAW",
            "playing" => "PLAYING",
            _ => outcome.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Positive values get an explicit plus; negatives carry their own minus, and zero prints as
    /// "0".
    /// </summary>
    private static string FormatRatingDelta(int eloChange)
    {
        if (eloChange > 0) return $"+{eloChange}";
        if (eloChange < 0) return $"{eloChange}";
        return "0";
    }

    /// <summary>
    /// The button for the active filter is disabled to mark it. Choosing another filter goes back
    /// to the first page and rebuilds.
    /// </summary>
    private void AddHistoryFilterButton(HBoxContainer parent, string label, string filter)
    {
        var btn = MakeSmallButton(label, 72);
        btn.Disabled = _matchHistoryFilter == filter;
        btn.Pressed += () =>
        {
            _matchHistoryFilter = filter;
            _matchHistoryPage = 0;
            ShowPage("matches");
        };
        parent.AddChild(btn);
    }

    /// <summary>
    /// Keeps at most maxLen characters, counting a three-character "..." suffix; with maxLen 16, a
    /// 20-character name keeps 13 characters. Null or empty values come back unchanged. The Max
    /// guard keeps at least one character when maxLen is three or less.
    /// </summary>
    private static string ShortenName(string value, int maxLen)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLen) return value;
        return value.Substring(0, System.Math.Max(1, maxLen - 3)) + "...";
    }

    /// <summary>
    /// Downloads the whole leaderboard and looks for this player's entry; a player who is not
    /// listed shows 1500. The result is dropped if the user has left the ladder and ranked pages or
    /// the label has been freed.
    /// </summary>
    private async void FetchCurrentLadderRating(Label target)
    {
        try
        {
            var steamId = LadderClient.GetSteamId();
            var doc = await LadderClient.GetLeaderboard();
            if (_currentPage != "ladder" && _currentPage != "ladder_ranked") return;
            if (!GodotObject.IsInstanceValid(target)) return;

            int rating = 1500;
            foreach (var entry in doc.EnumerateArray())
            {
                var entrySteamId = entry.GetProperty("steam_id").GetString() ?? "";
                if (entrySteamId != steamId) continue;
                rating = entry.GetProperty("elo").GetInt32();
                break;
            }

            target.Text = $"Your Rating: {rating}";
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Current ladder rating error: {ex.Message}");
            if (GodotObject.IsInstanceValid(target)) target.Text = "Your Rating: ?";
        }
    }

    /// <summary>
    /// Everything is derived from elapsed whole seconds: the dot count cycles 1, 2, 3 once per
    /// second, and the timer reads m:ss. For example, 65 seconds after the start gives 65 % 3 + 1 =
    /// 3 dots and "1:05".
    /// </summary>
    private void UpdateQueueSearchUi()
    {
        if (!_queuePolling || _searchingLabel == null || _queueTimerLabel == null) return;

        var elapsedSeconds = (int)((Godot.Time.GetTicksMsec() - _queueStartedAtMs) / 1000);
        var dots = (elapsedSeconds % 3) + 1;
        _searchingLabel.Text = "Searching" + new string('.', dots);
        _queueTimerLabel.Text = "Time in Queue: " + FormatDuration(elapsedSeconds);
    }

    /// <summary>
    /// Rebuilds the current page at once for callers outside this class. Unlike
    /// MarkLadderStatusChanged, it does not wait for OnFrame or check that the panel is expanded.
    /// </summary>
    internal void RefreshCurrentPage()
    {
        ShowPage(_currentPage);
    }

    /// <summary>
    /// Requests a rebuild that OnFrame performs on its next pass, and only while a ladder page is
    /// open and the panel is expanded.
    /// </summary>
    internal void MarkLadderStatusChanged()
    {
        _ladderStatusChanged = true;
    }

    // === Leaderboard ===

    private void BuildLeaderboardPage()
    {
        // Shows a placeholder and starts the download; FetchLeaderboard clears and rebuilds the
        // page when the download completes.
        _titleLabel.Text = "Leaderboard";
        AddText("Loading...", DIM, 11);
        FetchLeaderboard();
    }

    /// <summary>
    /// The page is rebuilt only after the download finishes, so "Loading..." stays until then;
    /// errors replace the page with the message. A result that arrives after the user has left
    /// the page is dropped.
    /// </summary>
    private async void FetchLeaderboard()
    {
        try
        {
            var entries = await LadderClient.GetLeaderboard();
            if (_currentPage != "leaderboard") return;

            ClearPage();
            _titleLabel.Text = "Leaderboard";

            var header = new HBoxContainer();
            header.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddThemeConstantOverride("separation", 6);
            _pageContainer.AddChild(header);

            // The header and the rows use the same column widths (22, expanding, 48, 66), so
            // values line up under their headings.
            AddLeaderboardColumn(header, "#", new Vector2(22, 0), HorizontalAlignment.Left, DIM, 10, true, false);
            AddLeaderboardColumn(header, "Player", new Vector2(0, 0), HorizontalAlignment.Left, DIM, 10, true, true);
            AddLeaderboardColumn(header, "ELO", new Vector2(48, 0), HorizontalAlignment.Right, DIM, 10, true, false);
            AddLeaderboardColumn(header, "W/L/D", new Vector2(66, 0), HorizontalAlignment.Right, DIM, 10, true, false);

            AddSeparator(_pageContainer, new Color(StsColors.gold, 0.24f), 2, 4);

            var scroll = new ScrollContainer();
            scroll.CustomMinimumSize = new Vector2(0, 300);
            scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            scroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // Horizontal scrolling is off, so long names are clipped by their column instead of
            // widening the list.
            scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
            _pageContainer.AddChild(scroll);

            var list = new VBoxContainer();
            list.AddThemeConstantOverride("separation", 3);
            list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            scroll.AddChild(list);

            // Rank follows the order in which the server returns entries, counting from 1.
            int rank = 0;
            foreach (var entry in entries.EnumerateArray())
            {
                rank++;
                var entryName = entry.GetProperty("name").GetString();
                if (string.IsNullOrEmpty(entryName))
                {
                    var entrySteamId = entry.GetProperty("steam_id").GetString() ?? "";
                    entryName = entrySteamId.Length > 8 ? entrySteamId.Substring(0, 8) + "..." : entrySteamId;
                }
                entryName = ShortenName(entryName, 16);
                var elo = entry.GetProperty("elo").GetInt32();
                var wins = entry.GetProperty("wins").GetInt32();
                var losses = entry.GetProperty("losses").GetInt32();
                var draws = entry.GetProperty("draws").GetInt32();

                BuildLeaderboardRow(list, rank, entryName, elo, wins, losses, draws);
            }

            // The rank counter is still zero only when the array was empty.
            if (rank == 0) AddText("No players yet", DIM, 12);
        }
        catch (Exception ex)
        {
            if (_currentPage != "leaderboard") return;
            ClearPage();
            _titleLabel.Text = "Leaderboard";
            AddText("Error: " + ex.Message, new Color(1f, 0.3f, 0.3f, 1f), 11);
        }
    }

    /// <summary>
    /// The top three rows get the gold border. Rank 1 is gold, ranks 2 and 3 are green, and the
    /// rest show a dim rank with a plain name.
    /// </summary>
    private void BuildLeaderboardRow(VBoxContainer parent, int rank, string name, int elo, int wins, int losses, int draws)
    {
        var row = new PanelContainer();
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var rowStyle = CreateSurfaceStyle(CARD_BG_SOFT, CARD_BORDER, 6, 8, 4);
        rowStyle.BorderColor = rank <= 3 ? CARD_BORDER_GOLD : CARD_BORDER;
        row.AddThemeStyleboxOverride("panel", rowStyle);
        parent.AddChild(row);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 6);
        row.AddChild(hbox);

        var rankColor = rank == 1 ? ACCENT : rank <= 3 ? GREEN : DIM;
        var nameColor = rank == 1 ? ACCENT : rank <= 3 ? GREEN : TEXT;

        AddLeaderboardColumn(hbox, rank.ToString(), new Vector2(22, 0), HorizontalAlignment.Left, rankColor, 11, true, false);
        AddLeaderboardColumn(hbox, name, new Vector2(0, 0), HorizontalAlignment.Left, nameColor, 11, false, true);
        AddLeaderboardColumn(hbox, elo.ToString(), new Vector2(48, 0), HorizontalAlignment.Right, TEXT, 11, false, false);
        AddLeaderboardColumn(hbox, FormatWinLossDraws(wins, losses, draws), new Vector2(66, 0), HorizontalAlignment.Right, DIM, 10, false, false);
    }

    /// <summary>
    /// Fixed-width columns pass a nonzero minimum size; the expanding column passes zero and takes
    /// the leftover width. The settings here override the ExpandFill and word wrap that
    /// ApplyGameLabelStyle set, so long text is clipped instead of growing the row. Bold is drawn
    /// as a thicker outline.
    /// </summary>
    private static void AddLeaderboardColumn(HBoxContainer parent, string text, Vector2 minSize, HorizontalAlignment align, Color color, int fontSize, bool bold = false, bool expand = false)
    {
        var label = new Label();
        label.Text = text;
        ApplyGameLabelStyle(label, color, fontSize);
        label.SizeFlagsHorizontal = expand ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
        label.HorizontalAlignment = align;
        label.VerticalAlignment = VerticalAlignment.Center;
        if (minSize.X > 0 || minSize.Y > 0) label.CustomMinimumSize = minSize;
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.ClipContents = true;
        if (bold) label.AddThemeConstantOverride("outline_size", 3);
        parent.AddChild(label);
    }

    /// <summary>
    /// Draws appear only when nonzero: 10, 4, 0 gives "10W 4L", and 10, 4, 2 gives "10W 4L 2D".
    /// </summary>
    private static string FormatWinLossDraws(int wins, int losses, int draws)
    {
        if (draws > 0) return $"{wins}W {losses}L {draws}D";
        return $"{wins}W {losses}L";
    }

    /// <summary>
    /// Called every frame. It starts at most one sync every two seconds, and only during a ladder
    /// run with a known code and a run in memory or on disk. Any exception while checking the run
    /// state skips this frame.
    /// </summary>
    private void PollActiveLadderMatchState()
    {
        if (!_isLadderRun || string.IsNullOrEmpty(_ladderCode) || _ladderSyncInFlight) return;

        try
        {
            var runManager = RunManager.Instance;
            var inRun = runManager.IsInProgress || SaveManager.Instance.HasRunSave;
            if (!inRun) return;
        }
        catch
        {
            return;
        }

        var now = Godot.Time.GetTicksMsec();
        if (now < _nextLadderSyncAtMs) return;
        // The next slot is booked before the request starts, so attempts are spaced two seconds
        // apart from start to start, and the in-flight flag prevents overlapping requests.
        _nextLadderSyncAtMs = now + 2000;
        _ladderSyncInFlight = true;
        SyncActiveLadderMatchState();
    }

    /// <summary>
    /// Fetches the match from this player's side. It copies the opponent's floor, HP, max HP,
    /// visited nodes and result into RecordingConfig, plus timing and notices when present. It
    /// raises _ladderStatusChanged if a value shown on the active match view changed or the match
    /// is done. The in-flight flag is cleared in finally, even after an early return.
    /// </summary>
    private async void SyncActiveLadderMatchState()
    {
        try
        {
            // Read once into a local, so a change to _ladderCode while the request is pending does
            // not affect this request.
            var code = _ladderCode;
            if (string.IsNullOrEmpty(code)) return;

            var steamId = LadderClient.GetSteamId();
            if (string.IsNullOrEmpty(steamId)) return;

            var doc = await LadderClient.GetMatchStatus(code, steamId);
            var host = doc.GetProperty("host");
            var guest = doc.GetProperty("guest");
            var hostId = host.GetProperty("steam_id").GetString() ?? "";
            var isHost = hostId == steamId;
            var opp = isHost ? guest : host;

            var prevFloor = RecordingConfig.LadderOpponentFloor;
            var prevHp = RecordingConfig.LadderOpponentHp;
            var prevMaxHp = RecordingConfig.LadderOpponentMaxHp;

            RecordingConfig.LadderOpponentFloor = opp.GetProperty("floor").GetInt32();
            RecordingConfig.LadderOpponentHp = opp.GetProperty("hp").GetInt32();
            RecordingConfig.LadderOpponentMaxHp = opp.GetProperty("max_hp").GetInt32();

            var timingChanged = false;
            if (doc.TryGetProperty("timing", out var timing))
            {
                var timeout = timing.GetProperty("timeout_s").GetInt32();
                var remaining = timing.GetProperty("remaining_s").GetInt32();
                // A difference in either the timeout or the remaining seconds counts as a change.
                timingChanged = RecordingConfig.LadderMatchTimeoutSeconds != timeout ||
                                RecordingConfig.LadderMatchRemainingSeconds != remaining;
                RecordingConfig.LadderMatchTimeoutSeconds = timeout;
                RecordingConfig.LadderMatchRemainingSeconds = remaining;
            }

            var noticesChanged = false;
            if (doc.TryGetProperty("perspective", out var perspective) && perspective.TryGetProperty("notices", out var noticesArr))
            {
                var notices = new List<(string level, string message)>();
                foreach (var item in noticesArr.EnumerateArray())
                {
                    var level = item.TryGetProperty("level", out var levelEl) ? levelEl.GetString() ?? "info" : "info";
                    var msg = item.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "";
                    notices.Add((level, msg));
                }

                // A change is a different count, or a differing level or message at any index; for
                // example, the same two notices in swapped order count as changed.
                noticesChanged = notices.Count != RecordingConfig.LadderNotices.Count ||
                                 notices.Where((t, i) => i < RecordingConfig.LadderNotices.Count &&
                                                        (RecordingConfig.LadderNotices[i].level != t.level ||
                                                         RecordingConfig.LadderNotices[i].message != t.message)).Any();
                RecordingConfig.LadderNotices = notices;
            }

            // Nodes are replaced only when the property is present, and a change to them does not
            // raise the rebuild flag on its own.
            if (opp.TryGetProperty("visited_nodes", out var nodesArr))
            {
                var nodes = new List<(int col, int row)>();
                foreach (var n in nodesArr.EnumerateArray())
                    nodes.Add((n.GetProperty("col").GetInt32(), n.GetProperty("row").GetInt32()));
                RecordingConfig.LadderOpponentNodes = nodes;
            }

            // Null unless the opponent's result is a JSON string.
            RecordingConfig.LadderOpponentResult = opp.TryGetProperty("result", out var oppResultEl) &&
                                                   oppResultEl.ValueKind == JsonValueKind.String
                ? oppResultEl.GetString()
                : null;

            var matchStatus = doc.GetProperty("status").GetString() ?? "";
            // A finished match raises the flag on every sync, whether or not anything else
            // changed.
            if (matchStatus == "done" ||
                prevFloor != RecordingConfig.LadderOpponentFloor ||
                prevHp != RecordingConfig.LadderOpponentHp ||
                prevMaxHp != RecordingConfig.LadderOpponentMaxHp ||
                timingChanged ||
                noticesChanged)
            {
                _ladderStatusChanged = true;
            }
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Ladder live sync error: {ex.Message}");
        }
        finally
        {
            _ladderSyncInFlight = false;
        }
    }

    // === Helpers ===

    private void ClearPage()
    {
        // Each child is detached before QueueFree, so the container's layout loses it at once
        // rather than when the free happens at the end of the frame.
        if (_pageContainer == null) return;
        var pageChildren = _pageContainer.GetChildren();
        foreach (var child in pageChildren)
        {
            _pageContainer.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Appends a left-aligned label to the page container, in the standard text color when no color
    /// is given.
    /// </summary>
    private void AddText(string text, Color? color = null, int size = 12)
    {
        AddTextTo(_pageContainer, text, color ?? TEXT, size);
    }

    private void AddCenteredText(string text, Color? color = null, int size = 12)
    {
        AddCenteredTextTo(_pageContainer, text, color ?? TEXT, size);
    }

    /// <summary>
    /// Negative input counts as zero, and minutes are not capped at 59, so 3725 seconds prints as
    /// "62:05".
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        totalSeconds = System.Math.Max(0, totalSeconds);
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes}:{seconds:D2}";
    }

    /// <summary>
    /// Unknown levels, including the "info" default from the sync, use the plain text color.
    /// </summary>
    private static Color NoticeColor(string level)
    {
        return level switch
        {
            "success" => GREEN,
            "warning" => ACCENT,
            "error" => new Color(1f, 0.35f, 0.35f, 1f),
            _ => TEXT,
        };
    }

    /// <summary>
    /// Returns false after writing the warning into the page, so callers can simply return.
    /// </summary>
    private bool EnsureSupportedGameVersion()
    {
        if (ModEntry.IsSupportedGameVersion) return true;
        AddText(ModEntry.UnsupportedGameVersionMessage ?? "Unsupported game version.", new Color(1f, 0.4f, 0.4f, 1f), 11);
        AddText("Update the mod/env stack before using ladder or replay features on this game version.", ACCENT, 10);
        return false;
    }

    /// <summary>
    /// Combines the running version, or "unknown" when it is blank, with whether it matches the
    /// supported version.
    /// </summary>
    private static string FormatGameVersionLabel()
    {
        var current = string.IsNullOrWhiteSpace(ModEntry.CurrentGameVersion) ? "unknown" : ModEntry.CurrentGameVersion;
        var supported = ModEntry.IsSupportedGameVersion
            ? $"supported ({GameVersionSupport.SupportedGameVersion})"
            : $"unsupported, expected {GameVersionSupport.SupportedGameVersion}";
        return $"{current} — {supported}";
    }

    /// <summary>
    /// Returns the label so callers can change its alignment or text after creation.
    /// </summary>
    private static Label AddTextTo(Control parent, string text, Color color, int size)
    {
        var label = new Label();
        label.Text = text;
        ApplyGameLabelStyle(label, color, size);
        parent.AddChild(label);
        return label;
    }

    private static Label AddCenteredTextTo(Control parent, string text, Color color, int size)
    {
        var label = AddTextTo(parent, text, color, size);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Every page label passes through here. It sets the color, a half-transparent black outline,
    /// no shadow, the size, horizontal expand and smart word wrap. Then it applies the cached font
    /// and, when localization is loaded, the locale font substitution, which comes after the cached
    /// font.
    /// </summary>
    private static void ApplyGameLabelStyle(Label label, Color color, int size)
    {
        label.AddThemeColorOverride(ThemeConstants.Label.FontColor, color);
        label.AddThemeColorOverride(ThemeConstants.Label.FontOutlineColor, new Color(0f, 0f, 0f, 0.5f));
        label.AddThemeColorOverride(ThemeConstants.Label.FontShadowColor, Colors.Transparent);
        label.AddThemeFontSizeOverride(ThemeConstants.Label.FontSize, size);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        ApplyGameFont(label, ThemeConstants.Label.Font);
        SafeApplyLocaleFontSubstitution(label, FontType.Normal, ThemeConstants.Label.Font);
    }

    /// <summary>
    /// One-pixel border on all sides, the same radius on every corner and symmetric content
    /// margins. Callers that want no border overwrite the widths afterwards.
    /// </summary>
    private static StyleBoxFlat CreateSurfaceStyle(Color bg, Color border, int radius = 8, int paddingX = 10, int paddingY = 8)
    {
        var style = new StyleBoxFlat();
        style.BgColor = bg;
        style.BorderColor = border;
        style.BorderWidthLeft = 1;
        style.BorderWidthTop = 1;
        style.BorderWidthRight = 1;
        style.BorderWidthBottom = 1;
        style.CornerRadiusTopLeft = radius;
        style.CornerRadiusTopRight = radius;
        style.CornerRadiusBottomLeft = radius;
        style.CornerRadiusBottomRight = radius;
        style.ContentMarginLeft = paddingX;
        style.ContentMarginRight = paddingX;
        style.ContentMarginTop = paddingY;
        style.ContentMarginBottom = paddingY;
        return style;
    }

    /// <summary>
    /// Walks the tree depth-first from the root and caches the theme font of the first Label that
    /// returns one. It does nothing once a font is cached, and an exception leaves the cache as it
    /// was.
    /// </summary>
    private static void TryCacheGameUiFont(Node root)
    {
        if (_gameUiFont != null) return;

        try
        {
            foreach (var candidate in EnumerateNodes(root))
            {
                if (candidate is not Label label) continue;
                var font = label.GetThemeFont(ThemeConstants.Label.Font);
                if (font == null) continue;
                _gameUiFont = font;
                break;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lazy depth-first pre-order walk: the node itself, then each child's subtree in child order.
    /// A break in the caller stops the walk early.
    /// </summary>
    private static IEnumerable<Node> EnumerateNodes(Node root)
    {
        yield return root;
        foreach (var child in root.GetChildren())
        {
            foreach (var nested in EnumerateNodes(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Without a cached font, the control keeps whatever font its theme gives it.
    /// </summary>
    private static void ApplyGameFont(Control control, StringName themeFontName)
    {
        if (_gameUiFont != null)
            control.AddThemeFontOverride(themeFontName, _gameUiFont);
    }

    /// <summary>
    /// Skipped while no localization manager exists, and exceptions are swallowed, so labels built
    /// early keep their current fonts.
    /// </summary>
    private static void SafeApplyLocaleFontSubstitution(Control control, FontType fontType, StringName themeFontName)
    {
        try
        {
            if (LocManager.Instance != null)
                FontControlUtils.ApplyLocaleFontSubstitution(control, fontType, themeFontName);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expands vertically to absorb spare height, with a four-pixel minimum; a pair of spacers
    /// centers whatever sits between them.
    /// </summary>
    private static Control MakeFlexibleSpacer()
    {
        var spacer = new Control();
        spacer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        spacer.CustomMinimumSize = new Vector2(0, 4);
        return spacer;
    }

    /// <summary>
    /// A full-width CenterContainer holds a shrink-to-fit VBox, so the stack is as wide as its
    /// widest child and sits in the middle.
    /// </summary>
    private static VBoxContainer AddCenteredStack(Control parent, int separation = 12)
    {
        var centerer = new CenterContainer();
        centerer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(centerer);

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", separation);
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        stack.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        centerer.AddChild(stack);
        return stack;
    }

    /// <summary>
    /// Wraps the child in its own full-width CenterContainer, which centers it without stretching
    /// it.
    /// </summary>
    private static void AddCenteredControl(Control parent, Control child)
    {
        var centerer = new CenterContainer();
        centerer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(centerer);
        centerer.AddChild(child);
    }

    /// <summary>
    /// A fixed top gap followed by a centered stack, with wider default spacing than BeginFormFlow.
    /// </summary>
    private VBoxContainer BeginCompactMenuFlow(Control parent, int topGap = 18, int separation = 18)
    {
        var topSpacer = new Control();
        topSpacer.CustomMinimumSize = new Vector2(0, topGap);
        parent.AddChild(topSpacer);
        return AddCenteredStack(parent, separation);
    }

    /// <summary>
    /// Adds a fixed top gap and a centered column. A positive width becomes the column's minimum
    /// width, capped by GetContentWidth; for example, asking for 292 when the content width is 260
    /// gives a 260-wide column.
    /// </summary>
    private VBoxContainer BeginFormFlow(Control parent, int topGap = 14, int separation = 10, int width = 0)
    {
        var topSpacer = new Control();
        topSpacer.CustomMinimumSize = new Vector2(0, topGap);
        parent.AddChild(topSpacer);

        var centerer = new CenterContainer();
        centerer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(centerer);

        var flow = new VBoxContainer();
        flow.AddThemeConstantOverride("separation", separation);
        flow.Alignment = BoxContainer.AlignmentMode.Center;
        flow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        if (width > 0)
        {
            var clampedWidth = System.Math.Min(width, GetContentWidth());
            if (clampedWidth > 0)
                flow.CustomMinimumSize = new Vector2(clampedWidth, 0);
        }
        centerer.AddChild(flow);
        return flow;
    }

    /// <summary>
    /// Panel width minus the screen margin and twice a side margin (26 on main and ladder, 24
    /// elsewhere), never below 200. With a 336-wide panel on main, 336 - 12 - 52 = 272.
    /// </summary>
    private int GetContentWidth()
    {
        var panelWidth = GetResponsivePanelSize().X;
        int horizontalMargin = _currentPage == "main" || _currentPage == "ladder" ? 26 : 24;
        var availableWidth = (int)(panelWidth - PanelScreenMargin - (2 * horizontalMargin));
        return System.Math.Max(200, availableWidth);
    }

    /// <summary>
    /// Returns the inner VBox, so callers add content inside the card's border and padding.
    /// </summary>
    private static VBoxContainer AddSectionCard(Control parent, int separation = 8, Color? bg = null, Color? border = null, int paddingX = 10, int paddingY = 8)
    {
        var card = new PanelContainer();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        card.AddThemeStyleboxOverride("panel", CreateSurfaceStyle(bg ?? CARD_BG, border ?? CARD_BORDER, 8, paddingX, paddingY));
        parent.AddChild(card);

        var inner = new VBoxContainer();
        inner.AddThemeConstantOverride("separation", separation);
        card.AddChild(inner);
        return inner;
    }

    /// <summary>
    /// A borderless column that fills the width, for grouping related lines without a card.
    /// </summary>
    private static VBoxContainer AddPlainSection(Control parent, int separation = 6)
    {
        var inner = new VBoxContainer();
        inner.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        inner.AddThemeConstantOverride("separation", separation);
        parent.AddChild(inner);
        return inner;
    }

    /// <summary>
    /// A one-pixel full-width rule with optional spacers above and below; a zero gap adds no
    /// spacer.
    /// </summary>
    private static void AddSeparator(Control parent, Color? color = null, int top = 4, int bottom = 8)
    {
        if (top > 0)
        {
            var spacerTop = new Control();
            spacerTop.CustomMinimumSize = new Vector2(0, top);
            parent.AddChild(spacerTop);
        }

        var rule = new ColorRect();
        rule.Color = color ?? new Color(StsColors.settingTabsButtonOutline, 0.24f);
        rule.CustomMinimumSize = new Vector2(0, 1);
        rule.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(rule);

        if (bottom > 0)
        {
            var spacerBottom = new Control();
            spacerBottom.CustomMinimumSize = new Vector2(0, bottom);
            parent.AddChild(spacerBottom);
        }
    }

    /// <summary>
    /// Normal, focus and read-only states get their own flat styles; focus brightens the border to
    /// gold.
    /// </summary>
    private static void StyleLineEdit(LineEdit input)
    {
        input.Alignment = HorizontalAlignment.Center;
        input.AddThemeFontSizeOverride("font_size", 12);
        input.AddThemeColorOverride("font_color", StsColors.cream);
        input.AddThemeColorOverride("font_placeholder_color", new Color(0.58f, 0.58f, 0.6f, 0.72f));
        input.AddThemeStyleboxOverride("normal", CreateSurfaceStyle(new Color(0.05f, 0.05f, 0.05f, 0.96f), CARD_BORDER, 7, 10, 7));
        input.AddThemeStyleboxOverride("focus", CreateSurfaceStyle(new Color(0.06f, 0.055f, 0.04f, 0.98f), new Color(StsColors.gold, 0.46f), 7, 10, 7));
        input.AddThemeStyleboxOverride("read_only", CreateSurfaceStyle(new Color(0.05f, 0.05f, 0.05f, 0.92f), CARD_BORDER, 7, 10, 7));
        ApplyGameFont(input, ThemeConstants.LineEdit.Font);
        SafeApplyLocaleFontSubstitution(input, FontType.Normal, ThemeConstants.LineEdit.Font);
    }

    /// <summary>
    /// Same detach-then-free sequence as ClearPage, for any container.
    /// </summary>
    private static void ClearChildren(Control parent)
    {
        foreach (var child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Normal, hover and pressed share one base style. Duplicate makes independent copies, so
    /// recoloring hover or pressed does not change the normal style.
    /// </summary>
    private static Button MakeSmallButton(string text, int width = 60)
    {
        var btn = new Button();
        btn.Text = text;
        btn.CustomMinimumSize = new Vector2(width, 26);
        btn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        btn.AddThemeFontSizeOverride("font_size", 10);
        var normalStyle = CreateSurfaceStyle(new Color(0.12f, 0.11f, 0.09f, 0.92f), new Color(StsColors.settingTabsButtonOutline, 0.28f), 6, 8, 4);
        btn.AddThemeStyleboxOverride("normal", normalStyle);
        var hoverStyle = (StyleBoxFlat)normalStyle.Duplicate();
        hoverStyle.BgColor = new Color(0.19f, 0.16f, 0.08f, 0.98f);
        hoverStyle.BorderColor = new Color(StsColors.gold, 0.52f);
        btn.AddThemeStyleboxOverride("hover", hoverStyle);
        var pressStyle = (StyleBoxFlat)normalStyle.Duplicate();
        pressStyle.BgColor = new Color(0.08f, 0.07f, 0.06f, 0.96f);
        pressStyle.BorderColor = new Color(StsColors.gold, 0.40f);
        btn.AddThemeStyleboxOverride("pressed", pressStyle);
        btn.AddThemeColorOverride("font_color", StsColors.cream);
        btn.AddThemeColorOverride("font_hover_color", StsColors.gold);
        btn.AddThemeColorOverride("font_pressed_color", StsColors.cream);
        btn.AddThemeColorOverride("font_disabled_color", StsColors.quarterTransparentWhite);
        ApplyGameFont(btn, ThemeConstants.Label.Font);
        SafeApplyLocaleFontSubstitution(btn, FontType.Normal, ThemeConstants.Label.Font);
        AttachButtonMotion(btn, 1.04f);
        return btn;
    }

    /// <summary>
    /// A fully transparent clickable square: empty style boxes in every state, zero alpha and a
    /// pointing-hand cursor.
    /// </summary>
    private static Button MakeInvisibleHotspot(int size = 32)
    {
        var btn = new Button();
        btn.Text = "";
        btn.Flat = true;
        btn.CustomMinimumSize = new Vector2(size, size);
        btn.Size = new Vector2(size, size);
        btn.FocusMode = Control.FocusModeEnum.None;
        btn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        var style = new StyleBoxEmpty();
        btn.AddThemeStyleboxOverride("normal", style);
        btn.AddThemeStyleboxOverride("hover", style);
        btn.AddThemeStyleboxOverride("pressed", style);
        btn.AddThemeStyleboxOverride("focus", style);
        btn.AddThemeStyleboxOverride("disabled", style);
        btn.Modulate = new Color(1f, 1f, 1f, 0f);
        return btn;
    }

    /// <summary>
    /// Sized from GetPrimaryButtonSize for the page being built, so _currentPage has to be set
    /// before the button is made.
    /// </summary>
    private GameTabButton MakeNavButton(string text, Action? onReleased = null)
    {
        return new GameTabButton(text, onReleased, GetPrimaryButtonSize());
    }

    private static void SetNavButtonText(GameTabButton button, string text) => button.SetText(text);

    private static void SetNavButtonEnabled(GameTabButton button, bool enabled) => button.SetEnabled(enabled);

    private static void SetNavButtonTextDeferred(GameTabButton button, string text) => button.SetTextDeferred(text);

    /// <summary>
    /// Adds tweened scale and tint feedback. One tween per button is kept in the closure and killed
    /// before a new one starts, so overlapping events never compete. Hover or focus grows to
    /// hoverScale, a press shrinks to 0.985 and dims, and release returns to hoverScale if focused
    /// or to normal size otherwise. A mouse exit keeps the hover size while the button has focus.
    /// </summary>
    private static void AttachButtonMotion(Button btn, float hoverScale)
    {
        Tween? tween = null;

        // Keeps the pivot centered, so scaling grows from the middle rather than from the top-left
        // corner.
        btn.Resized += () => btn.PivotOffset = btn.Size * 0.5f;

        void AnimateTo(Vector2 scale, Color modulate, double duration)
        {
            tween?.Kill();
            tween = btn.CreateTween().SetParallel();
            tween.TweenProperty(btn, "scale", scale, duration)
                .SetEase(Tween.EaseType.Out)
                .SetTrans(Tween.TransitionType.Cubic);
            tween.TweenProperty(btn, "modulate", modulate, duration)
                .SetEase(Tween.EaseType.Out)
                .SetTrans(Tween.TransitionType.Cubic);
        }

        btn.MouseEntered += () =>
        {
            if (!btn.Disabled)
                AnimateTo(Vector2.One * hoverScale, Colors.White, 0.08);
        };
        btn.FocusEntered += () =>
        {
            if (!btn.Disabled)
                AnimateTo(Vector2.One * hoverScale, Colors.White, 0.08);
        };

        btn.MouseExited += () =>
        {
            if (!btn.HasFocus())
                AnimateTo(Vector2.One, Colors.White, 0.2);
        };
        btn.FocusExited += () => AnimateTo(Vector2.One, Colors.White, 0.2);

        btn.ButtonDown += () =>
        {
            if (!btn.Disabled)
                AnimateTo(Vector2.One * 0.985f, StsColors.lightGray, 0.08);
        };
        btn.ButtonUp += () =>
        {
            if (btn.Disabled) return;
            var finalScale = btn.HasFocus() ? Vector2.One * hoverScale : Vector2.One;
            AnimateTo(finalScale, Colors.White, 0.14);
        };
    }

    /// <summary>
    /// Picks a size from the viewport and the kind of page: compact for main and ladder, results
    /// for matches and leaderboard, standard for the rest. Each axis is a fraction of the viewport
    /// clamped to a range for that kind. On a 1920×1080 viewport the main page gets clamp(432, 304,
    /// 336) = 336 by clamp(410.4, 292, 344) = 344.
    /// </summary>
    private Vector2 GetResponsivePanelSize()
    {
        try
        {
            var viewport = GetUiViewport();
            if (viewport is null)
                return PANEL_BASE_SIZE;

            var available = viewport.GetVisibleRect().Size;
            bool compactPage = _currentPage == "main" || _currentPage == "ladder";
            bool resultPage = _currentPage == "matches" || _currentPage == "leaderboard";
            float maxWidth = compactPage ? 336f : resultPage ? 404f : 372f;
            float maxHeight = compactPage ? 344f : resultPage ? 548f : 490f;
            float minWidth = compactPage ? 304f : 320f;
            float minHeight = compactPage ? 292f : resultPage ? 420f : 390f;
            float desiredWidthRatio = compactPage ? 0.225f : resultPage ? 0.255f : 0.245f;
            float desiredHeightRatio = compactPage ? 0.38f : resultPage ? 0.70f : 0.58f;

            var width = Mathf.Clamp(available.X * desiredWidthRatio, minWidth, maxWidth);
            var height = Mathf.Clamp(available.Y * desiredHeightRatio, minHeight, maxHeight);

            return new Vector2(width, height);
        }
        catch
        {
            return PANEL_BASE_SIZE;
        }
    }

    /// <summary>
    /// The content width is the panel width minus padding, at least 220. The button takes 92% or
    /// 94% of that, kept within a fixed range. With a 336-wide panel on main, content is 284 and
    /// 284 × 0.92 = 261.28, which lies within 220–272; the height is 46.
    /// </summary>
    private Vector2 GetPrimaryButtonSize()
    {
        var panelWidth = GetResponsivePanelSize().X;
        bool compactPage = _currentPage == "main" || _currentPage == "ladder";
        int horizontalPadding = compactPage ? 52 : 48;
        var content = System.Math.Max(220f, panelWidth - horizontalPadding);
        var width = compactPage
            ? System.Math.Clamp(content * 0.92f, 220f, 272f)
            : System.Math.Clamp(content * 0.94f, 228f, 290f);
        var height = compactPage ? 46 : 48;
        return new Vector2(width, height);
    }

    /// <summary>
    /// Top-right corner inset by the margin, then clamped. A fixed point is returned when no
    /// viewport can be read.
    /// </summary>
    private Vector2 GetDefaultPanelPosition(Vector2 panelSize)
    {
        try
        {
            var viewport = GetUiViewport();
            if (viewport is null)
                return new Vector2(980, 10);

            var available = viewport.GetVisibleRect().Size;
            return ClampPanelPosition(new Vector2(available.X - panelSize.X - PanelScreenMargin, PanelScreenMargin), panelSize);
        }
        catch
        {
            return new Vector2(980, 10);
        }
    }

    /// <summary>
    /// Keeps every edge at least the margin inside the viewport. If the panel is larger than the
    /// space, the Max calls pin it to the top-left margin. On a 1280-wide viewport with a 336-wide
    /// panel, x is limited to 12..932.
    /// </summary>
    private Vector2 ClampPanelPosition(Vector2 desired, Vector2 panelSize)
    {
        try
        {
            var viewport = GetUiViewport();
            if (viewport is null)
                return desired;

            var available = viewport.GetVisibleRect().Size;
            var maxX = Mathf.Max(PanelScreenMargin, available.X - panelSize.X - PanelScreenMargin);
            var maxY = Mathf.Max(PanelScreenMargin, available.Y - panelSize.Y - PanelScreenMargin);
            return new Vector2(
                Mathf.Clamp(desired.X, PanelScreenMargin, maxX),
                Mathf.Clamp(desired.Y, PanelScreenMargin, maxY));
        }
        catch
        {
            return desired;
        }
    }

    /// <summary>
    /// Null when the scene tree or its root is unavailable; callers then fall back to fixed sizes
    /// or positions.
    /// </summary>
    private static Viewport? GetUiViewport()
    {
        return ModEntry.GetSceneTree()?.Root?.GetViewport();
    }
}
