/*
 * Asks the Windows Restart Manager which processes hold a file open, so a locked export or update
 * file can name the program to close. Where the Restart Manager is not there (not Windows) or
 * fails, no process is known and the list is empty.
 */
using System.Runtime.InteropServices;

namespace WelviRo;

/// <summary>Finds the processes that hold a file open.</summary>
public static class FileLockHelper
{
    /// <summary>A process that holds a file open; its text is the program name and id.</summary>
    public sealed record LockingProcess(int ProcessId, string Name)
    {
        public override string ToString() => $"{Name} (PID {ProcessId})";
    }

    /// <summary>The locking processes joined with commas, or null when none is known.</summary>
    public static string? GetLockingProcessesDescription(string path)
    {
        var processes = GetLockingProcesses(path);
        return processes.Count == 0 ? null : string.Join(", ", processes);
    }

    public static List<LockingProcess> GetLockingProcesses(string path)
    {
        var result = new List<LockingProcess>();
        try
        {
            if (RmStartSession(out uint session, 0, Guid.NewGuid().ToString()) != 0) return result;
            try
            {
                if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0) return result;
                uint needed, count = 0, reasons = 0;
                int rc = RmGetList(session, out needed, ref count, null, ref reasons);
                if (rc != ErrorMoreData || needed == 0) return result;
                var infos = new RmProcessInfo[needed];
                count = needed;
                if (RmGetList(session, out needed, ref count, infos, ref reasons) != 0) return result;
                for (int i = 0; i < count; i++)
                    result.Add(new LockingProcess(infos[i].Process.ProcessId, infos[i].AppName));
            }
            finally
            {
                RmEndSession(session);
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
    private static extern int RmStartSession(out uint session, int flags, string key);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] names, uint apps, RmUniqueProcess[]? processes, uint services, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[]? infos, ref uint rebootReasons);
}
