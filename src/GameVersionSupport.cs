/*
 * Decides whether the running game build is the one supported version, comparing both strings
 * after trimming and dropping a leading "v" in either case. Reading the game version never throws;
 * any failure gives an empty string, which is reported as unsupported.
 */
using System;
using MegaCrit.Sts2.Core.Debug;

namespace TraceCollector;

/// <summary>
/// Runtime guard for SlayTheLadder UI patches and native-screen assumptions.
///
/// These are version-sensitive, so only enable them on the game build they
/// were verified against.
/// </summary>
public static class GameVersionSupport
{
    public const string SupportedGameVersion = "v0.103.2";

    public static string GetCurrentGameVersion()
    {
        try
        {
            // If ReleaseInfo or Version is null, the result is "", which never matches.
            return ReleaseInfoManager.Instance.ReleaseInfo?.Version ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static bool IsSupportedCurrentVersion()
    {
        return IsSupported(GetCurrentGameVersion());
    }

    public static bool IsSupported(string version)
    {
        // For example, " V0.103.2 " becomes "0.103.2" and matches, while "0.103.2-beta" does not.
        // The comparison after the prefix is removed is ordinal and case-sensitive.
        return string.Equals(Normalize(version), Normalize(SupportedGameVersion), StringComparison.Ordinal);
    }

    public static string GetUnsupportedMessage(string version)
    {
        var shown = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
        return $"Unsupported game version: {shown}. This build supports {SupportedGameVersion}.";
    }

    private static string Normalize(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return "";
        var trimmed = version.Trim();
        return trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? trimmed[1..]
            : trimmed;
    }
}
