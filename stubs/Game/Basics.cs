// Part of the game stand-in (stubs/Game): ids, random numbers, helpers, colours and fonts,
// localisation, release info, platform, the mod attribute, asset preloading and unlocks.
using Godot;
using MegaCrit.Sts2.Core.Models;

namespace MegaCrit.Sts2.Core.Models
{
    // A model's id, e.g. CARD.JAB or ACT.OVERGROWTH.
    public sealed record ModelId(string Category, string Entry)
    {
        public override string ToString() => $"{Category}.{Entry}";
        public static ModelId Deserialize(string text) =>
            text.IndexOf('.') is var dot and >= 0 ? new(text[..dot], text[(dot + 1)..]) : new("", text);
    }
}

namespace MegaCrit.Sts2.Core.Random
{
    // A seeded generator whose position is its counter: seed and counter restore it.
    public class Rng(uint seed, int counter = 0)
    {
        public uint Seed { get; } = seed;
        public int Counter { get; private set; } = counter;
        public uint NextUInt()
        {
            Counter++;
            var x = (((ulong)Seed << 32) ^ (uint)Counter) + 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return (uint)(x ^ (x >> 31));
        }
        public int NextInt(int maxExclusive) => maxExclusive <= 0 ? 0 : (int)(NextUInt() % (uint)maxExclusive);
        public int NextInt(int min, int maxInclusive) => min + NextInt(maxInclusive - min + 1);
        public void Shuffle<T>(IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--) { var j = NextInt(i + 1); (list[i], list[j]) = (list[j], list[i]); }
        }
    }

    public enum RunRngType { MapGeneration, Encounters, Rewards, Shops, Events, Treasure }
    public enum PlayerRngType { Shuffle, CardRewards, Potions }

    // The run's named generators, all derived from the run seed.
    public class RunRngSet
    {
        private readonly Dictionary<RunRngType, Rng> _rngs;
        public RunRngSet(string seed)
        {
            StringSeed = seed;
            var baseSeed = (uint)Helpers.StringHelper.GetDeterministicHashCode(seed);
            _rngs = Enum.GetValues<RunRngType>().ToDictionary(t => t, t => new Rng(baseSeed + (uint)t * 7919u));
        }
        public string StringSeed { get; }
        public Rng Get(RunRngType type) => _rngs[type];
    }

    // A player's named generators.
    public class PlayerRngSet(uint seed)
    {
        private readonly Dictionary<PlayerRngType, Rng> _rngs =
            Enum.GetValues<PlayerRngType>().ToDictionary(t => t, t => new Rng(seed + (uint)t * 104729u));
        public Rng Get(PlayerRngType type) => _rngs[type];
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class StringHelper
    {
        // FNV-1a: the same string gives the same value in every process.
        public static int GetDeterministicHashCode(string text)
        {
            unchecked { var hash = (int)2166136261; foreach (var c in text) hash = (hash ^ c) * 16777619; return hash; }
        }
    }

    public static class SeedHelper
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNPQRSTUVWXYZ";
        // Upper case, letters and digits only (O read as 0).
        public static string? CanonicalizeSeed(string seed) =>
            new(seed.ToUpperInvariant().Replace('O', '0').Where(c => Alphabet.Contains(c)).ToArray());
        public static string RandomSeed() =>
            new(Enumerable.Range(0, 10).Select(_ => Alphabet[System.Random.Shared.Next(Alphabet.Length)]).ToArray());
    }

    public static class TaskHelper
    {
        // Observes the task: a fault is logged instead of being lost.
        public static void RunSafely(Task task) =>
            task.ContinueWith(t => GD.PrintErr($"[Task] {t.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
    }

    public static class StsColors
    {
        public static readonly Color cream = new(1f, 0.96f, 0.86f);
        public static readonly Color gold = new(0.94f, 0.78f, 0.33f);
        public static readonly Color lightGray = new(0.8f, 0.8f, 0.8f);
        public static readonly Color quarterTransparentWhite = new(1f, 1f, 1f, 0.75f);
        public static readonly Color settingTabsButtonOutline = new(0.55f, 0.47f, 0.33f);
    }
}

namespace MegaCrit.Sts2.addons.mega_text
{
    // Theme item names used by the game's text controls.
    public static class ThemeConstants
    {
        public static class Label
        {
            public static readonly StringName Font = "font", FontColor = "font_color", FontOutlineColor = "font_outline_color",
                FontShadowColor = "font_shadow_color", FontSize = "font_size";
        }
        public static class LineEdit
        {
            public static readonly StringName Font = "font";
        }
    }
}

namespace MegaCrit.Sts2.Core.Localization
{
    using MegaCrit.Sts2.Core.Localization.Fonts;

    // The language and its fonts.
    public class LocManager
    {
        public static LocManager? Instance { get; private set; }
        public string Language { get; private init; } = "eng";
        public static void Initialize(string language = "eng") => Instance = new LocManager { Language = language };
        public Font GetFont(FontType type) => GD.Load<Font>($"res://fonts/{Language}/{(type == FontType.Bold ? "bold" : "regular")}.ttf");
    }
}

namespace MegaCrit.Sts2.Core.Localization.Fonts
{
    public enum FontType { Regular, Normal, Bold }

    public static class FontControlUtils
    {
        // Puts the current language's font of that kind on the control.
        public static void ApplyLocaleFontSubstitution(Control control, FontType fontType, StringName themeFontName)
        {
            if (LocManager.Instance != null) control.AddThemeFontOverride(themeFontName, LocManager.Instance.GetFont(fontType));
        }
    }
}

namespace MegaCrit.Sts2.Core.Debug
{
    public class ReleaseInfo
    {
        public string Version { get; init; } = "";
    }

    // Answers the version the game was started with.
    public class ReleaseInfoManager
    {
        public static ReleaseInfoManager Instance { get; } = new();
        public ReleaseInfo? ReleaseInfo { get; private set; } = new() { Version = "v0.103.2" };
        public void SetVersion(string version) => ReleaseInfo = new ReleaseInfo { Version = version };
    }
}

namespace MegaCrit.Sts2.Core.Platform
{
    public enum PlatformType { Steam }

    // The sign-in: the local player's id on the platform.
    public static class PlatformUtil
    {
        public static PlatformType PrimaryPlatform { get; set; } = PlatformType.Steam;
        public static ulong LocalPlayerId { get; set; } = 10001;
        public static ulong GetLocalPlayerId(PlatformType platform) => LocalPlayerId;
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    // Marks a mod's entry type; the game calls the named static method after loading the mod.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInitializerAttribute(string initializerMethod) : Attribute
    {
        public string InitializerMethod { get; } = initializerMethod;
    }
}

namespace MegaCrit.Sts2.Core.Assets
{
    // Loads the art a run needs (missing art is a blank placeholder) and keeps it.
    public static class PreloadManager
    {
        private static readonly Dictionary<string, Resource> Loaded = new();
        public static Task LoadRunAssets(IEnumerable<CharacterModel> characters)
        {
            foreach (var character in characters) Load($"characters/{character.Id.Entry}");
            return Task.CompletedTask;
        }
        public static Task LoadActAssets(ActModel act)
        {
            Load($"acts/{act.Id.Entry}");
            return Task.CompletedTask;
        }
        private static void Load(string name) => Loaded[name] = GD.Load<Texture2D>($"res://images/{name.ToLowerInvariant()}.png");
    }
}

namespace MegaCrit.Sts2.Core.Unlocks
{
    public class SerializableUnlockState
    {
        public List<string> UnlockedEpochs { get; set; } = new();
    }

    // Which epochs (unlock steps) a player has.
    public class UnlockState(IEnumerable<string> epochs)
    {
        public static UnlockState all => new(new[] { "EPOCH.FIRST_STEPS", "EPOCH.DEEPER_ROOTS", "EPOCH.LAST_LIGHT" });
        public List<string> Epochs { get; } = epochs.ToList();
        public SerializableUnlockState ToSerializable() => new() { UnlockedEpochs = Epochs.ToList() };
    }
}
