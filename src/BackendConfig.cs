namespace TraceCollector;

public static class BackendConfig
{
    /// <summary>Site base, read from the LADDER_SITE_BASE environment variable when set.</summary>
    public static readonly string PublicSiteBase =
        Environment.GetEnvironmentVariable("LADDER_SITE_BASE") ?? "https://stats-portal.example";

    /// <summary>
    /// ApiBase derives from PublicSiteBase, so changing the site base moves both.
    /// </summary>
    public static readonly string ApiBase = PublicSiteBase + "/api";
}
