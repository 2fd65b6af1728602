namespace ImageSystem;

/// <summary>
/// Provides the startup configuration expected by the generated WinForms entry point.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes Windows Forms visual styling and DPI behavior.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created; Windows Forms throws if it is called afterwards.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
