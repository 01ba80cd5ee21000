/*
 * Builds a square clickable glyph. A transparent flat Button fills a plain Control root, and a
 * centered Label drawn over it shows the glyph text in the game's UI font. The button takes the
 * input, and its mouse and press signals change the label's tint and scale, so the label gives all
 * the visual feedback. Callers place and show the whole thing through Root and the properties that
 * forward to it.
 */
using System;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.Fonts;
using MegaCrit.Sts2.addons.mega_text;

namespace TraceCollector;

/// <summary>
/// Small transparent text-glyph button for the game's top run strip.
///
/// The clickable area is a transparent flat button; the glyph is drawn by a
/// label on top of it in the game's UI font.
/// </summary>
public sealed class GameChromeButton
{
    private readonly Button _hitArea;
    private readonly Label _glyph;

    /// <summary>
    /// Root is the node callers add to the scene tree; Size, CustomMinimumSize, Visible and
    /// Position below read or write it directly.
    /// </summary>
    public Control Root { get; }
    public Vector2 Size => Root.Size;
    public Vector2 CustomMinimumSize => Root.CustomMinimumSize;
    public bool Visible { get => Root.Visible; set => Root.Visible = value; }
    public Vector2 Position { get => Root.Position; set => Root.Position = value; }

    public GameChromeButton(string glyph, Action? onPressed = null, int size = 34)
    {
        // Size is set as well as the minimum size so the root is already square before any
        // container lays it out; with the default of 34 both are 34x34. Pass lets mouse events
        // continue past the root instead of being consumed there.
        var root = new Control
        {
            CustomMinimumSize = new Vector2(size, size),
            Size = new Vector2(size, size),
            MouseFilter = Control.MouseFilterEnum.Pass
        };

        _hitArea = new Button
        {
            Flat = true,
            Text = "",
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        _hitArea.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // One empty style box serves every state, so the button itself draws nothing in any state
        // and only the glyph label is visible.
        var empty = new StyleBoxEmpty();
        _hitArea.AddThemeStyleboxOverride("normal", empty);
        _hitArea.AddThemeStyleboxOverride("hover", empty);
        _hitArea.AddThemeStyleboxOverride("pressed", empty);
        _hitArea.AddThemeStyleboxOverride("focus", empty);
        _hitArea.AddThemeStyleboxOverride("disabled", empty);
        // With no callback the glyph still reacts to hover and press but a click does nothing.
        if (onPressed != null) _hitArea.Pressed += onPressed;
        root.AddChild(_hitArea);

        _glyph = new Label
        {
            Text = glyph
        };
        _glyph.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _glyph.HorizontalAlignment = HorizontalAlignment.Center;
        _glyph.VerticalAlignment = VerticalAlignment.Center;
        // The label is added after the button and so sits on top; Ignore lets clicks reach the hit
        // area beneath it.
        _glyph.MouseFilter = Control.MouseFilterEnum.Ignore;
        _glyph.AddThemeFontSizeOverride("font_size", 28);
        _glyph.AddThemeConstantOverride("outline_size", 2);
        _glyph.AddThemeColorOverride("font_color", StsColors.cream);
        _glyph.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.75f));
        _glyph.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
        ApplyGameFont(_glyph);
        root.AddChild(_glyph);

        // Modulate multiplies the cream font color, so hovering tints it gold and White restores
        // it unchanged. The press scale of 0.96 is taken about the label's pivot offset, which is
        // not set here.
        _hitArea.MouseEntered += () => _glyph.Modulate = StsColors.gold;
        _hitArea.MouseExited += () => _glyph.Modulate = Colors.White;
        _hitArea.ButtonDown += () => _glyph.Scale = Vector2.One * 0.96f;
        _hitArea.ButtonUp += () => _glyph.Scale = Vector2.One;

        Root = root;
    }

    private static void ApplyGameFont(Control control)
    {
        // The font override is applied only if the mod has a game UI font loaded, and locale
        // substitution only once the localization manager exists. Any exception leaves the label
        // on the font its theme already gives.
        try
        {
            if (ModUI.GameUiFont != null)
                control.AddThemeFontOverride(ThemeConstants.Label.Font, ModUI.GameUiFont);

            if (LocManager.Instance != null)
                FontControlUtils.ApplyLocaleFontSubstitution(control, FontType.Regular, ThemeConstants.Label.Font);
        }
        catch { /* fallback font on locale edge cases */ }
    }
}
