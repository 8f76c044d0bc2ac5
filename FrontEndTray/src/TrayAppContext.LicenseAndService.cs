/*
 * Checks the licence against the licensing service and runs commands from the tray against the
 * command endpoint of the API server. CheckLicense also runs a one-time upgrade migration whenever
 * the stored running version is older than the built-in one. It then copies the service's answer
 * into Settings and, if the result is unlicensed, opens the licence window on the UI thread.
 * DoCommand reroutes to configuration when the tray is unconfigured or in error. Otherwise it
 * handles the ShowOptions command locally and sends other commands as a query string with licence
 * headers. Both methods share state only through Settings and the UI.
 */
using FrontEnd.Business;
using FrontEnd.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using static FrontEnd.Core.Config;

namespace FrontEnd.Tray
{
    internal partial class TrayAppContext : ApplicationContext
    {
        private async Task<bool> CheckLicense()
        {
            // A null _lastLicCheckTime means a check is already running, so a second caller
            // returns false at once instead of starting another check.
            if( _lastLicCheckTime.HasValue == false )
            {
                return false;
            }

            try
            {
                // Clearing the timestamp marks the check as in progress until the finally block
                // sets it again.
                _lastLicCheckTime = null;

                try
                {
                    try
                    {
                        var newVer = new Version("4.0.14");

                        // A malformed stored version string makes the Version constructor throw;
                        // the inner catch logs it and RunningVersion is left as it was.
                        Version? oldVer = string.IsNullOrEmpty(Settings.RunningVersion) ? null : new Version(Settings.RunningVersion);

                        // Migration runs only for a real upgrade: a fresh install with no stored
                        // version, or an equal or newer stored version, skips it.
                        if (oldVer != null && newVer > oldVer)
                        {
                            // upgraded version
                            UpgradeMigrate(newVer, oldVer);

                            await Licensing.UpgradeUserIO(Settings.LicenseRegionId!,
                                Settings.LicenseCustomerId!,
                                Settings.LicenseUserId!,
                                Settings.LicenseUserInfo!,
                                "4.0.14",
                                Settings.RunningVersion);
                        }

                        // Recording the current version means the next check finds newVer equal to
                        // oldVer, so the migration does not run again.
                        Settings.RunningVersion = "4.0.14";
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "TrayAppContext:CheckLicense - check upgrade");
                    }

                    var aiEnabled = !string.IsNullOrEmpty(Settings.AIEndpoint) && !string.IsNullOrEmpty(Settings.AIModel) && !string.IsNullOrEmpty(Settings.AIKey);

                    (var expires,
                    var customer,
                    var productPriceTableId,
                    bool isTrial,
                    string? productUpdateUrl,
                    string? upgradeVersion,
                    string? upgradeDownloadUrl,
                    (DateTime? Expires, ProductType[]? LicenseProductTypes) licenseInfo)
                    =
                    await Licensing.CheckLicenseKeyIO(
                        Settings.LicenseRegionId!,
                        Settings.LicenseCustomerId!,
                        Settings.LicenseUserId!,
                        Settings.LicenseUserInfo!,
                        "4.0.14");

                    // A successful call clears any earlier licence error and replaces every cached
                    // licence field with the service's answer.
                    Settings.LicenseError = null;
                    Settings.LicenseCustomer = customer;
                    Settings.LicenseTrial = isTrial;
                    Settings.LicenseExpires = licenseInfo.Expires;
                    Settings.LicenseProductTypes = licenseInfo.LicenseProductTypes;
                    Settings.ProductUpdateUrl = productUpdateUrl;
                    Settings.PendingUpgradeVersion = upgradeVersion;
                    Settings.PendingUpgradeDownloadUrl = upgradeDownloadUrl;

                    Settings.LicenseCheckFailCount = 0;
                }
                catch (Licensing.InvalidLicenseException ex)
                {
                    Log.Error(ex, "TrayAppContext:CheckLicense");

                    // The exception's code is stored as the licence error, and the
                    // consecutive-failure count is left unchanged.
                    Settings.LicenseError = ex.Code;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "TrayAppContext:CheckLicense");

                    // Transient failures are counted, so a short outage does not revoke the
                    // licence right away.
                    Settings.LicenseCheckFailCount++;

                    // After 12 consecutive non-licence failures, for example twelve network errors
                    // in a row, LicenseError is set to 1 and counting starts again from zero.
                    if( Settings.LicenseCheckFailCount >= 12 )
                    {
                        Settings.LicenseError = 1;
                        Settings.LicenseCheckFailCount = 0;
                    }
                }

