/*
 * Asks the Windows Restart Manager which processes have one file open and formats each as a name
 * with its process id. The sequence is: start a session, register the single path, call RmGetList
 * once without a buffer to learn the count, then call it again with a buffer of that size. The
 * session is always ended once it was started. The two private structs mirror the native records
 * RmGetList fills.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Which processes hold a file open, via the Windows Restart Manager. Resources are registered
    /// locally only - nothing is restarted and no other process is told anything. Any failure
    /// gives an empty list.
    /// </summary>
    public static class FileLockInfo
    {
        private const int SessionKeyLength = 33; // CCH_RM_SESSION_KEY + 1
        private const int MaxAppName = 256;      // CCH_RM_MAX_APP_NAME + 1
        private const int MaxServiceName = 64;   // CCH_RM_MAX_SVC_NAME + 1
        /// <summary>
        /// Win32 ERROR_MORE_DATA, which the sizing call of RmGetList returns when holders exist.
        /// </summary>
        private const int ErrorMoreData = 234;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(
            uint sessionHandle,
            uint fileCount, string[] fileNames,
            uint applicationCount, UniqueProcess[] applications,
            uint serviceCount, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(
            uint sessionHandle,
            out uint procInfoNeeded,
            ref uint procInfoCount,
            [In, Out] ProcessInfo[] processInfo,
            ref uint rebootReasons);

        /// <summary>Display strings for the processes using path, or an empty list if none or unknown.</summary>
        public static List<string> GetLockingProcesses(string path)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(path)) { return result; }

            // started guards RmEndSession so that a session that never opened is not ended.
            uint session = 0;
            bool started = false;
            try
            {
                var key = new StringBuilder(SessionKeyLength);
                if (RmStartSession(out session, 0, key) != 0) { return result; }
                started = true;

                if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0) { return result; }

                uint needed = 0, count = 0, reasons = 0;
                // A zero count with a null buffer asks only for the needed size. Any other status,
                // or a needed count of zero, means no holders or a failure, and both return the
                // empty list.
                int first = RmGetList(session, out needed, ref count, null, ref reasons);
                if (first != ErrorMoreData || needed == 0) { return result; }

                // If more holders appear between the two calls, the second call fails with
                // ERROR_MORE_DATA and the empty result is returned.
                count = needed;
                var info = new ProcessInfo[count];
                if (RmGetList(session, out needed, ref count, info, ref reasons) != 0) { return result; }

                // count now holds the number of entries the second call actually filled.
                for (int i = 0; i < count; i++)
                {
                    // Name preference is application name, then service short name, then the bare
                    // pid. Example: 'Notepad (pid 1234)', or 'pid 1234' when both names are empty.
                    string name = info[i].ApplicationName;
                    if (string.IsNullOrEmpty(name)) { name = info[i].ServiceShortName; }
                    if (string.IsNullOrEmpty(name)) { name = "pid " + info[i].Process.ProcessId; }
                    else { name += " (pid " + info[i].Process.ProcessId + ")"; }
                    result.Add(name);
                }
            }
            catch
            {
                // rstrtmgr missing or a marshalling change - report no holders rather than fail the caller
            }
            finally
            {
                if (started)
                {
                    // Errors from ending the session are swallowed so they cannot replace the
                    // result.
                    try { RmEndSession(session); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// The layout must match the native RM_PROCESS_INFO, with fixed-size UTF-16 name buffers
        /// and Restartable marshalled as a 4-byte BOOL, so field order and sizes cannot change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            public UniqueProcess Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxAppName)]
            public string ApplicationName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxServiceName)]
            public string ServiceShortName;

            public int ApplicationType;
            public uint AppStatus;
            public uint SessionId;

            [MarshalAs(UnmanagedType.Bool)]
            public bool Restartable;
        }

        /// <summary>
        /// The process id together with its start time identifies one process instance even if the
        /// id is later reused.
        /// </summary>
        private struct UniqueProcess
        {
            public int ProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }
    }
}
