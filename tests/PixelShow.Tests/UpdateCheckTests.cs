/*
 * Runs UpdateClient against a local update page whose version list is a temporary file, reached
 * through the PIXELSHOW_UPDATE_URL environment variable. Each test writes that list with List, one
 * id|channel|text|url line per version, before calling the client; Dispose clears the variable,
 * stops the page and deletes the list.
 */
using System.IO;
using System.Text;

namespace PixelShow.Tests;

/// <summary>The update check, changelog and download against the update-page stand-in on loopback.</summary>
public sealed class UpdateCheckTests : IDisposable
{
    private readonly string _versions = Path.GetTempFileName();
    private readonly UpdatePage _page;

    public UpdateCheckTests()
    {
        _page = new UpdatePage(0, _versions);
        Environment.SetEnvironmentVariable("PIXELSHOW_UPDATE_URL", _page.BaseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PIXELSHOW_UPDATE_URL", null);
        _page.Dispose();
        File.Delete(_versions);
    }

    private void List(params string[] lines) => File.WriteAllLines(_versions, lines);

    [Fact]
    public async Task CheckOffersANewerVersionOnlyOnTheChosenChannels()
    {
        // Ids are relative to the running VersionId: v is current on stable, v+1 is on beta and
        // v+2 is on alpha.
        int v = UpdateSettings.VersionId;
        List($"{v}|stable|Huidig|/a.exe", $"{v + 1}|beta|Bètaversie 2|/b.exe", $"{v + 2}|alpha|Alpha 3|/c.exe");

        // With neither flag only stable counts, and an entry equal to the running version gives
        // the up-to-date text instead of a download.
        var current = await UpdateClient.CheckAsync(false, false);
        Assert.Equal((UpdateKind.Text, "CHKMARK"), (current.Kind, current.Icon));

        var beta = await UpdateClient.CheckAsync(true, false);
        Assert.Equal((UpdateKind.Download, "Bètaversie 2", "/b.exe"), (beta.Kind, beta.Text, beta.Url));
        Assert.Equal("Bètaversie 2", await UpdateClient.ChangelogAsync(true, false));

        // The alpha flag alone still offers v+2 even though beta is off.
        Assert.Equal("/c.exe", (await UpdateClient.CheckAsync(false, true)).Url);
    }

    [Fact]
    public async Task DownloadOfTheOfferedInstallerGivesAProgram()
    {
        List($"{UpdateSettings.VersionId + 1}|stable|Versie 2|/setup/PixelShow-2-Setup.exe");
        var answer = await UpdateClient.CheckAsync(false, false);

        string file = await UpdateClient.DownloadAsync(answer.Url!, new Progress<(long, long)>(), default);

        // The saved file keeps the name from the download path, and MZ is how a Windows executable
        // starts.
        Assert.Equal("PixelShow-2-Setup.exe", Path.GetFileName(file));
        Assert.Equal("MZ", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 2));
    }

    [Fact]
    public async Task DownloadRefusesAWebPageAndAPlainLinkFromASecurePage()
    {
        // With an empty list, /setup.exe yields a web page rather than a program, and
        // DownloadAsync refuses it.
        List();
        var ex = await Assert.ThrowsAsync<UpdateException>(() =>
            UpdateClient.DownloadAsync("/setup.exe", new Progress<(long, long)>(), default));
        Assert.Equal("De downloadlink geeft een webpagina in plaats van een programma.", ex.Message);

        // An update page on https that links to a plain http installer: anyone on the way could swap it.
        List($"{UpdateSettings.VersionId + 1}|stable|Versie 2|/setup/PixelShow-2-Setup.exe");
        string plain = new Uri(new Uri(_page.BaseUrl), "/setup/PixelShow-2-Setup.exe").ToString();
        Environment.SetEnvironmentVariable("PIXELSHOW_UPDATE_URL", "https://www.updates.example/notemplate.php?p=11");
        ex = await Assert.ThrowsAsync<UpdateException>(() => UpdateClient.DownloadAsync(plain, new Progress<(long, long)>(), default));
        Assert.Equal("De downloadlink is ongeldig.", ex.Message);
    }
}
