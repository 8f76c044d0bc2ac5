/*
 * Handlers for the tray menu and the tray icon. The menu handlers open or re-focus the sync,
 * options, about and rules windows, and can also create a rule, check for updates, restart or
 * exit. The sync, options and about windows are each held in a field that is cleared when the
 * window closes, so a second click re-activates the open window instead of making a new one. Each
 * window's view model gets an InvokeOnUI delegate that runs work on that window's WPF dispatcher;
 * the sync model's delegate is removed on close. A background thread cycles the animation frames
 * until a stop flag is set, and UpdateTrayIcon then restores the normal icon or the error icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using static FrontEnd.Core.Config;
using FrontEnd.Core;
using FrontEnd.Business;
using FrontEnd.UI;
using Serilog;
using System.Drawing.Drawing2D;
using System.IO;
using Application = System.Windows.Forms.Application;
using Color = System.Drawing.Color;
using Icon = System.Drawing.Icon;
using Image = System.Drawing.Image;
using System.Diagnostics;
using System.Windows.Forms.Integration;

namespace FrontEnd.Tray {
    internal partial class TrayAppContext : ApplicationContext {

        void OnSyncNow(object sender, EventArgs e) {
            // Without a license this does nothing, so the window is never created.
            if (!Config.Settings.IsLicensed)
                return;

            try {
                if (_syncWnd == null) {
                    _syncWnd = new SyncWnd { DataContext = _sync };
                    // The sync model marshals UI work through the window's dispatcher only while
                    // the window is open; the Closed handler below sets this back to null.
                    _sync.InvokeOnUI = (action) => _syncWnd.Dispatcher?.Invoke(action);

                    _syncWnd.Closed += (s, es) => { _sync.InvokeOnUI = null; _syncWnd = null; UpdateTrayIcon(); };
                    // Lets a WPF window shown from this WinForms context get keyboard input while
                    // it stays modeless.
                    ElementHost.EnableModelessKeyboardInterop(_syncWnd);
                    _syncWnd.Show();
                }

                _syncWnd.Activate();
                // Setting Topmost on and then off brings the window to the front without keeping
                // it pinned above other windows.
                _syncWnd.Topmost = true;
                _syncWnd.Topmost = false;
            }
            catch (Exception ex) {
                Log.Error(ex, "TrayAppContext:OnSyncNow");
            }
        }

        void OnOptions(object sender, EventArgs e) {
            // A menu item can carry a tab name in its Tag. It is cleared after one read, so that
            // item's next click opens the default tab.
            ToolStripItem ts = sender as ToolStripItem;
            string tabName = ts?.Tag as string;
            if (ts != null)
                ts.Tag = null;
            ShowOptions(false, tabName);
        }

        /// <summary>
        /// With wait true, this returns the dialog result of a new modal window and refreshes the
        /// icon and sync state on OK. If the window is already open, or wait is false, it only
        /// activates the window and returns null.
        /// </summary>
        bool? ShowOptions(bool wait, string tabName = null) {
            try {
                if (_optionsWnd == null) {

                    _optionsWnd = new OptionsWnd {
                        DataContext = new Options(_crm, _office,
                                                  () => {
                                                      // This callback runs when the options view asks for
                                                      // licensing. It shows a modal license dialog owned
                                                      // by the options window and, on success, enables the
                                                      // "syncnow" menu item according to the new license
                                                      // state.
                                                      var licWnd = new LicenseWnd { Owner = _optionsWnd };
                                                      licWnd.DataContext = new License(_crm, _office, null, RestartApp) { InvokeOnUI = a => licWnd.Dispatcher?.Invoke(a) };
                                                      if (licWnd.ShowDialog() == true) {
                                                          var mnu = _tray?.ContextMenuStrip?.Items?["syncnow"] as ToolStripMenuItem;
                                                          if (mnu != null)
                                                              mnu.Enabled = Config.Settings.IsLicensed;
                                                          return true;
                                                      }
                                                      return false;
                                                  }, tabName) {
                            InvokeOnUI = (a) => _optionsWnd?.Dispatcher?.Invoke(a),
                            RestartApp = RestartApp
                        }
                    };

                    if (wait) {
                        try {
                            if (_optionsWnd.ShowDialog() == true) {
                                UpdateTrayIcon();
                                _sync?.Refresh();
                                return true;
                            }
                            return false;
                        }
                        finally {
                            // The field is cleared whether or not the dialog returned true, so the
                            // next call builds a fresh window.
                            _optionsWnd = null;
                        }
                    }
                    ElementHost.EnableModelessKeyboardInterop(_optionsWnd);
                    // Closing the modeless window redoes the refresh work of the modal path and
                    // then frees the field.
                    _optionsWnd.Closed += (s, es) => {
                        try {
                            UpdateTrayIcon();
                            _sync?.Refresh();
                        }
                        finally {
                            _optionsWnd = null;
                        }
                    };
                    _optionsWnd.Show();
                }

                _optionsWnd?.Activate();
            }
            catch (Exception ex) {
                Log.Error(ex, "TrayAppContext:OnOptions");
                // A failed creation resets the field, so the next attempt is not stuck
                // re-activating a broken window.
                _optionsWnd = null;
            }
            return null;
        }

        void OnEmailRules(object sender, EventArgs e) {
            try {
                // Unlike the other windows, the rules window is not kept in a field, so each click
                // opens a new one.
                var wnd = new RulesWnd();
                wnd.DataContext = new Rules(_sync.Crm, _sync.Office, null) {
                        InvokeOnUI = (action) => {

                            wnd?.Dispatcher?.Invoke(action);

                        }
                    };
                ElementHost.EnableModelessKeyboardInterop(wnd);
                wnd.Show();
                wnd.Activate();
                wnd.Topmost = true; wnd.Topmost = false;
            }
            catch (Exception ex) {
                Log.Error(ex, "TrayAppContext:OnEmailRules");
            }
        }

        void OnCreateRule(Business.Rule.RuleAction action) {
            try {
                // A fresh Rules model is built over the sync object's Crm and Office just to
                // create one rule, and no window is shown.
                new Rules(_sync.Crm, _sync.Office, null).CreateRule(action);
            }
            catch (Exception ex) {
                Log.Error(ex, "TrayAppContext:OnCreateRule");
            }
        }

        void OnAbout(object sender, EventArgs e) {
            try {
                if (_aboutWnd == null) {
                    _aboutWnd = new AboutWnd { DataContext = new About(() => {
                        // The same license flow as in ShowOptions, here with the about window as
                        // owner.
                        var licWnd = new LicenseWnd { Owner = _aboutWnd };
                        licWnd.DataContext = new License(_crm, _office, null, RestartApp) { InvokeOnUI = a => licWnd.Dispatcher?.Invoke(a) };
                        if (licWnd.ShowDialog() == true) {
                            var mnu = _tray?.ContextMenuStrip?.Items?["syncnow"] as ToolStripMenuItem;
                            if (mnu != null)
                                mnu.Enabled = Config.Settings.IsLicensed;
                            return true;
                        }
                        return false;
                    }) };
                    _aboutWnd.Closed += (s, es) => { _aboutWnd = null; };
                    _aboutWnd.Show();
                }

                _aboutWnd.Activate();
                _aboutWnd.Topmost = true; _aboutWnd.Topmost = false;
            }
            catch (Exception ex) {
                Log.Error(ex, "TrayAppContext:OnAbout");
            }
        }

        void OnCheckUpdates(object sender, EventArgs e) {
            // Clears the done signal first, then pulses the check signal for whatever waits on it.
            // The Reset before Set makes sure the check signal ends up raised even if it was
            // already set.
            _checkUpgradeDoneEvent?.Reset();
            _checkUpgradeEvent?.Reset();
            _checkUpgradeEvent?.Set();
        }

        void RestartApp() {
            // Sync stops before a helper executable next to the app is started with a "restart"
            // argument, and then this process asks to exit.
            _sync?.StopSync();

            Process.Start (new ProcessStartInfo (Path.Combine (Path.GetDirectoryName (Application.ExecutablePath), "Ifo.TrayManager.exe"), "restart") { UseShellExecute = true });

            TrayProgram.SendExit(false);
        }

        void OnExit(object sender, EventArgs e) {
            // Asks for confirmation only while a sync is running. Answering anything but Yes
            // cancels the exit.
            if (_sync?.Syncing == true) {
                if (System.Windows.MessageBox.Show("Synchronization is in progress. Are you sure you want to exit Implicit for Outlook?", "Implicit for Outlook", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return;
                _sync.StopSync();
            }
            TrayProgram.SendExit(false);
        }

        private void StartAnimateTrayIcon() {
            try {
                if (_trayAniThread == null) {
                    _trayAniThreadStop = false;
                    // A background thread, so it never keeps the process alive. The null check
                    // stops a second thread from starting while one is running.
                    _trayAniThread = new Thread(TrayAniThreadProc) { IsBackground = true };
                    _trayAniThread.Start();
                }
            }
            catch (Exception) {
            }
        }

        private void StopAnimateTrayIcon() {
            try {
                if (_trayAniThread != null) {
                    _trayAniThreadStop = true;
                    // The animation thread is joined: it sees the stop flag within about one
                    // 100 ms sleep, so no last frame overwrites the restored icon and a quick
                    // restart does not leave two threads running.
                    _trayAniThread.Join();
                    _trayAniThread = null;
                    UpdateTrayIcon();
                }
            }
            catch (Exception) {
            }
        }

        private void UpdateTrayIcon() {
            // A non-null _trayError chooses the error icon; otherwise the normal icon is shown.
            _tray.Icon = _trayError != null ? _trayErrorIcon : _trayIcon;
        }

        private void TrayAniThreadProc() {
            int i = 0;
            do {
                try {
                    // Shows one frame every 100 ms, and the index wraps to zero at the end of the
                    // array. With 4 frames the order is 0, 1, 2, 3, 0 and so on. Other exceptions
                    // are swallowed so the loop keeps running.
                    _tray.Icon = _trayAniIcons[i++];
                    if (i >= _trayAniIcons.Length)
                        i = 0;
                }
                catch (OperationCanceledException) {
                    break;
                }
                catch (ThreadAbortException) {
                    break;
                }
                catch {
                }
                Thread.Sleep(100);
            } while (!_trayAniThreadStop);
        }


        /// <summary>
        /// Builds a 16×16 icon from the original with a circular overlay in the lower-right corner.
        /// </summary>
        private Icon AddIconOverlay(Icon originalIcon, Bitmap overlay) {

            using Image sourceimage = originalIcon.ToBitmap();
            using Bitmap finalimage = new Bitmap(16, 16);
            using Graphics graphics = Graphics.FromImage(finalimage);
            graphics.DrawImage(sourceimage, 0, 0, 16, 16);
            using GraphicsPath bordershape = new GraphicsPath();
            // The ellipse covers pixels 5 to 17 on each axis, so it runs past the 16-pixel edge.
            // Clearing through this clip cuts a transparent circle out of the base image.
            bordershape.AddEllipse(5, 5, 12, 12);
            bordershape.CloseFigure();
            graphics.SetClip(bordershape, CombineMode.Replace);
            graphics.Clear(Color.Transparent);
            // The 10×10 overlay is drawn at (6,6), inside the cleared circle, and this leaves a
            // one-pixel transparent ring around it.
            graphics.DrawImage(overlay, 6, 6, 10, 10);
            graphics.Save();

            return Icon.FromHandle(finalimage.GetHicon());

        }
    }
}
