namespace TraceCollector;

public static class BackendConfig
{
    public const string PublicSiteBase = "https://stats-portal.example";

    /// <summary>
    /// ApiBase derives from PublicSiteBase, so changing the site base moves both.
    /// </summary>
    public const string ApiBase = PublicSiteBase + "/api";
}
