/*
 * Constants that Startup uses to locate staged upgrades and compare their versions.
 */
namespace FrontEnd.Tray;

public class Config : FrontEnd.Core.Config
{
    public const string ProductVersion = "4.2.2";
    public const string ProductNameShort = "Implicit for Outlook";

    public const string CompanyShort = "Implicit";
}
