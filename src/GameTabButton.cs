/*
 * Wraps one Godot Button that is styled as a dark, rounded game button with gold borders; the
 * Button itself is Root. The constructor creates it through BuildStyledButton, which sets one
 * BuildStyle box per state and the text colors, picks a font size from the length of the initial
 * text, and applies the game font when it is available. SetText, SetEnabled and SetTextDeferred
 * change the button afterwards. The font size is not recomputed when the text changes, so later
 * text keeps the size chosen for the first label.
 */
using System;
using Godot;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.Fonts;
using MegaCrit.Sts2.addons.mega_text;

namespace TraceCollector;

/// <summary>
/// Game-style action button used by SlayTheLadder cards.
/// Dark rounded background, gold border and game colors.
/// </summary>
public sealed class GameTabButton
{
    private readonly Button _button;
    private readonly Vector2 _buttonSize;
    private string _buttonText;

    public Control Root { get; }

    public GameTabButton(string text, Action? onActivated = null, Vector2? desiredSize = null)
    {
        // A null label becomes an empty string, here and in both setters.
        _buttonText = text ?? "";
        // Without a size the button is 280x46. The size is used only as the minimum size at
        // construction.
        _buttonSize = desiredSize ?? new Vector2(280f, 46f);
        _button = BuildStyledButton(_buttonText, _buttonSize);
        if (onActivated != null) _button.Pressed += onActivated;
        Root = _button;
    }

    /// <summary>Set button label.</summary>
    public void SetText(string text)
    {
        _buttonText = text ?? "";
        _button.Text = _buttonText;
    }

    /// <summary>Enable/disable interaction.</summary>
    public void SetEnabled(bool enabled)
    {
        _button.Disabled = !enabled;
    }

    /// <summary>
    /// Update button label from a background thread (HTTP callback).
    /// Godot's GodotObject is NOT thread-safe — CallDeferred defers the
    /// call to the main thread.
    /// </summary>
    public void SetTextDeferred(string text)
    {
        _buttonText = text ?? "";
        // CallDeferred queues set_text to run on the main thread at idle time, while _buttonText
        // is written at once on the calling thread. Until the queued call runs, the field and the
        // visible text can differ.
        _button.CallDeferred("set_text", _buttonText);
    }

    private static Button BuildStyledButton(string text, Vector2 size)
    {
        var button = new Button();
        button.Text = text;
        button.CustomMinimumSize = size;
        // ShrinkCenter keeps the button at its minimum size, centered in its container slot,
        // instead of stretching it.
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // FocusMode All allows focus from the keyboard or controller as well as the mouse, which
        // is when the focus style below is shown.
        button.FocusMode = Control.FocusModeEnum.All;
        // For example, a 12-character label gets size 14 here.
        button.AddThemeFontSizeOverride("font_size", ResolveFontSize(text));

        // Normal: dark bg, gold border
        var normal = BuildStyle(
            bg: new Color(0.10f, 0.085f, 0.06f, 0.94f),
            border: new Color(StsColors.gold, 0.32f));
        button.AddThemeStyleboxOverride("normal", normal);

        // Hover: brighter bg, brighter gold border
        var hover = BuildStyle(
            bg: new Color(0.18f, 0.14f, 0.07f, 0.98f),
            border: new Color(StsColors.gold, 0.7f));
        button.AddThemeStyleboxOverride("hover", hover);

        // Pressed: dimmer bg, muted gold border
        var pressed = BuildStyle(
            bg: new Color(0.07f, 0.06f, 0.04f, 0.96f),
            border: new Color(StsColors.gold, 0.55f));
        button.AddThemeStyleboxOverride("pressed", pressed);

        // Focus: dark bg, strong gold border
        var focus = BuildStyle(
            bg: new Color(0.12f, 0.10f, 0.06f, 0.96f),
            border: new Color(StsColors.gold, 0.65f));
        button.AddThemeStyleboxOverride("focus", focus);

        // Disabled: dimmed
        var disabled = BuildStyle(
            bg: new Color(0.07f, 0.07f, 0.07f, 0.80f),
            border: new Color(StsColors.quarterTransparentWhite, 0.28f));
        button.AddThemeStyleboxOverride("disabled", disabled);

        // Text colors
        button.AddThemeColorOverride("font_color", StsColors.cream);
        // Only hover changes the text color; pressed and focus keep cream, so those states differ
        // only by their style boxes.
        button.AddThemeColorOverride("font_hover_color", StsColors.gold);
        button.AddThemeColorOverride("font_pressed_color", StsColors.cream);
        button.AddThemeColorOverride("font_focus_color", StsColors.cream);
        // Disabled text uses the same quarter-transparent white as the disabled border.
        button.AddThemeColorOverride("font_disabled_color", StsColors.quarterTransparentWhite);
        button.AddThemeConstantOverride("outline_size", 2);
        button.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.78f));

        // The same guarded font logic as the glyph button: the game UI font is applied if loaded,
        // then locale substitution, and any exception leaves the theme font.
        try
        {
            if (ModUI.GameUiFont != null)
                button.AddThemeFontOverride(ThemeConstants.Label.Font, ModUI.GameUiFont);

            if (LocManager.Instance != null)
                FontControlUtils.ApplyLocaleFontSubstitution(button, FontType.Regular, ThemeConstants.Label.Font);
        }
        catch { /* fallback font on any locale/font failure */ }

        return button;
    }

    /// <summary>
    /// Every state shares the same border width, corner radius, content margins and shadow, and
    /// only the colors differ, so the button keeps the same size and shape as its state changes.
    /// </summary>
    private static StyleBoxFlat BuildStyle(Color bg, Color border)
    {
        // 1px border, 8px rounded corners on all sides.
        return new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = 1, BorderWidthRight = 1,
            BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 14, ContentMarginRight = 14,
            ContentMarginTop = 6, ContentMarginBottom = 6,
            // Subtle shadow for depth
            ShadowColor = new Color(0f, 0f, 0f, 0.45f),
            ShadowSize = 4,
            ShadowOffset = new Vector2(0f, 2f)
        };
    }

    /// <summary>
    /// Longer labels get smaller text so they fit the fixed width. Lengths up to 9 give 15, 10 to
    /// 13 give 14, 14 to 17 give 13, and 18 or more give 12; null counts as length 0.
    /// </summary>
    private static int ResolveFontSize(string text)
    {
        var length = (text ?? string.Empty).Length;
        if (length >= 18) return 12;
        if (length >= 14) return 13;
        if (length >= 10) return 14;
        return 15;
    }
}
