/*
 * Runs a Windows tray application. The constructor builds the tray icons, starts a background
 * upgrade-check thread and creates three WinForms timers. The load timer's first tick calls Init,
 * which starts a local HTTP listener thread that answers JSON commands. Init then builds the Sync
 * object from saved settings, running a welcome wizard first when needed, and enables the sync and
 * email-archive timers. If Init fails, it shows an error icon and a Configure menu that runs Init
 * again. The Sync callback switches _lastSyncTime between null and a time and starts or stops the
 * icon animation. ExitThreadCore closes the listener, stops the upgrade thread and hides the icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using FrontEnd.Core;
using Serilog;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace FrontEnd.Tray;

internal partial class TrayAppContext : ApplicationContext
{
	private System.Windows.Forms.Timer _loadTimer;
	private CancellationToken _exitToken;
	/// <summary>
	/// Null while a sync is running, because the Sync callback in CreateSync sets it. Otherwise it
	/// holds the time the last sync finished. Starting at MinValue makes the first sync-timer tick
	/// with auto sync on start a sync at once.
	/// </summary>
	private DateTime? _lastSyncTime = DateTime.MinValue;
	/// <summary>
	/// Starting at MinValue makes the first sync-timer tick call CheckLicense.
	/// </summary>
	private DateTime? _lastLicCheckTime = DateTime.MinValue;
	private NotifyIcon _tray;
	private Icon _trayIcon;
	private string _trayError;
	private Icon _trayErrorIcon;
	private Icon _trayPausedIcon;
	private Icon _trayLoadingIcon;
	private Icon[] _trayAniIcons;
	private System.Threading.Thread _trayAniThread;
	private bool _trayAniThreadStop;
	private System.Windows.Forms.Timer _syncTimer;
	/// <summary>
	/// 720 minutes is 12 hours between license checks.
	/// </summary>
	private const int _licCheckIntervalMins = 720;
	/// <summary>
	/// A KeepAlive call is made once this time is more than 15 minutes old.
	/// </summary>
	private DateTime _crmSessionAliveCheckTime = DateTime.Now;
	private HttpListener _httpListener;
	private System.Threading.Thread _httpServerThread;
	private System.Threading.Thread _checkUpgradeThread;
	/// <summary>
	/// Auto-reset event that asks the upgrade thread for an immediate, manual check.
	/// </summary>
	private EventWaitHandle _checkUpgradeEvent;
	/// <summary>
	/// Manual-reset event: reset before each upgrade check runs and set when it completes.
	/// </summary>
	private EventWaitHandle _checkUpgradeDoneEvent;
	/// <summary>
	/// Cancelling this ends the upgrade thread's wait loop and is also passed to the update
	/// download.
	/// </summary>
	private CancellationTokenSource _checkUpgradeCancel;
	/// <summary>
	/// Re-entrancy guard for Init. Modal dialogs inside Init pump messages, so another Init call
	/// could arrive while one is running.
	/// </summary>
	private bool _configuring = false;
	private Crm.Crm _crm;
	private Office.Office _office;
	private Business.Sync _sync;
	private Window _syncWnd;
	private Window _optionsWnd;
	private Window _aboutWnd;
	private Window _licenseWnd;
	private System.Windows.Forms.Timer _emailArchiveTimer;
	/// <summary>
	/// Null while an archive run is in progress. MinValue makes the first eligible tick run at
	/// once.
	/// </summary>
	private DateTime? _lastEmailArchiveTime = DateTime.MinValue;
	private bool _isInitialSync = false;

	//

	public TrayAppContext (CancellationTokenSource exitTokenSource)
	{
		// The token stops the HTTP handler loop, background tasks and the upgrade thread's wait.
		_exitToken = exitTokenSource.Token;

		// tray icon

		_trayIcon = new Icon(FrontEnd.UI.Properties.Resources.FrontEnd, new Size(16, 16));
		// Three overlay variants of the 16x16 base icon, for the error, paused and loading states.
		_trayErrorIcon = AddIconOverlay(_trayIcon, FrontEnd.UI.Properties.Resources.Warning);
		_trayPausedIcon = AddIconOverlay(_trayIcon, FrontEnd.UI.Properties.Resources.Pause);
		_trayLoadingIcon = AddIconOverlay(_trayIcon, FrontEnd.UI.Properties.Resources.Time);
		{
			var images = new ImageList()
			{
				ColorDepth = ColorDepth.Depth32Bit,
				ImageSize = new Size(16, 16)
			};
			// AddStrip splits the strip bitmap into frames as wide as ImageSize. For example, a
			// 128-pixel-wide strip gives 8 frames of 16x16.
			images.Images.AddStrip(FrontEnd.UI.Properties.Resources.TrayIconAnimation);
			_trayAniIcons = new Icon[images.Images.Count];
			for (int i = 0; i < images.Images.Count; i++)
			{
				// Each animation frame becomes an Icon through its HICON handle.
				_trayAniIcons[i] = Icon.FromHandle(((Bitmap)images.Images[i]).GetHicon());
			}
		}

		// Shows the loading icon until Init calls UpdateTrayIcon. The empty menu is filled by
		// Init.
		_tray = new NotifyIcon()
		{
			Icon = this._trayLoadingIcon,
			ContextMenuStrip = new ContextMenuStrip(),
			Visible = true,
		};
		// The upgrade thread starts before Init. Its first wait ends after 3 seconds unless an
		// event fires first.
		this._checkUpgradeCancel = new CancellationTokenSource();
		this._checkUpgradeEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
		this._checkUpgradeDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		this._checkUpgradeThread = new System.Threading.Thread(_checkUpgradeThread_Proc);
		this._checkUpgradeThread.Start();

		_tray.Click += _tray_Click;
		_tray.DoubleClick += _tray_DoubleClick;

		// timers

		_loadTimer = new System.Windows.Forms.Timer();
		_loadTimer.Tick += _loadTimer_Tick;
		// The load timer fires 100 ms after the message loop runs. So Init runs on the UI thread
		// after the constructor has returned.
		_loadTimer.Interval = 100; // ms
		_loadTimer.Enabled = true;
		_syncTimer = new System.Windows.Forms.Timer();
		_syncTimer.Tick += _syncTimer_Tick;
		_syncTimer.Interval = 500; // ms
		// The sync and archive timers stay off until Init succeeds.
		_syncTimer.Enabled = false;
		_emailArchiveTimer = new System.Windows.Forms.Timer();
		_emailArchiveTimer.Tick += _emailArchiveTimer_Tick;
		_emailArchiveTimer.Interval = 1000;
		_emailArchiveTimer.Enabled = false;
	}

	public void Init()
	{
		// Init is reached from the load timer and from OnConfigure. A nested call during a running
		// Init returns at once.
		if (_configuring)
		{
			return;
		}

		try
		{
			Log.Debug($"{nameof(TrayAppContext)}:{nameof(Init)} - start");
			_configuring = true;
			this._trayError = null;

			// The listener is created once and survives Init failures. Running Init again from
			// Configure never starts a second server thread.
			if (this._httpListener == null)
			{
				// setup http listener

				this._httpListener = new HttpListener();
				this.SetHttpListenerPrefixes();

				// start the listening thread

				_httpServerThread = new System.Threading.Thread(_httpServerThread_Proc);
				_httpServerThread.Start();
			}

			// Throwing here lands in the outer catch, which shows the error menu. OnConfigure
			// clears this flag before calling Init again.
			if (Config.Settings.Deactivated)
			{
				throw new Exception("Deactivated");
			}

			// Clears a pending upgrade once the running version has reached it. For example,
			// pending "2.1.0" with APPVER "2.1.0" is cleared. Version parse errors are swallowed.
			try
			{
				// clear any updates check results if already updated
				if (!string.IsNullOrEmpty(Config.Settings.PendingUpgradeVersion)
					&& new Version(Config.Settings.PendingUpgradeVersion) <= new Version(Globals.APPVER))
				{
					Config.Settings.PendingUpgradeVersion = null;
					Config.Settings.PendingUpgradeDownloadUrl = null;
				}
			}
			catch { }

			// A failed CreateSync and unconfigured settings both fall into the catch below and
			// open the welcome wizard.
			try
			{
				if (!Config.Settings.IsConfigured)
				{
					throw new Exception(); // invalid settings, start welcome
				}

				// not first time configure

				CreateSync();
			}
			catch
			{
				// first time configure, start welcome

				var wndWelcome = new UI.WelcomeExWnd();
				// The wizard gets a callback that opens the license window owned by the wizard.
				Business.Welcome vmWelcome = new Business.Welcome(() => this.ShowLicenseWindow(wndWelcome))
				{
					InvokeOnUI = (action) => wndWelcome.Dispatcher?.Invoke(action),
				};
				wndWelcome.DataContext = vmWelcome;
				// Shows the EULA first. Because of the short-circuit &&, the Office login appears
				// only if the EULA is accepted.
				vmWelcome.BeforeStart += () => { _ = ShowEulaWindow(wndWelcome) && ShowOfficeLoginWindow(wndWelcome); };
				// Only a true dialog result continues. Old settings folders are deleted before the
				// Sync is built, and a failure here reaches the outer catch.
				if (wndWelcome.ShowDialog() == true)
				{
					CheckPreviousProduct();
					CreateSync();
				}
				else
				{
					// user cancelled the install, kill the app
					throw new Exception("User canceled welcome window");
				}
			}

			// connected tray

			UpdateTrayIcon();

			// tray context menu

			this._tray.ContextMenuStrip.Items.Clear();
			// The menu is cleared and rebuilt on every successful run, because a failed run leaves
			// the Configure menu in place.
			this._tray.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Options", null, this.OnOptions, "options"));
			this._tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
			this._tray.ContextMenuStrip.Items.Add(new ToolStripMenuItem("About", null, this.OnAbout, "about"));
			this._tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
			this._tray.ContextMenuStrip.Items.Add(new ToolStripMenuItem("Exit", null, this.OnExit, "exit"));

			// start updates

			this._syncTimer.Enabled = true;
			this._emailArchiveTimer.Enabled = true;

			// first run, show info toast message...

			if (!TrayProgram.AppArgAutorun) // no notify if autorun
			{
				// The toast is delayed 1 second and created on the WPF dispatcher. It is skipped
				// when the app was started by autorun.
				_ = Task.Run(async () =>
				{
					await Task.Delay(1000);
					await Application.Current.Dispatcher.InvokeAsync(() =>
					{
						var wnd = new UI.TrayNotificationWnd(5)
						{
							Message = $"Contoso for Outlook Desktop App is running. You are ready to start using the intelliflo office integration as soon as the Contoso Outlook add-in is deployed to your Outlook.\r\n\r\nThis app runs as a Windows taskbar app. If you need to access it, click the Contoso icon on the taskbar.",
							Image = "Info"
						};
						// Lets the modeless WPF window get keyboard input while the WinForms
						// message loop runs.
						ElementHost.EnableModelessKeyboardInterop(wnd);
						wnd.Show();
					});
				}, this._exitToken);
			}
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(Init)} - not configured");

			// The exception message is kept in _trayError for UpdateTrayIcon.
			this._trayError = e.Message;
			UpdateTrayIcon();

			// tray context menu

			this._tray.ContextMenuStrip.Items.Clear();
			this._tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[] {
				new ToolStripMenuItem("Configure", null, this.OnConfigure, "configure"),
				new ToolStripMenuItem("About", null, this.OnAbout, "about"),
				new ToolStripSeparator(),
				new ToolStripMenuItem("Exit", null, this.OnExit, "exit")
			});
		}
		finally
		{
			Log.Debug($"{nameof(TrayAppContext)}:{nameof(Init)} - end");
			// Reset in finally, so Init can run again after both success and failure.
			_configuring = false;
		}
	}

	private void OnConfigure(object sender, EventArgs e)
	{
		// Clears Deactivated first. Otherwise Init would throw straight back into the error state.
		Config.Settings.Deactivated = false;

		Init();
	}

	/// <summary>
	/// Runs every 500 ms on the UI thread. In order it handles the license check, the session
	/// keep-alive, the countdown text and the interval sync.
	/// </summary>
	private async void _syncTimer_Tick(object sender, EventArgs e)
	{
		if (_lastLicCheckTime != null && _lastLicCheckTime.Value.AddMinutes(_licCheckIntervalMins) < DateTime.Now)
		{
			// A failed license check ends the tick. Nothing else runs until a later check passes.
			if (!await CheckLicense())
			{
				return;
			}
		}

		if (!Config.Settings.IsLicensed)
		{
			return;
		}

		if (_crmSessionAliveCheckTime.AddMinutes(15) < DateTime.Now)
		{
			// Null-conditional calls skip the keep-alive when Crm or CrmApi is absent.
			_sync.Crm?.CrmApi?.KeepAlive();
			_crmSessionAliveCheckTime = DateTime.Now;
		}

		// With auto sync off, _lastSyncTime keeps moving to now. When auto sync is turned on
		// later, the first sync waits a full interval. A running sync, marked by null, is left
		// alone.
		if (_lastSyncTime != null && !Config.Settings.SyncAuto)
		{
			_lastSyncTime = DateTime.Now;
		}

		// Countdown text shows the minutes and seconds parts of the time left. For example, a
		// 30-minute interval, last sync at 10:00:00 and now 10:12:30 gives "17:30". It is null
		// while syncing or with auto sync off.
		_sync.AutoSyncIn = _lastSyncTime == null || !Config.Settings.SyncAuto ? null : (_lastSyncTime.Value.AddMinutes(Config.Settings.SyncIntervalMins) - DateTime.Now).ToString("mm\\:ss");
		if (_lastSyncTime != null && Config.Settings.SyncAuto)
		{
			var minsFromSync = (DateTime.Now - _lastSyncTime.Value).TotalMinutes;
			// Because _lastSyncTime is null during a sync, this branch cannot start a second sync
			// while one is running.
			if (minsFromSync >= Config.Settings.SyncIntervalMins)
			{
				this.SyncNow();
			}
		}
	}

	private async void _emailArchiveTimer_Tick(object sender, EventArgs e)
	{
		// Archiving needs both a license and a configuration.
		if (!Config.Settings.IsLicensed || !Config.Settings.IsConfigured)
		{
			return;
		}

		// Null means a run is still in progress. The await below frees the UI thread, so later
		// ticks see null and skip.
		if (_lastEmailArchiveTime == null)
		{
			return;
		}

		var timeFromEmailArchive = DateTime.Now - _lastEmailArchiveTime;
		var archiveRunInterval = TimeSpan.FromMinutes(Config.Settings.SyncIntervalEmailsMins);
		// The first run after start is due at once because the field starts at MinValue.
		if (timeFromEmailArchive > archiveRunInterval)
		{
			// do NOT use _lastEmailArchiveTime below!!! as it will cause race conditions!!!! since it can be re-inited as part of sync work
			try
			{
				// Marks the run as busy before the first await.
				_lastEmailArchiveTime = null;

				// update published 365 config 
				if (Business.Options.LoadPublishedConfig(_crm, _office, false))
				{
					// The 365 config is pushed only when LoadPublishedConfig returns true.
					Business.Options.Update365Config(_crm, _office);
				}

				await this._sync?.ArchiveEmails();
			}
			catch (Exception ex)
			{
				Log.Error(ex, $"{nameof(TrayAppContext)}:{nameof(_emailArchiveTimer_Tick)}");
			}
			finally
			{
				// updateing last run to now regardless or errors so that we don't bash the API due to user license etc errors.
				this._lastEmailArchiveTime = DateTime.Now;
			}

		}
	}

	private void _loadTimer_Tick(object? sender, EventArgs e)
	{
		// Disabling, disposing and nulling the timer makes it one-shot, so Init runs from the
		// first tick only.
		lock (_loadTimer)
		{
			if (_loadTimer != null)
			{
				_loadTimer.Enabled = false;
				_loadTimer.Dispose();
				_loadTimer = null;
				this.Init();
			}
		}
	}

	//

	private bool HasHttpsInstalled()
	{
		try
		{
			// Runs netsh to list SSL certificate bindings and reads its whole output.
			var psi = new ProcessStartInfo("netsh", "http show sslcert")
			{
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using var process = System.Diagnostics.Process.Start(psi);
			string output = process!.StandardOutput.ReadToEnd();
			process.WaitForExit();

			// True when a binding for port 8098 on all addresses is listed. That port matches the
			// HTTPS prefix. Any failure gives false.
			return output.Contains("0.0.0.0:8098");
		}
		catch
		{
			return false;
		}
	}

	private void CheckPreviousProduct()
	{
		try
		{
			Log.Debug($"{nameof(TrayAppContext)}:{nameof(CheckPreviousProduct)} - start");

			// current user sid as relpath for a user
			string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
			// Strips characters that are invalid in file names so the SID can be used as a folder
			// name.
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				userSid = userSid.Replace(c.ToString(), "");
			}

			var folders = new string[]
			{
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IntelliFlo\\Intelligent Office"), // older IO used this folder for user settings
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IntelliFlo\\Intelligent Office", userSid), // previous product version used this for settings
			};
			// Each folder is deleted on its own. A failure on one is skipped and does not stop the
			// other.
			foreach (var folder in folders)
			{
				try
				{
					if (Directory.Exists(folder))
					{
						// remove all system and user settings
						Directory.Delete(folder, true);
					}
				}
				catch
				{
					// skip
				}
			}
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(CheckPreviousProduct)}");
		}
	}
	private void SetHttpListenerPrefixes()
	{
		Log.Debug($"{nameof(TrayAppContext)}:{nameof(SetHttpListenerPrefixes)}");

		try
		{
			if (this._httpListener == null)
			{
				return;
			}

			// Prefixes are added only when the list is empty. Init, CreateSync and every
			// Office.Changed event call this, and none of them add duplicates.
			if (this._httpListener.Prefixes.Count == 0)
			{
				// Plain HTTP on port 8099 and HTTPS on port 8098. HttpListener needs a certificate
				// bound to the HTTPS port to serve it.
				this._httpListener.Prefixes.Add("http://localhost:8099/");
				this._httpListener.Prefixes.Add("https://localhost:8098/");
			}
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(SetHttpListenerPrefixes)}");
		}
	}
	private void _httpServerThread_Proc()
	{
		Log.Debug($"{nameof(TrayAppContext)}:{nameof(_httpServerThread_Proc)} - start");

		try
		{
			this._httpListener?.Start();

			// key:timestamp (ms), value:EventWaitHandle
			var asyncRequests = new Dictionary<string, EventWaitHandle>();
			// key:timestamp (ms), value:object (json)
			var asyncResults = new Dictionary<string, object>();

			// The loop ends when ExitThreadCore nulls the listener or the exit token is cancelled.
			while (this._httpListener != null)
			{
				if (_exitToken.IsCancellationRequested)
				{
					return;
				}

				// remove expired requests
				lock (asyncRequests)
				lock (asyncResults)
				{
					foreach (var requestTs in asyncRequests.Keys)
					{
						// An entry is dropped when its key time is more than 5 minutes old. For
						// example, a timestamp 6 minutes before now is removed together with any
						// result it has.
						if ((DateTime.Now - DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(requestTs)).LocalDateTime).TotalMinutes > 5/*mins*/)
						{
							// expired
							asyncRequests.Remove(requestTs);
							asyncResults.Remove(requestTs);
						}
					}
				}

				// wait for request

				var context = this._httpListener.GetContext();
				if (_exitToken.IsCancellationRequested)
				{
					return;
				}

				// Each request is handled on the thread pool, so the loop goes straight back to
				// waiting.
				_ = Task.Run(async () =>
				{
					try
					{
						// async request

						if (Convert.ToString(context.Request.Headers["ImplicitAsync"]) == "1")
						{
							var requestTs = Convert.ToString(context.Request.Headers["ImplicitTimestamp"]);
							EventWaitHandle e;
							lock (asyncRequests)
							{
								if (!asyncRequests.ContainsKey(requestTs))
								{
									// async request, respond key
									e = new EventWaitHandle(false, EventResetMode.ManualReset);
									asyncRequests[requestTs] = e;
									object command = new StreamReader(context.Request.InputStream).ReadToEnd().DeserializeJson();
									// The command runs in the background and is given the shared
									// results dictionary and the event this handler waits on.
									_ = Task.Run(() => this.RunRemoteCommandAsync(command, requestTs, asyncResults, e));
									context.Response.WriteString("application/json", ImplicitCommand.CreateAsyncResult(requestTs));
									return;
								}
								else
								{
									// continue async request
									e = asyncRequests[requestTs];
								}
							}

							// wait for results
							var signaled = e.WaitOne(TimeSpan.FromSeconds(15)); // 15s timeout
							lock (asyncRequests)
							lock (asyncResults)
							{
								// On a signal the entry is removed and the result returned. On a
								// timeout the entry stays and the reply carries a null key, so the
								// client can poll again.
								if (signaled)
								{
									// results found
									asyncRequests.Remove(requestTs);
									context.Response.WriteString("application/json", ImplicitCommand.CreateCommandResponse(asyncResults[requestTs]));
									asyncResults.Remove(requestTs);
								}
								else
								{
									// timeout
									context.Response.WriteString("application/json", ImplicitCommand.CreateAsyncResult(null));
								}
								return;
							}
						}

						// sync request
						await this.ProcessRemoteCommand(context);
					}
					catch (Exception ex)
					{
						Log.Error(ex, $"{nameof(TrayAppContext)}:{nameof(_httpServerThread_Proc)}");
						// Any handler failure still writes a JSON error response.
						context.Response.WriteString("application/json", ImplicitCommand.CreateCommandResponse(null, $"{nameof(Program)}:{nameof(_httpServerThread_Proc)}"));
					}
				}, _exitToken);
			}
		}
		catch (HttpListenerException hle) when (hle.ErrorCode == 995)
		{
			// An HttpListenerException with code 995 is logged at debug level as an exit. Other
			// exceptions are logged as errors.
			Log.Debug($"{nameof(TrayAppContext)}:{nameof(_httpServerThread_Proc)}:exit");
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(_httpServerThread_Proc)}");
		}
	}

	/// <summary>
	/// Synchronous path: reads the JSON body, runs the command and always writes one response.
	/// Failures become an ErrorResult holding the exception message.
	/// </summary>
	private async Task ProcessRemoteCommand(HttpListenerContext context)
	{
		object result;
		try
		{
			using var reader = new StreamReader(context.Request.InputStream);
			object command = (await reader.ReadToEndAsync()).DeserializeJson();
			result = await this.ioTrayInvoke(command);
		}
		catch (Exception ex)
		{
			Log.Error(ex, $"{nameof(TrayAppContext)}:{nameof(ProcessRemoteCommand)}");
			result = new ErrorResult<string>(ex.Message);
		}
		context.Response.WriteString("application/json", ImplicitCommand.CreateCommandResponse(result));
	}

	//

	private void _checkUpgradeThread_Proc()
	{
		try
		{
			var firstRun = true; // first check 3 sec after start
			while (true)
			{
				// wait for
				//  - first run = 3 sec
				//  - no first run (auto-check) = every 15 mins
				//  - no first run (manual-check) = wait till event 
				//  - app is closed = exit
				bool manualCheck = false;
				// WaitAny returns the index of the signalled handle, or WaitHandle.WaitTimeout
				// when the wait ends first. A timeout falls through to a check. The wait is 3000
				// ms on the first pass and 900000 ms (15 minutes) after that.
				var waitResult = WaitHandle.WaitAny(new WaitHandle[] {
					this._checkUpgradeEvent,
					this._checkUpgradeCancel.Token.WaitHandle,
					_exitToken.WaitHandle
				}, (firstRun ? 3 : 15 * 60) * 1000);
				switch (waitResult)
				{
					case 0:
						manualCheck = true;
						// Deleting the stored check time forces the 6-hour gate below to pass.
						Config.Settings.DeleteValue("CheckForUpgrade");
						break;
					case 1:
					case 2:
						return;
				}

				firstRun = false;
				try
				{
					// The 1900 default means never checked, so the gate passes.
					DateTime checkTime = new DateTime(1900, 1, 1);
					try
					{
						checkTime = new DateTime(Config.Settings.GetLongValue("CheckForUpgrade") ?? new DateTime(1900, 1, 1).Ticks);
					}
					catch { }
					if (Config.Settings.IsLicensed && Config.Settings.IsConfigured && DateTime.Now - checkTime >= new TimeSpan(0, 6, 0, 0))
					{
						if (Config.Settings.GetBoolValue("EnableAutoUpdate", true))
						{
							// The thread blocks until the check finishes. Cancelling
							// _checkUpgradeCancel ends the Wait with an
							// OperationCanceledException, caught below.
							this._checkUpgradeDoneEvent.Reset();
							Task.Run(async () =>
							{
								await this.CheckForUpgrade(manualCheck);
								this._checkUpgradeDoneEvent.Set();
							}, _exitToken).Wait(_checkUpgradeCancel.Token);
						}

						// The check time is stored even when auto update is off, so the next check
						// is at least 6 hours later.
						Config.Settings.SetLongValue("CheckForUpgrade", DateTime.Now.Ticks);
					}
				}
				catch (OperationCanceledException)
				{
					Log.Information($"{nameof(TrayAppContext)}:{nameof(_checkUpgradeThread_Proc)}:canceled");
				}
				catch (Exception e)
				{
					Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(_checkUpgradeThread_Proc)}");
				}
			}
		}
		catch { }
	}

	/// <summary>
	/// Called by thread periodically
	/// </summary>
	private async Task<bool> CheckForUpgrade(bool manualCheck)
	{
		try
		{
			Log.Information($"{nameof(TrayAppContext)}:{nameof(CheckForUpgrade)}");
			var url = Config.Settings.ProductUpdateUrl;
			if (string.IsNullOrEmpty(url))
			{
				throw new Exception("Empty ProductUpdateUrl");
			}

			// Sends the customer and user ids, a product code and the running version as query
			// parameters.
			var respData = await DownloadFileAsync($"{url}?t={Config.Settings.LicenseCustomerId}&u={Config.Settings.LicenseUserId}&p=14&v={Globals.APPVER}", this._checkUpgradeCancel.Token);
			// DownloadFileAsync returns null on a non-success status or cancellation. Either way
			// this check ends with false.
			if ((respData == null) || respData.Length == 0)
			{
				throw new Exception("No version update");
			}
			var xml = new System.Xml.XmlDocument();
			xml.LoadXml(Encoding.UTF8.GetString(respData));

			if (this._checkUpgradeCancel.IsCancellationRequested)
			{
				throw new Exception("Canceled");
			}

			// Expects new_version and download_url child elements under the root. A missing node
			// throws and is caught below, returning false.
			var newVersion = xml.DocumentElement.SelectSingleNode("./new_version").InnerText;
			var downloadUrl = xml.DocumentElement.SelectSingleNode("./download_url").InnerText;
			if (string.IsNullOrEmpty(newVersion))
			{
				throw new Exception("Invalid version info received.");
			}

			// compare downloaded version with looged in client version
			var currentVersion = new Version(Globals.APPVER);
			Log.Information($"{nameof(TrayAppContext)}:{nameof(CheckForUpgrade)} - Current version: '{currentVersion}'; Server Version: '{newVersion}'; Download URL: '{downloadUrl}'");

			if (!Version.TryParse(newVersion, out var serverVersion))
			{
				throw new Exception("Invalid new version received.");
			}

			if (currentVersion < serverVersion)
			{
				if (string.IsNullOrEmpty(downloadUrl))
				{
					throw new Exception("Invalid download url received.");
				}

				// save result
				Config.Settings.PendingUpgradeVersion = newVersion;
				Config.Settings.PendingUpgradeDownloadUrl = downloadUrl;

				// Automatic checks prompt at most once a day. CheckForUpgradePrompt holds the date
				// of the last refusal, so a refusal today gives a difference of 0, below 1 day,
				// and no prompt. Manual checks skip this gate.
				if (!manualCheck)
				{
					// can skip upgrade
					DateTime checkTime = new DateTime(1900, 1, 1);
					try
					{
						checkTime = new DateTime(Config.Settings.GetLongValue("CheckForUpgradePrompt") ?? new DateTime(1900, 1, 1).Ticks);
					}
					catch { }
					if ((DateTime.Now.Date - checkTime) < new TimeSpan(1, 0, 0, 0))
					{
						// prompted once today, still can update manual or tomorrow
						return false;
					}
				}

				// show prompt
				if (!Config.HasLicenseFeature_365)
				{
					await Application.Current.Dispatcher.InvokeAsync<Task>(async () =>
					{
						try
						{
							if (new UI.MessageWnd($"A newer version {serverVersion} of Contoso for Outlook is available.\r\nDo you want to upgrade now?", null, null, true, UI.MessageWnd.IconType.Information, 550).ShowDialog() == true)
							{
								// On acceptance the refusal date is cleared and the upgrade
								// starts.
								Config.Settings.DeleteValue("CheckForUpgradePrompt", false);
								await StartUpgrade(newVersion, downloadUrl);
							}
							else
							{
								// if not interrupted, protect from possible continuious prompts now until tomorrow (only manual will interrupt)
								Log.Information("TrayAppContext:CheckForUpgrade - upgrade cancelled by user.");
								// On refusal today's date is stored, which silences automatic
								// prompts until tomorrow.
								Config.Settings.SetLongValue("CheckForUpgradePrompt", DateTime.Now.Date.Ticks);
							}
						}
						catch (Exception e)
						{
							Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(CheckForUpgrade)} - show");
						}
					});
				}

				return true; // upgrade available
			}
			Log.Information("TrayAppContext:CheckForUpgrade - running version is up to date.");
			return false; // no upgrade
		}
		catch (TaskCanceledException)
		{
			Log.Information($"{nameof(TrayAppContext)}:{nameof(CheckForUpgrade)}:canceled");
			return false;
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(CheckForUpgrade)}");
			return false;
		}
	}

	private async Task StartUpgrade(string newVersion, string downloadUrl)
	{
		Log.Information("TrayAppContext:StartUpgrade - show upgrade dialog.");

		// The view model shares the upgrade thread's cancel source.
		var vm = new Business.Upgrade(newVersion, downloadUrl, this._checkUpgradeCancel);
		var wnd = new UI.UpgradeWnd()
		{
			DataContext = vm
		};
		ElementHost.EnableModelessKeyboardInterop(wnd);
		wnd.Show();
		// Setting Topmost on and then off brings the window to the front without keeping it on
		// top.
		wnd.Activate(); // to front with 'TopMost' trick              
		wnd.Topmost = true;
		wnd.Topmost = false;

		// do upgrade
		var setupPath = await vm.Start();
		wnd.Hide();

		// run setup should automatically shut down this server app
		Log.Information("TrayAppContext:StartUpgrade - upgrade file downloaded. executing...");
		System.Diagnostics.Process.Start(setupPath);
	}


	private static async Task<byte[]?> DownloadFileAsync(string url, CancellationToken cancellationToken = default)
	{
		using (var client = new System.Net.Http.HttpClient())
		{
			// A cancellation during the request throws TaskCanceledException, which
			// CheckForUpgrade catches.
			using var response = await client.GetAsync(url, cancellationToken);
			if ((!cancellationToken.IsCancellationRequested) && response.IsSuccessStatusCode)
			{
				return await response.Content.ReadAsByteArrayAsync(cancellationToken);
			}
		}
		return null;
	}

	protected override void ExitThreadCore()
	{
		try
		{
			// Closing the listener unblocks GetContext. Nulling it ends the server loop.
			this._httpListener?.Close();
			this._httpListener = null;
		}
		catch { }
		try
		{
			// Cancelling wakes the upgrade thread's WaitAny on index 1 so it returns. Join waits
			// for that.
			this._checkUpgradeCancel?.Cancel();
			this._checkUpgradeThread?.Join();
		}
		catch { }

		StopAnimateTrayIcon();

		this._tray.Visible = false;

		base.ExitThreadCore();
	}

	private void _tray_Click(object sender, EventArgs e)
	{
		try
		{
			// Calls NotifyIcon's non-public ShowContextMenu through reflection, so a left click
			// opens the menu as a right click does. If that fails, the menu is shown at the
			// cursor.
			typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this._tray, null);
		}
		catch
		{
			this._tray.ContextMenuStrip.Show(Cursor.Position.X, Cursor.Position.Y);
		}
	}

	private void _tray_DoubleClick(object sender, EventArgs e)
	{
	}

	public bool ShowEulaWindow(Window parent)
	{
		// eula

		if (Config.Settings.EulaAgreed)
		{
			return true;
		}

		var wndEula = new UI.EulaWnd();
		wndEula.Owner = parent;
		wndEula.Topmost = true;
		if (wndEula.ShowDialog() == true)
		{
			Config.Settings.EulaAgreed = true;
			return true;
		}
		return false;
	}
	public bool ShowOfficeLoginWindow(Window parent)
	{
		// A stored Office username skips the login window.
		if (!string.IsNullOrEmpty(Config.Settings.OfficeUsername))
		{
			return true;
		}

		var wndOfficeLogin = new UI.OfficeLoginWnd();
		var vmOfficeLogin = new Business.OfficeLogin()
		{
			InvokeOnUI = (action) => wndOfficeLogin.Dispatcher?.Invoke(action)
		};
		wndOfficeLogin.DataContext = vmOfficeLogin;
		return wndOfficeLogin.ShowDialog() == true;
	}

	public bool ShowLicenseWindow(Window parent)
	{
		// Only one license window can exist at a time. A second call returns false without showing
		// anything.
		if (_licenseWnd != null)
		{
			return false;
		}

		try
		{
			this._licenseWnd = new UI.LicenseWnd()
			{
				Owner = parent,
			};
			// The license view model is given RestartApp as a callback.
			var vmLicense = new Business.License(this._crm, this._office, null, this.RestartApp)
			{
				InvokeOnUI = (action) => this._licenseWnd.Dispatcher?.Invoke(action)
			};
			this._licenseWnd.DataContext = vmLicense;
			return this._licenseWnd.ShowDialog() == true;
		}
		finally
		{
			// Cleared in finally so a later call can open the window again. HideLicenseWindow
			// closes it, which ends ShowDialog.
			this._licenseWnd = null;
		}
	}

	public void HideLicenseWindow()
	{
		_licenseWnd?.Close();
	}

	private void UpgradeMigrate(Version current, Version prev)
	{
		Config.Settings.AdminConfigPrev = null;
	}

	private void CreateSync()
	{
		// Read before loading, so it reflects whether a sync had completed before this Sync was
		// built.
		_isInitialSync = !Config.Settings.IsSynced;

		this._crm = Crm.Crm.Load();
		this._office = Office.Office.Load();
		this.SetHttpListenerPrefixes();
		// Re-applies the listener prefixes each time the Office settings change.
		this._office.Changed += (o, s) => this.SetHttpListenerPrefixes();
		_sync = new Business.Sync(this._crm, this._office,
			started =>
			{
				// The callback runs when a sync starts and when it ends. Null _lastSyncTime pauses
				// auto sync and the countdown until the end.
				if (started)
				{
					this._lastSyncTime = null;
					StartAnimateTrayIcon();
				}
				else
				{
					this._lastSyncTime = DateTime.Now;
					StopAnimateTrayIcon();
				}
			}, this._exitToken);
	}
	public void SyncNow()
	{
		// Without a license, no sync is started.
		if (!Config.Settings.IsLicensed)
		{
			return;
		}

		try
		{
			// actually it will only start the sync work task.
			// the result of the work will be computedin the Sync.StartSync method continuation
			this._sync.StartSync();
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(TrayAppContext)}:{nameof(SyncNow)}");
		}
	}
}
