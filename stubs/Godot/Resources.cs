// Engine stand-in: resources (textures, fonts, style boxes) and blank-placeholder loading.
namespace Godot;

public partial class Resource : RefCounted
{
    /// <summary>
    /// Ignores subresources: a shallow member-wise clone, unlike Godot's Duplicate(true), which
    /// copies subresources too.
    /// </summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public partial class Texture2D : Resource
{
}

public partial class Font : Resource
{
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public partial class StyleBoxEmpty : StyleBox
{
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public Color ShadowColor { get; set; } = new(0f, 0f, 0f, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }
}

public static partial class ResourceLoader
{
    public enum CacheMode
    {
        Reuse,
    }

    /// <summary>Missing art is a blank placeholder: a new instance of the asked type.</summary>
    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        (T)Activator.CreateInstance(typeof(T))!;
}

public static partial class GD
{
    /// <summary>
    /// Each call gives a new blank instance, not the file Godot would load from path.
    /// </summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}
