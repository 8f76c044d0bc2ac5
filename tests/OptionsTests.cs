using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FrontEnd.Business;
using FrontEnd.Core;
using Xunit;

namespace FrontEnd.Tests;

public class OptionsTests : StandIns
{
	[Fact]
	public void APublishedConfigurationLoadsOnceAndReachesTheAddin()
	{
		var crm = Crm.Crm.Load();
		// Clearing the stored copy makes the first load report a change and the second report
		// none.
		Config.Settings.Config365 = null;

		Assert.True(Options.LoadPublishedConfig(crm, null, false));
		Assert.False(Options.LoadPublishedConfig(crm, null, false));
		Options.Update365Config(crm, null);
		crm.CrmApi.Api("Config/published", System.Net.Http.HttpMethod.Put, null, new { Timestamp = 2, MailDomains = "example.net" });

		Assert.True(Options.LoadPublishedConfig(crm, null, false));
		Assert.Equal("example.com", (string?)Config.Settings.Config365!["mailDomains"]);
		Assert.Equal(1, Config.Settings.Config365Timestamp);
		Assert.Equal("example.net", Config.Settings.MailDomains);
	}

	[Fact]
	public async Task ResetLeavesTheTrayUnconfigured()
	{
		var restarted = false;
		var options = new Options(null, null, () => false, null) { RestartApp = () => restarted = true };
		// StandIns stored an agreed EULA and an Office user name, so the tray starts configured.
		Assert.True(Config.Settings.IsConfigured);

		await options.ResetCommand.ExecuteAsync();

		Assert.False(Config.Settings.IsConfigured);
		// The test expects reset to clear the CRM URL or refresh token, which sets
		// HasConfigErrors.
		Assert.True(Config.Settings.HasConfigErrors);
		Assert.True(restarted);
	}

	[Fact]
	public async Task UpgradeDownloadsTheNewestSetupFile()
	{
		File.WriteAllText(Path.Combine(UpdatesFolder, "FrontEndSetup-4.2.2.exe"), "old");
		File.WriteAllText(Path.Combine(UpdatesFolder, "FrontEndSetup-4.10.0.exe"), "newest");
		var xml = new System.Xml.XmlDocument();
		xml.LoadXml(await new System.Net.Http.HttpClient().GetStringAsync($"{Globals.API_SERVER}/update?p=14&v=4.0.14"));

		var upgrade = new Upgrade(xml.DocumentElement!["new_version"]!.InnerText, xml.DocumentElement["download_url"]!.InnerText, new CancellationTokenSource());
		var path = await upgrade.Start();

		Assert.Equal("4.10.0", upgrade.Version);
		Assert.Equal("newest", File.ReadAllText(path));
		Assert.Equal(100, upgrade.Progress);
	}
}
