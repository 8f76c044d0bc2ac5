/*
 * Handles activation requests passed in as text and runs the matching tray action. The text is
 * deserialized through a memory stream, a string property named Current is read from the result by
 * reflection, and that string is parsed as a JSON command whose Action picks the branch. Sync
 * requests run on the WPF dispatcher, rule requests build a log-email rule for one CRM record, and
 * upgrade requests use the pending upgrade stored in settings. The remaining handlers close or
 * deactivate the license window and compare user names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using FrontEnd.Business;
using FrontEnd.Business.Rule;
using FrontEnd.Core;
using static FrontEnd.Core.Config;

#nullable enable

namespace FrontEnd.Tray;

partial class TrayAppContext : ApplicationContext
{
    public async Task HandleUriActivation(string uriActivation)
    {
        RuleAction action;

        using var stream = new MemoryStream();

        var writer = new StreamWriter(stream);

        await writer.WriteAsync(uriActivation);

        // Flushing pushes the buffered text into the stream, and rewinding Position to zero lets
        // deserialization read it from the start.
        await writer.FlushAsync();

        stream.Position = 0;

        var result     = await stream.DeserializeAsync<object>();
        // Reflection yields null when the result is null, has no Current property, or that
        // property is not a string, and the method then returns without acting.
        var currentUri = result?.GetType().GetProperty("Current")?.GetValue(result) as string;
        if (string.IsNullOrEmpty(currentUri))
            return;

        var command = currentUri.DeserializeJson();
        if (command.Action == "SyncNow")
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A recorded tray error sends the user to configuration instead of the sync
                // window.
                if (_trayError == null)
                {
                    OnSyncNow(null, null);

                    // Only an AutoStart that is exactly true starts syncing, so null or false just
                    // opens the window.
                    if ((bool?)command?.AutoStart is true)
                        SyncNow();
                }
                else
                {
                    OnConfigure(null, null);
                }
            });
        }
        else if (command.Action == "CreateContactRule" ||
                 command.Action == "CreateLeadRule"    ||
                 command.Action == "CreateAccountRule")
        {
            // The name follows the module, so "Leads" gives "new lead rule" and an unknown module
            // gives "new rule". Received sets the direction: received mail puts the address in
            // FromEmails and sets Incoming, otherwise it goes in ToEmails and sets Outgoing.
            action = new RuleAction
                     {
                         Name = "new " +
                                ((string)command.Module == "Contacts"
                                     ? "contact "
                                     : (string)command.Module == "Leads"
                                         ? "lead "
                                         : (string)command.Module == "Accounts"
                                             ? "account "
                                             : "") +
                                "rule",
                         Type = RuleActionType.LogEmail,

                         ArchiveToRecords = true,

                         Records = new List<RuleAction.RecordInfo>
                                   {
                                       new()
                                       {
                                           Module     = (string)command.Module,
                                           ModuleName = (string)command.ModuleName,
                                           Id         = (string)command.RecordId,
                                           Name       = (string)command.RecordName
                                       }
                                   },

                         TeamId = _sync.Crm.UserSession.TeamId,
                         UserId = _sync.Crm.UserSession.UserId,

                         FromEmails = (bool)command.Received ? (string)command.EmailAddress : "",
                         Incoming   = (bool)command.Received,
                         Outgoing   = !(bool)command.Received,
                         Active     = true,

                         ToEmails = (bool)command.Received ? "" : (string)command.EmailAddress
                     };

            OnCreateRule(action);
        }
        else if (command.Action == "UpdateApp")
        {
            // Version and download URL come from stored settings, not from the command.
            await StartUpgrade(
                Settings.PendingUpgradeVersion,
                Settings.PendingUpgradeDownloadUrl);
        }
    }

    void OnLicenseWindowClosed()
    {
        HideLicenseWindow();
    }

    void OnDeactivateProduct()
    {
        HideLicenseWindow();

        new License(_crm, _office, null, RestartApp)
        {
            // The null-conditional call skips the action when there is no dispatcher.
            InvokeOnUI = action => System.Windows.Application.Current.Dispatcher?.Invoke(action)
        }.DeactivateProductCommand.Execute(null);
    }

    static bool IsSameOfficeUser(string officeUser, string alias)
    {
        // Passing true ignores case, so "User" and "user" match.
        return string.Compare(officeUser, alias, true) == 0;
    }
}
