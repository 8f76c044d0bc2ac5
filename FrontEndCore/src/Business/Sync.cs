/*
 * Runs background sync between the CRM and Office. StartSync starts at most one task at a time.
 * That task copies the user's CRM appointments into Office events and reports the count in Status;
 * StopSync cancels it. Each event carries the CRM id in a custom property, so later runs update it
 * instead of duplicating it. ArchiveEmail files one mail into CRM records and keeps the list of
 * records it was filed in as a property on the mail. ArchiveEmails applies the matching rules to
 * every listed mail through ArchiveEmail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FrontEnd.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// Copies the CRM user's appointments to the Office calendar and files mails into CRM records.
/// </summary>
public class Sync : ViewModel
{
	/// <summary>
	/// Event property holding the CRM appointment id; it links each Office event back to its
	/// appointment.
	/// </summary>
	private const string AppointmentProperty = "CrmAppointmentId";
	/// <summary>
	/// Mail property holding a JSON list of the records the mail has already been filed in.
	/// </summary>
	private const string ArchivedProperty = "ArchivedRecords";

	private readonly Action<bool> _started;
	private readonly CancellationToken _exitToken;
	private CancellationTokenSource? _cancel;
	private bool _syncing;
	private string? _autoSyncIn;
	private string? _status;

	public Sync(Crm.Crm crm, Office.Office office, Action<bool> started, CancellationToken exitToken)
	{
		this.Crm = crm;
		this.Office = office;
		_started = started;
		_exitToken = exitToken;
		this.SyncCommand = new Command(() => StartSync());
		this.StopCommand = new Command(StopSync);
	}

	public Crm.Crm Crm { get; }
	public Office.Office Office { get; }
	public bool Syncing { get => _syncing; private set => Set(ref _syncing, value); }
	public string? AutoSyncIn { get => _autoSyncIn; set => Set(ref _autoSyncIn, value); }
	public string? Status { get => _status; private set => Set(ref _status, value); }
	public Command SyncCommand { get; }
	public Command StopCommand { get; }

	/// <summary>
	/// Starts one sync task, unless one is running.
	/// </summary>
	public Task StartSync()
	{
		// The check and the setting of Syncing happen together under the lock, so two calls at the
		// same time start only one task.
		lock (_started)
		{
			if (this.Syncing)
			{
				return Task.CompletedTask;
			}
			this.Syncing = true;
			// Linked to the exit token, so both StopSync and app shutdown cancel the sync.
			_cancel = CancellationTokenSource.CreateLinkedTokenSource(_exitToken);
		}
		_started(true);
		var ct = _cancel.Token;
		// The finally block clears Syncing and reports false on success, failure and cancellation
		// alike. A cancellation is caught as an exception and shown as a failure.
		return Task.Run(async () =>
		{
			try
			{
				var count = await SyncAppointments(ct);
				// Set only after a complete run.
				Settings.IsSynced = true;
				this.Status = $"{count} appointments synchronised at {DateTime.Now:t}";
			}
			catch (Exception e)
			{
				Log.Error(e, $"{nameof(Sync)}:{nameof(StartSync)}");
				this.Status = $"Synchronisation failed: {e.Message}";
			}
			finally
			{
				this.Syncing = false;
				_started(false);
			}
		});
	}

	/// <summary>
	/// Does nothing when no sync has ever started.
	/// </summary>
	public void StopSync() => _cancel?.Cancel();

	/// <summary>
	/// An empty property name tells bindings that every property may have changed.
	/// </summary>
	public void Refresh() => OnPropertyChanged(string.Empty);

	private async Task<int> SyncAppointments(CancellationToken ct)
	{
		if (this.Crm.UserSession == null)
		{
			this.Crm.Login();
		}
		// Only the appointments assigned to the signed-in CRM user are listed.
		var appointments = (JArray)this.Crm.CrmApi.Api("Appointments", HttpMethod.Get, new Dictionary<string, string> { ["assigned_user_id"] = this.Crm.UserSession!.UserId })!;
		// Events are listed once, before the loop, and each appointment is matched in memory.
		var events = await this.Office.List(null, "events", ct);
		foreach (var appointment in appointments)
		{
			ct.ThrowIfCancellationRequested();
			var crmId = (string)appointment["id"]!;
			var item = new JObject
			{
				["subject"] = appointment["name"],
				["start"] = appointment["date_start"],
				["end"] = appointment["date_end"],
				["body"] = appointment["description"],
				["properties"] = new JObject { [AppointmentProperty] = crmId },
			};
			// Matching on the stored CRM id makes repeated runs update events rather than create
			// new ones.
			var existing = events.FirstOrDefault(e => (string?)e["properties"]?[AppointmentProperty] == crmId);
			if (existing == null)
			{
				await this.Office.Create(null, "events", item, ct);
			}
			else
			{
				await this.Office.Update(null, "events", (string)existing["id"]!, item, ct);
			}
		}
		// Counts every appointment processed, both created and updated events.
		return appointments.Count;
	}

	public async Task<Dictionary<string, JToken?>> GetEmailExtendedProperties(string id, string? mailbox, string[]? names, CancellationToken ct) =>
		Properties(await this.Office.Get(mailbox, "messages", id, ct), names);

	public async Task<Dictionary<string, JToken?>> GetMeetingExtendedProperties(string id, string[]? names, CancellationToken ct) =>
		Properties(await this.Office.Get(null, "events", id, ct), names);

	private static Dictionary<string, JToken?> Properties(JObject item, string[]? names)
	{
		var properties = item["properties"] as JObject ?? new JObject();
		// With no names, every stored property is returned. A requested name that is absent maps
		// to null, so names ["A"] over {B:1} give {A:null}.
		return (names ?? properties.Properties().Select(p => p.Name).ToArray()).ToDictionary(n => n, n => properties[n]);
	}

	/// <summary>
	/// Files a mail into each related record it is not yet filed in, records them on the mail and returns all its records.
	/// </summary>
	public async Task<RecordRef[]> ArchiveEmail(string id, string? mailbox, RecordRef[]? related, RecordRef[]? archived, string? subject, bool? archiveAsDoc, bool? archiveAttsAsDocs)
	{
		var mail = await this.Office.Get(mailbox, "messages", id);
		var recorded = (string?)mail["properties"]?[ArchivedProperty];
		// Merges the records already stored on the mail with those the caller reports, and drops
		// duplicates by module and id.
		var done = (recorded == null ? new List<RecordRef>() : JsonConvert.DeserializeObject<List<RecordRef>>(recorded)!)
			.Concat(archived ?? []).DistinctBy(r => (r.Module, r.Id)).ToList();
		var name = subject ?? (string?)mail["subject"];
		// Because the filter runs lazily against the growing done list, a record repeated in
		// related is filed only once.
		foreach (var record in (related ?? []).Where(r => !done.Any(d => d.Module == r.Module && d.Id == r.Id)))
		{
			if (archiveAsDoc == true)
			{
				// Stores the mail body as a UTF-8 text document, base64-encoded, named after the
				// subject plus ".txt".
				this.Crm.CrmApi.Api("Documents", HttpMethod.Post, null, new { parent_type = record.Module, parent_id = record.Id, name = $"{name}.txt", content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((string?)mail["body"] ?? "")) });
			}
			else
			{
				this.Crm.CrmApi.Api("Emails", HttpMethod.Post, null, new { parent_type = record.Module, parent_id = record.Id, name, from = mail["from"], to = mail["to"], description = mail["body"], office_id = id });
			}
			if (archiveAttsAsDocs == true)
			{
				foreach (var attachment in mail["attachments"] ?? new JArray())
				{
					this.Crm.CrmApi.Api("Documents", HttpMethod.Post, null, new { parent_type = record.Module, parent_id = record.Id, name = attachment["name"], content = attachment["content"] });
				}
			}
			// Added even when no attachment was filed, so the next call skips this record.
			done.Add(record);
		}
		// Writes the whole list back to the mail, so it also keeps the records that the caller
		// passed in as archived.
		await this.Office.Update(mailbox, "messages", id, new JObject { ["properties"] = new JObject { [ArchivedProperty] = JsonConvert.SerializeObject(done) } });
		return done.ToArray();
	}

	/// <summary>
	/// Files the mails that an active rule matches into the rule's records.
	/// </summary>
	public async Task ArchiveEmails()
	{
		// Returns early, before any Office sign-in, when no rule files mails into records.
		var rules = FrontEnd.Business.Rules.Load(this.Crm).Where(r => r.ArchiveToRecords).ToList();
		if (rules.Count == 0)
		{
			return;
		}
		if (this.Office.UserSession == null)
		{
			await this.Office.Login();
		}
		// A mail is treated as outgoing when its sender is the user's address or one of its
		// aliases, compared without case.
		var own = (this.Office.UserSession!.Aliases ?? []).Append(this.Office.UserSession.UserEmail);
		foreach (var mail in await this.Office.List(null, "messages"))
		{
			var from = (string?)mail["from"];
			var outgoing = own.Contains(from, StringComparer.OrdinalIgnoreCase);
			var to = mail["to"]?.ToObject<string[]>() ?? [];
			foreach (var rule in rules.Where(r => r.Matches(outgoing, from, to)))
			{
				// Each matching rule files the mail. Records already stored on the mail are
				// skipped, so running this again does not file the mail twice.
				await ArchiveEmail((string)mail["id"]!, null, rule.Records.Select(r => new RecordRef(r.Module!, r.Id!, r.Name)).ToArray(), null, (string?)mail["subject"], false, false);
			}
		}
	}
}
