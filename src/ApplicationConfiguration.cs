// The classic WinForms bootstrap. Call Initialize() once, before any window
// is created.
internal static class ApplicationConfiguration
{
    // EnableVisualStyles and DPI awareness must be in place before the first
    // window exists.
    public static void Initialize()
    {
        // Visual styles must be enabled before any control is created, or controls keep the
        // classic look.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
