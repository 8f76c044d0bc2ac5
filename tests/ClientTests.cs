using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FrontEnd.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FrontEnd.Tests;

public class ClientTests : StandIns
{
	[Fact]
	public void LoginGivesTheSessionOfTheRefreshToken()
	{
		// Logs in with the refresh token "refresh-demo", which the seed data maps to user u1.
		var crm = Crm.Crm.Load();
		crm.Login();

		Assert.Equal("u1", crm.UserSession!.UserId);
		Assert.Equal("t1", crm.UserSession.TeamId);
	}

	[Fact]
	public void LoginWithAnUnknownRefreshTokenFails()
	{
		Config.Settings.CrmRefreshFromOffice = "stolen";

		Assert.Throws<HttpRequestException>(() => Crm.Crm.Load().Login());
	}

	[Fact]
	public void ApiReturnsTheRecordsAndReportsServerErrors()
	{
		var api = Crm.Crm.Load().CrmApi;

		var mine = (JArray)api.Api("Appointments", HttpMethod.Get, new Dictionary<string, string> { ["assigned_user_id"] = "u1" })!;
		var created = api.Api("Contacts", HttpMethod.Post, null, JObject.Parse("{\"name\":\"New Contact\"}"))!;
		var read = api.Api($"Contacts/{created["id"]}", HttpMethod.Get)!;
		var error = Assert.Throws<HttpRequestException>(() => api.Api("Contacts/nobody", HttpMethod.Get));

		Assert.Equal(new[] { "m1", "m2" }, mine.Select(a => (string)a["id"]!));
		Assert.Equal("New Contact", (string?)read["name"]);
		Assert.Contains("404", error.Message);
	}

	[Fact]
	public async Task OfficeSessionHasTheMailboxAddressAndAliases()
	{
		var office = Office.Office.Load();
		var changed = 0;
		// Counts the notifications, so the test can check that Login fires Changed exactly once.
		office.Changed += (o, e) => changed++;

		await office.Login();

		Assert.Equal("user@example.com", office.UserSession!.UserEmail);
		Assert.Equal(new[] { "demo@example.com" }, office.UserSession.Aliases);
		Assert.Equal(1, changed);
	}
}
