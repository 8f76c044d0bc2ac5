using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using FrontEnd.Core.Logging;
using Serilog;

namespace FrontEnd.Tray;

/// <summary>
/// The tray's start: logging, the WPF application for the windows, the exit event of the restart helper and the tray context.
/// </summary>
internal static class TrayProgram
{
	private static CancellationTokenSource _exitTokenSource;
	private static TrayAppContext _context;

	public static bool AppArgAutorun { get; private set; }

	public static void Main(string[] args)
	{
		Logs.Init("tray");
		Log.Information($"{nameof(TrayProgram)}:{nameof(Main)} - start {string.Join(" ", args)}");

		AppArgAutorun = args.Any(a => string.Compare(a, "autorun", true) == 0);

		// the windows are WPF: Application.Current.Dispatcher runs on this thread
		var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

		_exitTokenSource = new CancellationTokenSource();

		// the restart helper (Ifo.TrayManager) sets this event to end the tray cleanly
		string userSid = WindowsIdentity.GetCurrent().User?.Value;
		using var exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Global\FrontEndTrayExitEvent_{userSid}{Environment.ProcessId}");
		var exitWait = ThreadPool.RegisterWaitForSingleObject(exitEvent, (state, timedOut) => SendExit(true), null, Timeout.Infinite, true);

		try
		{
			_context = new TrayAppContext(_exitTokenSource);
			System.Windows.Forms.Application.Run(_context);
		}
		catch (Exception e)
		{
			Log.Fatal(e, $"{nameof(TrayProgram)}:{nameof(Main)}");
		}
		finally
		{
			exitWait.Unregister(null);
			app.Shutdown();
			Log.Information($"{nameof(TrayProgram)}:{nameof(Main)} - end");
			Log.CloseAndFlush();
		}
	}

	/// <summary>
	/// Cancels the tray's work and ends its context on the UI thread; with wait, returns once it has ended.
	/// </summary>
	public static void SendExit(bool wait)
	{
		_exitTokenSource?.Cancel();

		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher == null || _context == null)
		{
			return;
		}
		if (wait)
		{
			dispatcher.Invoke(_context.ExitThread);
		}
		else
		{
			dispatcher.BeginInvoke(_context.ExitThread);
		}
	}
}
