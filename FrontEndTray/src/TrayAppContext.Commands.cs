/*
 * Routes a command object to tray-app actions and returns an anonymous result object, a value from
 * the sync or CRM layer, or null. When the command carries an AppId, it must match one fixed
 * identifier (ignoring case) before anything is dispatched. Commands are matched on their
 * lowercased Command text. Most sync, rules and archive commands first require
 * Settings.IsLicensed, and CRM commands require _crm. UI work runs on the WPF dispatcher, and long
 * work such as syncing is started on the thread pool, while unknown commands throw "Not
 * supported".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Newtonsoft.Json.Linq;
using FrontEnd.UI;
using FrontEnd.Core;
using static FrontEnd.Core.Config;
using FrontEnd.Business;
using System.IO;

namespace FrontEnd.Tray
{
    partial class TrayAppContext : ApplicationContext
    {
        /// <summary>
        /// Failures reach the caller as exceptions, and cases that only break out of the switch
        /// return null at the end.
        /// </summary>
        public async Task<object> ioTrayInvoke(dynamic command)
        {
            // A null command or a missing AppId skips this check, so only a present, non-empty
            // AppId is validated.
            if (!String.IsNullOrEmpty((string)command?.AppId))
            {
                if (string.Compare((string)command?.AppId, "ac44bdf5-4195-491c-912d-bff9d313cb3a", true) != 0)
                    throw new Exception("Invalid desktop version of Implicit for Outlook is installed.");
            }

            // A null command or a missing Command yields a null switch value, which lands in
            // default and throws.
            switch (((string)command?.Command)?.ToLower())
            {
                case "checkforupgrade":
                    await CheckLicense();
                    break;

                case "showoptions":
                    bool saved = false;
                    // Dispatcher.Invoke blocks until ShowOptions returns, so saved reflects the
                    // dialog outcome; comparing with true turns a null or false result into false.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => saved = ShowOptions(true) == true);
                    return new { result = true, saved = saved };

                case "resetconfig":
                    // The stored configuration is reset only when the tray has no error and is
                    // configured, but the app restarts in every case.
                    if (_trayError == null && Settings.IsConfigured)
                        await Options.ResetConfig(_crm, _office);

                    RestartApp();
                    break;

                case "showrunning":
                    // The notification is queued without waiting, so the caller gets null at once;
                    // _exitToken stops the task if it has not started before exit.
                    Task.Run(async () =>
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            TrayNotificationWnd wnd = new TrayNotificationWnd(5);
                            wnd.Message =
                                "Implicit for Outlook Desktop App is running. You are ready to start using the intelliflo office integration as soon as the Implicit Outlook add-in is deployed to your Outlook.\r\n\r\n" +
                                "This app runs as a Windows taskbar app. If you need to access it, click the Implicit icon on the taskbar.";

                            wnd.Image = "Info";
                            // Lets the modeless WPF window receive keyboard input while the
                            // WinForms message loop drives the tray.
                            ElementHost.EnableModelessKeyboardInterop(wnd);
                            wnd.Show();
                        });
                    }, _exitToken);

                    break;

                case "showrules":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    System.Windows.Application.Current.Dispatcher.Invoke(OpenEmailRulesOrConfigure);
                    return new { result = true };

                case "createrule":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    // createrule opens the same window as showrules but also honours the admin
                    // restriction on user-level rules.
                    if (Settings.EmailRulesDenyUsers)
                        throw new Exception("Your company/group admin has restricted user level rule creation/modification.");

                    System.Windows.Application.Current.Dispatcher.Invoke(OpenEmailRulesOrConfigure);
                    return new { result = true };

                case "syncnow":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    // The sync runs in the background, so true is returned before it finishes and
                    // its errors are not seen here.
                    Task.Run(SyncNow);
                    return new { result = true };

                case "resync":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    // Backdating the last sync time makes the next timer check find the interval
                    // almost elapsed. For example, with SyncIntervalMins 15 at 10:00:00, it
                    // becomes 09:45:30, so a sync is due about 30 seconds later. If no sync has
                    // happened yet, the value stays null.
                    if (_lastSyncTime.HasValue)
                        _lastSyncTime = DateTime.Now.AddMinutes(-Settings.SyncIntervalMins).AddSeconds(30);

                    // The email archive time is only backdated when its timer is running and a
                    // previous archive time exists.
                    if (_emailArchiveTimer.Enabled && _lastEmailArchiveTime.HasValue)
                        _lastEmailArchiveTime = DateTime.Now.AddMinutes(-Settings.SyncIntervalEmailsMins).AddSeconds(30);

                    return new { result = true };

                case "getemailextendedproperties":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    // Names is converted from a JSON array to string[], and an absent Names passes
                    // null. The fresh CancellationToken can never be cancelled.
                    return await _sync.GetEmailExtendedProperties((string)command.Id, (string)command.Mailbox, (string[])command.Names?.ToObject<string[]>(), new System.Threading.CancellationToken());

                case "getmeetingextendedproperties":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    return await _sync.GetMeetingExtendedProperties((string)command.Id, (string[])command.Names?.ToObject<string[]>(), new System.Threading.CancellationToken());

                case "showhtml":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");
                        
                    string html = command.Html;
                    string name = command.Name;

                    // The HTML is written to the temp folder under a name derived from Name,
                    // replacing any file of the same name. It is then opened with the shell's
                    // default handler for .html.
                    string filepath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{name.ToSafeFileName()}.html");
                    System.IO.File.WriteAllText(filepath, html);

                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filepath) { UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal });
                    break;

                case "crmauth":
                    if (_crm == null)
                        throw new Exception("Application not initialized");

                    // Login runs first so that the returned UserSession belongs to the current
                    // sign-in.
                    _crm.Login();
                    return _crm.UserSession;

                case "crmapi":
                    if (_crm == null)
                        throw new Exception("Application not initialized");

                    // QueryParams becomes a string dictionary, or null when absent, and PostData
                    // is passed through unchanged; the API result is returned as is.
                    return _crm.CrmApi.Api(
                        (string)command.Func,
                        System.Net.Http.HttpMethod.Parse((string)command.Method),
                        (Dictionary<string, string>)((JObject)command.QueryParams)?.ToObject(typeof(Dictionary<string, string>)),
                        command.PostData);

                case "getconfig":
                    return new
                    {
                        result = Settings.Config365
                    };

                case "setconfig":
                    {
                        // Missing "url" or "refresh_token" keys store null in the matching
                        // setting, and the command returns null.
                        JObject obj = command.Config;

                        Settings.CrmUrlFromOffice = obj["url"]?.Value<string>();
                        Settings.CrmRefreshFromOffice = obj["refresh_token"]?.Value<string>();
                        break;
                    }

                case "licenseuserregister":
                    {
                        string regionId = Settings.LicenseRegionId;
                        string custId = Settings.LicenseCustomerId;
                        string userId = Settings.LicenseUserId;
                        string userInfo = Settings.LicenseUserInfo;
                        string version = "4.0.14";
                        // The login-only mode is passed as an empty nullable, and Product may also
                        // be null when the command omits it.
                        bool? loginOnlyMode = new bool?();
                        int? product = command.Product;

                        await Licensing.RegisterUserIO(regionId, custId, userId, userInfo, version, loginOnlyMode, product);
                        break;
                    }

                case "licenseuseractive":
                    {
                        string regionId = Settings.LicenseRegionId;
                        string custId = Settings.LicenseCustomerId;
                        string userId = Settings.LicenseUserId;
                        string userInfo = Settings.LicenseUserInfo;
                        string version = "4.0.14";
                        // Uses the same stored license identifiers as registration but checks the
                        // existing key instead of registering.
                        int? product = command.Product;

                        await Licensing.CheckLicenseKeyIO(regionId, custId, userId, userInfo, version, product);
                        break;
                    }

                case "licensecheck":
                    // The license-window-closed handler runs on the UI thread before the license
                    // is rechecked. The tray menu's "syncnow" item is then enabled or disabled to
                    // match the new license state.
                    System.Windows.Application.Current.Dispatcher.Invoke(OnLicenseWindowClosed);
                    await CheckLicense();
                    var syncNowItem = _tray?.ContextMenuStrip?.Items?["syncnow"] as ToolStripMenuItem;
                    if (syncNowItem != null)
                        syncNowItem.Enabled = Settings.IsLicensed;
                    break;

                case "licensedeactivate":
                    // Deactivation runs only once; later requests are ignored once
                    // Settings.Deactivated is set.
                    if (!Settings.Deactivated)
                        System.Windows.Application.Current.Dispatcher.Invoke(OnDeactivateProduct);

                    break;

                case "archiveemail":
                    if (!Settings.IsLicensed)
                        throw new Exception("Unlicensed.");

                    if (!Settings.IsConfigured || _crm == null)
                        throw new Exception("Application not initialized");

                    // The "as JArray" casts turn a missing or non-array Related or Archived value
                    // into null instead of throwing.
                    var archiveEmailResult = await _sync.ArchiveEmail(
                        (string)command.Id,
                        (string)command.Mailbox,
                        (command.Related as JArray)?.ToObject<RecordRef[]>(),
                        (command.Archived as JArray)?.ToObject<RecordRef[]>(),
                        (string)command.Subject,
                        (bool?)command.ArchiveAsDoc,
                        (bool?)command.ArchiveAttsAsDocs);

                    return new
                    {
                        result = archiveEmailResult
                    };

                case "log":
                    try
                    {
                        // Any failure here, such as a missing Level or a bad conversion, is
                        // swallowed, so a log request never fails the caller. For example, Level
                        // 2, Message "x" and Data {"a":1} write an Information event "Outlook:x -
                        // {"a":1}".
                        LogEventLevel level = (LogEventLevel)(int)command.Level;
                        string msg = command.Message;
                        string data = (command.Data as JToken)?.ToString(Newtonsoft.Json.Formatting.None);

                        Serilog.Log.Write(level, $"Outlook:{msg}" + (!String.IsNullOrEmpty(data) ? $" - {data}" : String.Empty));
                    }
                    catch { }

                    break;

                case "viewlogs":
                    try
                    {
                        // The log folder path is turned into a file URI and opened by the shell,
                        // and errors are ignored.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(Config.LogsFolderPath).ToString()) { UseShellExecute = true });
                    }
                    catch { }

                    break;

                case "upgrade":
                    {
                        if (!Settings.IsLicensed)
                            throw new Exception("Unlicensed.");

                        if (String.IsNullOrEmpty(Settings.PendingUpgradeVersion) || String.IsNullOrEmpty(Settings.PendingUpgradeDownloadUrl))
                            throw new Exception("Your version Implicit for Outlook is up to date");

                        // Invoke returns the Task from StartUpgrade, and awaiting it keeps the
                        // command pending until that upgrade task completes.
                        await System.Windows.Application.Current.Dispatcher.Invoke(() => StartUpgrade(Settings.PendingUpgradeVersion, Settings.PendingUpgradeDownloadUrl));
                        break;
                    }

                case "test":
                    bool officeUserMismatch = false;

                    // Each test call also serves as a heartbeat, recording when the add-in was
                    // last active.
                    Settings.AddinUserLastActive = DateTime.UtcNow;

                    string officeUser = command?.OfficeUser;

                    if (Settings.IsConfigured && !String.IsNullOrEmpty(officeUser))
                    {
                        // A mismatch can only be flagged when the office session knows an email or
                        // at least one alias. Otherwise there is nothing to compare and the flag
                        // stays false.
                        if (!String.IsNullOrEmpty(_office?.UserSession?.UserEmail) || (_office?.UserSession?.Aliases?.Any()).GetValueOrDefault())
                        {
                            if (String.Compare(officeUser, _office?.UserSession?.UserEmail, true) != 0 && !(_office?.UserSession?.Aliases?.Any(x => String.Compare(officeUser, x, true) == 0)).GetValueOrDefault())
                            {
                                Log.Error($"TrayAppContext:Command:test - office users mismatch. {officeUser} not matching {_office?.UserSession?.UserEmail}, {String.Join(", ", _office?.UserSession?.Aliases ?? new string[] { })}");
                                officeUserMismatch = true;
                            }
                        }
                    }

                    return new
                    {
                        result = true,
                        appVer = Globals.APPVER,
                        upgradeVer = (!Settings.UpgradesDontNotifyUsers ? Settings.PendingUpgradeVersion : null),
                        isLicensed = Settings.IsLicensed,
                        licenseError = Settings.LicenseError,
                        isConfigured = Settings.IsConfigured,
                        hasConfigErrors = Settings.HasConfigErrors,
                        officeUserMismatch = officeUserMismatch,
                        deactivated = Settings.Deactivated,
                        config365Ts = Settings.Config365Timestamp.ToString()
                    };

                default:
                    throw new Exception("Not supported");
            }

            // Reached by every case that breaks out of the switch instead of returning.
            return null;
        }
    }
}
