/*
 * Entry point that applies the Windows Forms settings, then passes the arguments to TrayProgram.
 */
namespace FrontEnd.Tray;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        TrayProgram.Main(args);
    }
}
