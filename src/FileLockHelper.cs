/*
 * Asks the Windows Restart Manager which processes hold one file open, and returns them as a list
 * or as one comma-joined line. GetLockingProcesses opens a session and registers the single path.
 * It calls RmGetList once with no buffer to learn the count, then again with an array of that
 * size, and ends the session whenever one was opened. Non-Windows systems, a missing file, a
 * nonzero return code or an absent library all give an empty list.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace WelviRo
{
    /// <summary>
    /// Names the processes that hold a file open, through the Windows Restart Manager. Elsewhere, or
    /// when the Restart Manager can't tell, the list is empty.
    /// </summary>
    public static class FileLockHelper
    {
        public partial class LockingProcess
        {
            public int ProcessId { get; init; }
            public string Name { get; init; } = "";

            public override string ToString() => $"{Name} (PID {ProcessId})";
        }

        /// <summary>The processes holding <paramref name="path"/> joined into one line, or null when none is known.</summary>
        public static string? GetLockingProcessesDescription(string path)
        {
            var processes = GetLockingProcesses(path);
            // Each entry is formatted by ToString, so two holders give "a (PID 12), b (PID 34)".
            return processes.Count == 0 ? null : string.Join(", ", processes);
        }

        public static List<LockingProcess> GetLockingProcesses(string path)
        {
            var result = new List<LockingProcess>();
            if (!OperatingSystem.IsWindows() || !File.Exists(path))
                return result;
            try
            {
                // A nonzero result means no session was opened and no handle is held, so this
                // return comes before the try whose finally ends the session.
                if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString("N")) != 0)
                    return result;
                try
                {
                    if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                        return result;
                    uint needed = 0, count = 0;
                    int rc = RmGetList(handle, out needed, ref count, null, out _);
                    // The sizing call returns ErrorMoreData only when there are entries to report,
                    // so any other code, success included, leaves the list empty.
                    if (rc == ErrorMoreData && needed > 0)
                    {
                        var infos = new RmProcessInfo[needed];
                        count = needed;
                        // If more processes take the file between the two calls, this call can
                        // return ErrorMoreData again, and then nothing is added.
                        rc = RmGetList(handle, out needed, ref count, infos, out _);
                        if (rc == 0)
                        {
                            // count now holds how many entries were filled, which can be fewer
                            // than the array length.
                            for (var i = 0; i < count; i++)
                                result.Add(new LockingProcess { ProcessId = infos[i].Process.ProcessId, Name = infos[i].AppName });
                        }
                    }
                }
                finally
                {
                    // Also runs for the early returns inside the try, so every session that was
                    // opened is ended.
                    RmEndSession(handle);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
            }
            return result;
        }

        private const int ErrorMoreData = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct RmUniqueProcess
        {
            public int ProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        }

        /// <summary>
        /// The field order, the types and the fixed string sizes follow the native record, because
        /// the array is marshalled entry by entry. Changing any of them shifts every field after
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RmUniqueProcess[]? rgApplications, uint nServices, string[]? rgsServiceNames);

        /// <summary>
        /// [In, Out] makes the marshaller copy the filled entries back into the managed array.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RmProcessInfo[]? rgAffectedApps, out uint lpdwRebootReasons);
    }
}
