/*
 * Checks the settings file round trip, the rules of IsLicensed, quiet deletion of missing values,
 * and the shape of command responses.
 */
using System;
using System.IO;
using FrontEnd.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Tests;

public class CoreTests
{
	private static UserSettings NewSettings(out string path)
	{
		// Each call gets its own temporary folder, so tests never share a settings file.
		path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
		return new UserSettings(path);
	}

	[Fact]
	public void SettingsSurviveAReload()
	{
		var settings = NewSettings(out var path);
		settings.SyncIntervalMins = 7;
		settings.LicenseProductTypes = new[] { ProductType.Office365 };
		settings.SetLongValue("CheckForUpgrade", 42);

		// No explicit save is needed, because each setter has already written the file.
		var reloaded = new UserSettings(path);

		Assert.Equal(7, reloaded.SyncIntervalMins);
		Assert.Equal(new[] { ProductType.Office365 }, reloaded.LicenseProductTypes);
		Assert.Equal(42, reloaded.GetLongValue("CheckForUpgrade"));
	}

	[Theory]
	[InlineData("no key")]
	[InlineData("licence error")]
	[InlineData("expired")]
	[InlineData("deactivated")]
	[InlineData("never checked")]
	public void NotLicensedWithoutAnAcceptedValidLicence(string fault)
	{
		var settings = NewSettings(out _);
		settings.LicenseKey = "EU-1234";
		settings.LicenseExpires = DateTime.Now.AddDays(30);
		// A key plus a future expiry is the licensed baseline, and each case then breaks one
		// condition.
		Assert.True(settings.IsLicensed);

		switch (fault)
		{
			case "no key": settings.LicenseKey = null; break;
			case "licence error": settings.LicenseError = 4; break;
			case "expired": settings.LicenseExpires = DateTime.Now.AddDays(-1); break;
			case "deactivated": settings.Deactivated = true; break;
			// A null expiry makes the lifted comparison null > Now false, so a licence that was
			// never checked is not licensed.
			case "never checked": settings.LicenseExpires = null; break;
		}

		Assert.False(settings.IsLicensed);
	}

	[Fact]
	public void DeletingAMissingValueIsQuiet()
	{
		var settings = NewSettings(out _);
		// The default throwOnMissingValue is false, so a missing name returns without an exception
		// or a write.
		settings.DeleteValue("CheckForUpgrade");
		settings.DeleteValue("CheckForUpgradePrompt", false);

		Assert.Null(settings.GetLongValue("CheckForUpgrade"));
		// An absent name gives back the supplied default, here true.
		Assert.True(settings.GetBoolValue("EnableAutoUpdate", true));
	}

	[Fact]
	public void CommandResponsesCarryResultOrError()
	{
		// The test expects each response to carry either result or error, with the other one set
		// to JSON null.
		var ok = JObject.Parse(ImplicitCommand.CreateCommandResponse(new { saved = true }));
		var failed = JObject.Parse(ImplicitCommand.CreateCommandResponse(new ErrorResult<string>("Unlicensed.")));

		Assert.True((bool)ok["result"]!["saved"]!);
		Assert.Equal(JTokenType.Null, ok["error"]!.Type);
		Assert.Equal("Unlicensed.", (string?)failed["error"]);
		Assert.Equal(JTokenType.Null, failed["result"]!.Type);
	}
}
