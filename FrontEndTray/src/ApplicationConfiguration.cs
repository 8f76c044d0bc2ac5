namespace FrontEnd.Tray;

static class ApplicationConfiguration
{
    /// <summary>
    /// Enables visual styles, sets the default text rendering and
    /// selects system-aware high DPI mode.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before the first window is created; WinForms throws if called afterwards.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
