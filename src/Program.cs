namespace PixelShow;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // The page builders translate with Loc, so the language is set before the window is made.
        var settings = AppSettings.Load();
        Loc.Init(settings.Language!);
        Application.Run(new MainForm(settings));
    }
}
