using System.IO;
using Serilog;

namespace FrontEnd.Core.Logging;

/// <summary>
/// Serilog set-up: a daily file under Config.LogsFolderPath.
/// </summary>
public static class Logs
{
	public static void Init(string fileName)
	{
		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Debug()
			.WriteTo.File(Path.Combine(Config.LogsFolderPath, $"{fileName}-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
			.CreateLogger();
	}
}
