/*
 * Checks how UpdateClient.Parse splits a pipe-separated answer into kind, icon, text and URL, and
 * which answers it refuses.
 */
namespace PixelShow.Tests;

public class UpdateParseTests
{
    [Fact]
    public void ParseReadsEachAnswerKind()
    {
        // A leading byte order mark and space are skipped, and the icon is upper-cased.
        var text = UpdateClient.Parse("\uFEFF TEXT|chkmark|Je hebt de nieuwste versie.");
        Assert.Equal((UpdateKind.Text, "CHKMARK", "Je hebt de nieuwste versie."), (text.Kind, text.Icon, text.Text));

        // A download's icon becomes INFO whatever is sent, its last field is the URL and every
        // field between icon and URL is text, pipes included.
        var download = UpdateClient.Parse("DOWNLOAD|WARN|Versie 2|met | streep|http://127.0.0.1/setup.exe");
        Assert.Equal((UpdateKind.Download, "INFO", "Versie 2|met | streep", "http://127.0.0.1/setup.exe"),
                     (download.Kind, download.Icon, download.Text, download.Url));

        var log = UpdateClient.Parse("CHANGELOG|1.1: sneller\n1.0: eerste");
        Assert.Equal((UpdateKind.Changelog, "1.1: sneller\n1.0: eerste"), (log.Kind, log.Text));
    }

    [Fact]
    public void ParseRefusesWebPagesAndNonsense()
    {
        var page = Assert.Throws<UpdateException>(() => UpdateClient.Parse("<!DOCTYPE html><html>fout</html>"));
        Assert.Contains("webpagina", page.Message);
        Assert.Throws<UpdateException>(() => UpdateClient.Parse("DOWNLOAD|INFO"));
        Assert.Throws<UpdateException>(() => UpdateClient.Parse("hallo"));
    }
}
