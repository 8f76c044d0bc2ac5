using System;
using System.IO;
using System.Runtime.CompilerServices;
using FrontEnd.Core;
using FrontEnd.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontEnd.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ on the port of the shipped servers.json, with the settings of a set-up tray.
/// </summary>
public abstract class StandIns : IDisposable
{
	/// <summary>
	/// Runs once when the test assembly loads, before any test class is constructed, pointing
	/// XDG_DATA_HOME at a new temporary folder.
	/// </summary>
	[ModuleInitializer]
	internal static void IsolateSettings() =>
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("frontend-tests").FullName);

	/// <summary>
	/// Every instance gets its own empty updates folder.
	/// </summary>
	protected readonly string UpdatesFolder = Directory.CreateTempSubdirectory("frontend-updates").FullName;
	private readonly StubServer _server;

	protected StandIns()
	{
		_server = StubServer.Start(new Uri(Globals.API_SERVER).Port, Path.Combine(AppContext.BaseDirectory, "data.json"), UpdatesFolder);
		Config.Settings.CrmUrlFromOffice = $"{Globals.API_SERVER}/crm";
		Config.Settings.CrmRefreshFromOffice = "refresh-demo";
		Config.Settings.OfficeUsername = "user@example.com";
		Config.Settings.EulaAgreed = true;
		Config.Settings.AdminConfigPrev = null;
		// Settings persist between tests, so these values are reset every time in case an earlier
		// test changed them.
		Config.Settings.Deactivated = false;
	}

	public void Dispose() => _server.Dispose();
}
