using Godot;
using MegaCrit.Sts2.Core.Helpers;

namespace TraceCollector;

/// <summary>
/// Small chrome label for button-like Control headers.
///
/// Centered, no autowrap, cream 19px text with a 3px black outline.
/// </summary>
public sealed partial class GameTitleLabel : Label
{
    public GameTitleLabel()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Ignore lets clicks pass through to the button-like control the label sits on.
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        // Autowrap off keeps a long title on one line instead of growing in height.
        AutowrapMode = TextServer.AutowrapMode.Off;

        // 19px cream text with a black outline and no shadow; the theme font is kept.
        AddThemeFontSizeOverride("font_size", 19);
        AddThemeConstantOverride("outline_size", 3);
        AddThemeColorOverride("font_color", StsColors.cream);
        AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.78f));
        AddThemeColorOverride("font_shadow_color", Colors.Transparent);
    }
}
