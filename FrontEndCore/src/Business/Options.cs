using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// The Options window (sync settings, licence, reset) and the CRM's published configuration.
/// </summary>
public class Options : ViewModel
{
	private bool _syncAuto = Settings.SyncAuto;
	private int _syncIntervalMins = Settings.SyncIntervalMins;
	private int _syncIntervalEmailsMins = Settings.SyncIntervalEmailsMins;

	public Options(Crm.Crm? crm, Office.Office? office, Func<bool> showLicense, string? tabName)
	{
		this.TabName = tabName;
		this.SaveCommand = new Command(() =>
		{
			Settings.SyncAuto = SyncAuto;
			Settings.SyncIntervalMins = SyncIntervalMins;
			Settings.SyncIntervalEmailsMins = SyncIntervalEmailsMins;
			this.DialogResult = true;
		});
		this.ShowLicenseCommand = new Command(() => showLicense());
		this.ResetCommand = new Command(async () =>
		{
			await ResetConfig(crm, office);
			this.RestartApp?.Invoke();
		});
	}

	public string? TabName { get; }
	public Action? RestartApp { get; set; }
	public bool SyncAuto { get => _syncAuto; set => Set(ref _syncAuto, value); }
	public int SyncIntervalMins { get => _syncIntervalMins; set => Set(ref _syncIntervalMins, value); }
	public int SyncIntervalEmailsMins { get => _syncIntervalEmailsMins; set => Set(ref _syncIntervalEmailsMins, value); }
	public Command SaveCommand { get; }
	public Command ShowLicenseCommand { get; }
	public Command ResetCommand { get; }

	/// <summary>
	/// Forgets the set-up, so that the next start runs the welcome again.
	/// </summary>
	public static Task ResetConfig(Crm.Crm? crm, Office.Office? office)
	{
		Settings.EulaAgreed = false;
		Settings.OfficeUsername = null;
		Settings.CrmUrlFromOffice = null;
		Settings.CrmRefreshFromOffice = null;
		Settings.AdminConfigPrev = null;
		Settings.IsSynced = false;
		return Task.CompletedTask;
	}

	/// <summary>
	/// Reads the CRM's published configuration; true when it is newer than the stored one (or forced), which is then stored and applied.
	/// </summary>
	public static bool LoadPublishedConfig(Crm.Crm? crm, Office.Office? office, bool force)
	{
		if (crm?.CrmApi.Api("Config/published", HttpMethod.Get) is not JObject config)
		{
			return false;
		}
		var previous = StoredPublishedConfig();
		if (!force && (long?)previous?["Timestamp"] >= (long?)config["Timestamp"])
		{
			return false;
		}
		Settings.AdminConfigPrev = config.ToString(Formatting.None);
		Settings.MailDomains = (string?)config["MailDomains"];
		Settings.EmailRulesDenyUsers = (bool?)config["EmailRulesDenyUsers"] ?? false;
		Settings.UpgradesDontNotifyUsers = (bool?)config["UpgradesDontNotifyUsers"] ?? false;
		Settings.AIEndpoint = (string?)config["AIEndpoint"];
		Settings.AIModel = (string?)config["AIModel"];
		Settings.AIKey = (string?)config["AIKey"];
		return true;
	}

	/// <summary>
	/// The configuration that the Outlook add-in reads (getconfig), with its timestamp (test).
	/// </summary>
	public static void Update365Config(Crm.Crm? crm, Office.Office? office)
	{
		var published = StoredPublishedConfig();
		var config = published?["Config365"] as JObject ?? new JObject();
		config["crmUrl"] = crm?.Url;
		config["mailDomains"] = Settings.MailDomains;
		Settings.Config365 = config;
		Settings.Config365Timestamp = (long?)published?["Timestamp"] ?? 0;
	}

	private static JObject? StoredPublishedConfig() => string.IsNullOrEmpty(Settings.AdminConfigPrev) ? null : JObject.Parse(Settings.AdminConfigPrev);
}
