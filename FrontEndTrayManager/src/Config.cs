/*
 * Supplies the short product name used to build the tray executable's file name.
 */
namespace FrontEnd.TrayManager
{
    public class Config
    {
        public const string ProductNameShort = "Implicit for Outlook";
    }
}
