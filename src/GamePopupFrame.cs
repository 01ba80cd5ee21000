/*
 * Draws the game's vertical popup texture stretched behind a padded VBoxContainer, which is where
 * callers put page content. The nodes are built lazily by EnsureBuilt, which the constructor,
 * _Ready and ConfigureForPage all call; it runs once per instance because it returns as soon as
 * Content exists. The texture is loaded once and then shared by every instance through a static
 * field. ConfigureForPage afterwards changes the inner margins and spacing according to the page
 * name.
 */
using Godot;

namespace TraceCollector;

/// <summary>
/// Shared scene-popup frame for SlayTheLadder UI.
///
/// The whole popup background is rendered by the game's vertical popup
/// texture from the UI atlas; content goes into <see cref="Content"/>.
/// </summary>
public partial class GamePopupFrame : MarginContainer
{
    /// <summary>
    /// Shared by all frames and filled on the first build; the Reuse cache mode returns the already
    /// loaded resource if the engine has it.
    /// </summary>
    private static Texture2D? _popupTexture;
    private TextureRect? _background;
    private MarginContainer? _contentMargin;
    /// <summary>
    /// Declared non-null because the constructor assigns it through EnsureBuilt. It also serves as
    /// the "already built" flag.
    /// </summary>
    public VBoxContainer Content { get; private set; } = null!;

    public GamePopupFrame()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // The outer margins are zero so the background texture reaches the frame's edges; all
        // padding lives on the inner margin container.
        AddThemeConstantOverride("margin_left", 0);
        AddThemeConstantOverride("margin_top", 0);
        AddThemeConstantOverride("margin_right", 0);
        AddThemeConstantOverride("margin_bottom", 0);
        EnsureBuilt();
    }

    public override void _Ready()
    {
        EnsureBuilt();
    }

    /// <summary>
    /// Configure the inner content margins and spacing per-page.
    /// </summary>
    public void ConfigureForPage(string page)
    {
        EnsureBuilt();
        // "main" and "ladder" are compact, "matches" and "leaderboard" are result pages, and any
        // other name gets the defaults. For example, "ladder" gives margins 26/66/26/18 with
        // separation 8, "leaderboard" gives 24/46/24/16 with separation 10, and any other page
        // gives 24/48/24/18 with separation 10.
        var compactPage = page == "main" || page == "ladder";
        var resultPage = page == "matches" || page == "leaderboard";
        if (_contentMargin == null) return;
        _contentMargin.AddThemeConstantOverride("margin_left", compactPage ? 26 : 24);
        _contentMargin.AddThemeConstantOverride("margin_top", compactPage ? 66 : resultPage ? 46 : 48);
        _contentMargin.AddThemeConstantOverride("margin_right", compactPage ? 26 : 24);
        _contentMargin.AddThemeConstantOverride("margin_bottom", resultPage ? 16 : 18);
        if (Content != null)
            Content.AddThemeConstantOverride("separation", compactPage ? 8 : 10);
    }

    private void EnsureBuilt()
    {
        if (Content != null) return;

        if (_popupTexture == null)
            _popupTexture = ResourceLoader.Load<Texture2D>(
                "res://images/atlases/ui_atlas.sprites/popup_vertical.tres",
                cacheMode: ResourceLoader.CacheMode.Reuse);

        _background = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Texture = _popupTexture
        };
        _background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_background);
        // Index 0 makes the background draw first, behind the content margin added next.
        MoveChild(_background, 0);

        _contentMargin = new MarginContainer();
        _contentMargin.AddThemeConstantOverride("margin_left", 24);
        _contentMargin.AddThemeConstantOverride("margin_top", 48);
        _contentMargin.AddThemeConstantOverride("margin_right", 24);
        _contentMargin.AddThemeConstantOverride("margin_bottom", 22);
        AddChild(_contentMargin);

        Content = new VBoxContainer();
        Content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Content.AddThemeConstantOverride("separation", 9);
        Content.SizeFlagsVertical = SizeFlags.ExpandFill;
        _contentMargin.AddChild(Content);
    }
}
