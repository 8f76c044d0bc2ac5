using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FrontEnd.Business;
using FrontEnd.Business.Rule;
using FrontEnd.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Tests;

public class SyncTests : StandIns
{
	/// <summary>
	/// Collects every value Sync passes to its callback; the tests expect one true then one false
	/// for each StartSync call.
	/// </summary>
	private readonly List<bool> _started = new();
	private readonly Sync _sync;

	public SyncTests()
	{
		_sync = new Sync(Crm.Crm.Load(), Office.Office.Load(), _started.Add, CancellationToken.None);
	}

	private JArray Filed(string module) => (JArray)_sync.Crm.CrmApi.Api(module, HttpMethod.Get)!;

	[Fact]
	public async Task ASecondSyncUpdatesRatherThanRepeats()
	{
		Config.Settings.IsSynced = false;

		await _sync.StartSync();
		var first = await _sync.Office.List(null, "events");
		// The second sync runs over the same data, so a count of 2 shows the events were updated,
		// not added again.
		await _sync.StartSync();
		var second = await _sync.Office.List(null, "events");

		Assert.Equal(new[] { "Annual review", "Call Example Ltd" }, first.Select(e => (string)e["subject"]!).Order());
		Assert.Equal(2, second.Count);
		Assert.Equal(new[] { true, false, true, false }, _started);
		Assert.True(Config.Settings.IsSynced);
	}

	[Fact]
	public async Task AFailedSyncReportsAndEnds()
	{
		// Set before building a separate Sync so that instance sees it; StartSync is expected to
		// report the failure in Status rather than throw.
		Config.Settings.CrmRefreshFromOffice = "stolen";
		var sync = new Sync(Crm.Crm.Load(), Office.Office.Load(), _started.Add, CancellationToken.None);

		await sync.StartSync();

		Assert.StartsWith("Synchronisation failed", sync.Status);
		Assert.False(sync.Syncing);
		Assert.Equal(new[] { true, false }, _started);
	}

	[Fact]
	public async Task AMailIsFiledOnceIntoEachRecord()
	{
		var jane = new RecordRef("Contacts", "c1", "Jane Doe");
		var account = new RecordRef("Accounts", "a1", "Example Ltd");

		var first = await _sync.ArchiveEmail("e1", null, new[] { jane }, null, null, false, true);
		// Refiling e1 with one extra record must still leave a single Emails entry.
		var second = await _sync.ArchiveEmail("e1", null, new[] { jane, account }, null, "Filed again", true, false);
		var properties = await _sync.GetEmailExtendedProperties("e1", null, new[] { "ArchivedRecords" }, CancellationToken.None);

		Assert.Equal(new[] { jane }, first);
		Assert.Equal(new[] { jane, account }, second);
		Assert.Single(Filed("Emails"));
		Assert.Equal(new[] { "notes.txt", "Filed again.txt" }, Filed("Documents").Select(d => (string)d["name"]!));
		Assert.Contains("\"a1\"", (string?)properties["ArchivedRecords"]);
	}

	[Fact]
	public async Task RulesFileOnlyTheMailsTheyMatchInEachDirection()
	{
		var rules = new Rules(_sync.Crm, _sync.Office, null);
		rules.CreateRule(Rule("from jane", "c1", incoming: "jane@example.com"));
		rules.CreateRule(Rule("to jane", "a1", outgoing: "jane@example.com"));
		// The inactive rule must file nothing, yet all three rules are still stored.
		rules.CreateRule(Rule("inactive", "c1", incoming: "news@example.org", active: false));

		await _sync.ArchiveEmails();

		var filed = Filed("Emails").Select(e => $"{e["office_id"]}>{e["parent_id"]}").Order();
		Assert.Equal(new[] { "e1>c1", "e2>a1" }, filed);
		Assert.Equal(3, new Rules(_sync.Crm, _sync.Office, null).Items.Count);
	}

	/// <summary>
	/// "c1" maps to Contacts and any other id to Accounts; each direction flag is set when its
	/// address is non-empty.
	/// </summary>
	private static RuleAction Rule(string name, string recordId, string incoming = "", string outgoing = "", bool active = true) => new()
	{
		Name = name,
		Type = RuleActionType.LogEmail,
		ArchiveToRecords = true,
		Records = new() { new() { Module = recordId == "c1" ? "Contacts" : "Accounts", Id = recordId } },
		TeamId = "t1",
		UserId = "u1",
		FromEmails = incoming,
		ToEmails = outgoing,
		Incoming = incoming != "",
		Outgoing = outgoing != "",
		Active = active,
	};
}