                if (string.IsNullOrEmpty(Settings.LicenseKey) || Settings.IsLicensed == false )
                {
                    // show the license window at startup - will cause order delay (at startup) to all access 
                    bool ret = false;

                    // Dispatcher.Invoke blocks until the window returns, so ret holds its result
                    // before the return below.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ret = ShowLicenseWindow(null);
                    });

                    return ret; // key not supplied but free trial processing
                }
            }
            finally
            {
                // The guard keeps any value that was written during the check; otherwise the next
                // check is allowed from now.
                if( _lastLicCheckTime.HasValue == false )
                {
                    _lastLicCheckTime = DateTime.Now;
                }

                // update the UI
                if ( _tray?.ContextMenuStrip?.Items?["syncnow"] is ToolStripMenuItem syncNow )
                {
                    // The sync-now menu item is enabled to match the licence state after every
                    // check, on success or failure.
                    syncNow.Enabled = Settings.IsLicensed;
                }
            }

            // True is reached only when a key is present and Settings reports the app as licensed.
            return true;
        }
        private async Task<object?> DoCommand(dynamic command)
        {
            // Configuration takes priority here, and the method returns null without contacting
            // the server.
            if (_trayError != null || Settings.IsConfigured==false )
            {
                OnConfigure(null, null);

                if ( (bool?)command?.Wait == true )
                {
                    ShowOptions((bool?)command?.Wait ?? false, (string?)command?.Tab);
                }
            }
            else
            {
                var serviceUrl = $"{Globals.API_SERVER}/cmd";

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"FrontEnd.Outlook/{Globals.APPVER}");
                    httpClient.DefaultRequestHeaders.Add("Accept", "text/js");

                    //we will authenticate as a service
                    var licenseRegionId = Settings.LicenseRegionId;
                    var licenseCustomerId = Settings.LicenseCustomerId;
                    var licenseUserId = Settings.LicenseUserId;
                    var licenseUserInfo = Settings.LicenseUserInfo;

                    var clientVersion = Globals.APPVER;

                    // The licence is sent as region/customer/user; LicenseUserInfo is read but not
                    // put in any header.
                    httpClient.DefaultRequestHeaders.Add("LicenseKey", $"{licenseRegionId}/{licenseCustomerId}/{licenseUserId}");
                    httpClient.DefaultRequestHeaders.Add("ClientVersion", clientVersion);      // licensed version

                    string? cargs = null;

                    if (command?.Method is "ConfigureMail")
                    {
                        // The mail parameter is held back and appended after the generic arguments
                        // when the command string is built below.
                        cargs = $"&mail={HttpUtility.UrlEncode(Settings.MailDomains)}";
                    }
                    else if ( command?.Method is "ShowOptions" )
                    {
                        // composite command to show options then continue
                        bool saved = false;

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (_trayError == null && Settings.IsConfigured)
                            {
                                saved = ShowOptions((bool?)command?.Wait ?? false, (string?)command?.Tab) ?? false;
                            }
                            else
                            {
                                OnConfigure(null, null);
                            }
                        });

                        // A cancelled or failed options dialog surfaces as an exception to the
                        // caller, because it is thrown outside the try below.
                        if (saved == false)
                        {
                            throw new Exception("ShowOptions saved==false");
                        }
                        return "Settings Updated";
                    }

                    if ( command != null)
                    {
                        IEnumerable<string[]> commandArgs = command.Args;

                        // Each Args entry is a name followed by its values, so the entry
                        // ["ids","a","b"] becomes ids=a%2cb once the joined values are
                        // URL-encoded.
                        var args = string.Join("&", commandArgs.Select(a => $"{a[0]}={HttpUtility.UrlEncode(string.Join(',',a.Skip(1)))}"));

                        // When command is null, cargs stays null or holds only the mail parameter,
                        // so the request carries no method.
                        cargs = $"method={command.Method}&{args}{cargs}";
                    }

                    try
                    {
                        var result = await Flow.JsCommandIO(httpClient, $"{serviceUrl}?{cargs}");

                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Service errors are logged and the method returns null, which callers
                        // cannot tell apart from the unconfigured path.
                        Serilog.Log.Error(ex, "TrayAppContext:DoCommand");
                    }
                }
            }

            return null;
        }
    }
}
