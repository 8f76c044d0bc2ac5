/*
 * Restarts the tray executable for the current user. When the first argument is "restart", running
 * copies of the tray executable owned by the caller's SID are signalled to exit through a
 * per-process named event, and any copy still running after a second is killed. A new copy is then
 * launched from this program's own directory with the remaining arguments. Ownership is decided by
 * opening each candidate's token and comparing its user SID, and failures along the way are
 * swallowed rather than reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FrontEnd.TrayManager
{
    class Program
    {
        /// <summary>
        /// StartTray launches this file name from beside the current executable, and StopTray
        /// strips the extension to search running processes by name.
        /// </summary>
        internal const string TrayExeName = Config.ProductNameShort + ".exe";

        #region WINAPIs

        /// <summary>
        /// Least access right that still lets OpenProcessToken read the owner of a candidate
        /// process in GetUserProcessesByName.
        /// </summary>
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Permits only reading the token, which is enough to build a WindowsIdentity from it.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, int dwProcessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(
            IntPtr ProcessHandle,
            uint DesiredAccess,
            out SafeAccessTokenHandle TokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        #region Helper Functions

        /// <summary>
        /// Only a first argument equal to "restart", compared case-insensitively, does anything;
        /// any other argument, or none, exits without action.
        /// </summary>
        private static void Main(string[] args)
        {
            // Work as required based on the arguments

            if (args != null && args.Length > 0 && String.Compare(args[0], "restart", true) == 0)
            {
                StopTray();
                // The remaining arguments are joined with single spaces, so ["RESTART", "-a", "b"]
                // starts the tray with the command line "-a b". The stop runs first so the new
                // copy does not start while the old ones are still running.
                StartTray(String.Join(" ", args.Skip(1)));
            }
        }

        internal static void StartTray(string arg)
        {
            try
            {
                // Resolves the tray executable next to the running program's own module and
                // launches it through the shell; any failure, such as a missing file, is
                // swallowed.
                Process.Start(new ProcessStartInfo(
                                                    Path.Combine
                                                    (
                                                        Path.GetDirectoryName(Process.GetCurrentProcess()?.MainModule?.FileName ?? String.Empty),
                                                        TrayExeName
                                                    )
                                                    ,
                                                    arg
                                                  ) { UseShellExecute = true }
                             );
            }
            catch { /* Do Nothing */ }
        }

        internal static void StopTray()
        {
            try
            {
                // Null when the identity has no user SID, in which case GetUserProcessesByName
                // returns nothing and no process is stopped.
                string? userSid = WindowsIdentity.GetCurrent()?.User?.Value;
                foreach (Process trayProcess in
                            GetUserProcessesByName(
                                                    userSid,
                                                    Path.GetFileNameWithoutExtension(TrayExeName)
                                                  )
                        )
                {
                    EventWaitHandle? exitEvent = null;

                    try
                    {
                        bool exitedGracefully = false;
                        try
                        {
                            // SID and process id are concatenated with no separator, so SID
                            // S-1-5-21-1-2-3-1001 and id 4242 give
                            // Global\FrontEndTrayExitEvent_S-1-5-21-1-2-3-10014242. If no such
                            // event exists, OpenExisting throws and the process falls through to
                            // being killed.
                            exitEvent = EventWaitHandle.OpenExisting($@"Global\FrontEndTrayExitEvent_{userSid}{trayProcess.Id}");
                            exitEvent?.Set();
                            // Gives the tray one second to react to the signalled event; a timeout
                            // returns false and leads to the kill below.
                            exitedGracefully = trayProcess.WaitForExit(1000);
                        }
                        catch { /* Do Nothing */ }

                        if (!exitedGracefully)
                        {
                            // Kills the whole process tree, then waits without a timeout so the
                            // restart proceeds only after the old copy is gone.
                            trayProcess.Kill(true);

                            try { trayProcess.WaitForExit(); } catch { /* Do Nothing */ }
                        }
                    }
                    finally
                    {
                        // Runs whether the tray exited or was killed, releasing this program's
                        // handle to the event.
                        if (exitEvent != null)
                        {
                            exitEvent.Close();
                        }

                    }
                }
            }
            catch { /* Do Nothing */ }
        }

        /// <summary>
        /// Returns processes with the given name (no extension) whose token user SID matches
        /// userSid ignoring case. The result is an empty array when userSid is null or empty or
        /// nothing matches, and processes whose handle or token cannot be opened are skipped.
        /// </summary>
        private static Process[] GetUserProcessesByName(string? userSid, string processName)
        {
            var matchedProcesses = new List<Process>(); // Using List to store processes

            if (!String.IsNullOrEmpty(userSid))
            {
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    IntPtr processHandle = IntPtr.Zero;

                    try
                    {
                        // Open the process with limited query rights
                        processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
                        if (processHandle == IntPtr.Zero)
                        {
                            // The finally block below still runs on this and the next continue, so
                            // the process handle is closed on these early exits too.
                            continue;
                        }
                        // Open the process token with query access
                        if (!OpenProcessToken(processHandle, TOKEN_QUERY, out SafeAccessTokenHandle tokenHandle))
                        {
                            continue;
                        }
                        // Disposing the token handle closes the token once the identity has read
                        // the SID from it.
                        using (tokenHandle)
                        {
                            // Use the token handle to initialize WindowsIdentity
                            using (var identity = new WindowsIdentity(tokenHandle.DangerousGetHandle()))
                            {
                                string? processUserSid = identity.User?.Value;
                                if (!String.IsNullOrEmpty(processUserSid) && String.Equals(processUserSid, userSid, StringComparison.OrdinalIgnoreCase))
                                {
                                    matchedProcesses.Add(process); // Adding matching process to list
                                }
                            }
                        }
                    }
                    catch { /* Do Nothing */ }
                    finally
                    {
                        if (processHandle != IntPtr.Zero)
                        {
                            // Reached on every path out of the try, including the continue and
                            // exception exits above.
                            CloseHandle(processHandle);
                        }
                    }
                }
            }

            return matchedProcesses.ToArray(); // Converting list to array for return
        }

        #endregion
    }
}
