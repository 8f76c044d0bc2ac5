/*
 * Runs a remote command asynchronously, stores its result or error message in a shared dictionary
 * under the given id, then signals a wait handle; also picks a menu action by tray error state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FrontEnd.Tray
{
    /// <summary>
    /// The system tray application context.
    /// </summary>
    internal partial class TrayAppContext : ApplicationContext
    {
        private async Task RunRemoteCommandAsync(
            dynamic command,
            string id,
            Dictionary<string, object> asyncResults,
            EventWaitHandle completed)
        {
            try
            {
                try
                {
                    object result = await ioTrayInvoke(command);
                    lock (asyncResults)
                    {
                        asyncResults[id] = result;
                    }
                }
                catch (Exception ex)
                {
                    lock (asyncResults)
                    {
                        // Only the exception message is kept, wrapped as an error result under the
                        // same id.
                        asyncResults[id] = new ErrorResult<string>(ex.Message);
                    }
                }
            }
            finally
            {
                // Set in finally, so a waiter is released even if storing fails; any stored entry
                // is written before this.
                completed.Set();
            }
        }

        private void OpenEmailRulesOrConfigure()
        {
            if (_trayError == null)
            {
                OnEmailRules(null, null);
                return;
            }

            OnConfigure(null, null);
        }
    }
}
