using System.Threading.Tasks;
using FrontEnd.Business;
using FrontEnd.Core;
using FrontEnd.Stubs;
using Xunit;

namespace FrontEnd.Tests;

public class LicenceTests : StandIns
{
	[Fact]
	public async Task TheLicenceServerRefusesWithItsCode()
	{
		// The test expects the refusal's code to come back on the exception.
		var refusal = await Assert.ThrowsAsync<Licensing.InvalidLicenseException>(() => Licensing.CheckLicenseKeyIO("EU", "1234", "user@example.com", "info", Globals.APPVER));

		Assert.Equal(StubServer.LicenseRefusedCode, refusal.Code);
	}

	[Fact]
	public async Task ActivationShowsTheRefusalAndStaysUnlicensed()
	{
		var activated = false;
		var licence = new License(null, null, () => activated = true, () => { }) { LicenseKey = "EU-1234" };

		await licence.ActivateCommand.ExecuteAsync();

		// The refusal code is expected in the message and in LicenseError; a non-null LicenseError
		// alone makes IsLicensed false.
		Assert.Contains($"refused ({StubServer.LicenseRefusedCode})", licence.Message);
		Assert.Equal(StubServer.LicenseRefusedCode, Config.Settings.LicenseError);
		Assert.False(Config.Settings.IsLicensed);
		Assert.False(activated);
		// A null DialogResult means the licence window stays open after the refusal.
		Assert.Null(licence.DialogResult);
	}

	[Fact]
	public async Task DeactivationDeactivatesAndRestartsEvenWhenTheServerRefuses()
	{
		var restarted = false;
		// The test expects deactivation to be stored and the restart callback to run even though
		// the server refuses.
		await new License(null, null, null, () => restarted = true).DeactivateProductCommand.ExecuteAsync();

		Assert.True(Config.Settings.Deactivated);
		Assert.True(restarted);
	}
}
