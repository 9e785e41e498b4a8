/*
 * Builds the query URLs for the update check and the changelog from a base page, which an
 * environment variable can replace, plus fixed ids and optional beta and alpha flags.
 */
namespace PixelShow;

// Backend coordinates for PixelShow update checks.
internal static class UpdateSettings
{
    /// <summary>De updatepagina; de omgevingsvariabele PIXELSHOW_UPDATE_URL vervangt hem (bijv. een stand-in op deze pc).</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("PIXELSHOW_UPDATE_URL") ?? "https://www.updates.example/notemplate.php?p=11";
    public const int ProgId = 5;
    public const int VersionId = 15;
    public const string UnstableWarning = "Alpha- en bètaversies zijn nog in ontwikkeling en kunnen " +
        "fouten bevatten of niet goed werken. Gebruik ze alleen als je dat accepteert.";

    /// <summary>
    /// Flags are added only when set: Query("changelog", true, false) gives BaseUrl +
    /// "&amp;progid=5&amp;actie=changelog&amp;versie=15&amp;beta=1".
    /// </summary>
    private static string Query(string action, bool beta, bool alpha) =>
        BaseUrl + "&progid=" + ProgId + "&actie=" + action + "&versie=" + VersionId +
        (beta ? "&beta=1" : "") + (alpha ? "&alpha=1" : "");

    public static string CheckUrl(bool beta, bool alpha) => Query("versiecontrole", beta, alpha);

    public static string ChangelogUrl(bool beta, bool alpha) => Query("changelog", beta, alpha);
}
