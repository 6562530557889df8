/*
 * Reports whether files are held open by other processes, and names those processes. IsLocked is a
 * quick check that tries an exclusive open. GetLockingProcesses starts a Restart Manager session,
 * registers the paths, reads the process list and ends the session. A failure at any step gives an
 * empty list rather than an exception. The private structs mirror the native layouts that
 * RmGetList fills.
 */
using System.Runtime.InteropServices;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Tests files for locks by opening them exclusively, and asks the Windows Restart Manager
/// (rstrtmgr.dll) which processes hold them.
/// </summary>
public sealed class RestartManagerLockProbe : ILockProbe
{
    /// <summary>
    /// Win32 ERROR_MORE_DATA, which RmGetList returns while the array is too small for the
    /// processes it found.
    /// </summary>
    private const int ErrorMoreData = 234;
    private const int CchRmMaxAppName = 255;
    private const int CchRmMaxSvcName = 63;
    private const int CchRmSessionKey = 32;

    /// <summary>True when the file exists and another process keeps it from being opened exclusively.</summary>
    public bool IsLocked(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only or access-denied file is not held by a process; the copy reports it.
            return false;
        }
    }

    /// <summary>
    /// "name (PID n)" for every process the Restart Manager reports for the files; empty when it
    /// cannot tell.
    /// </summary>
    public IReadOnlyList<string> GetLockingProcesses(IReadOnlyCollection<string> paths)
    {
        // The key buffer holds the session key plus its terminating null; a failed start returns
        // before the try, so no session is ended.
        if (RmStartSession(out uint session, 0, new char[CchRmSessionKey + 1]) != 0)
        {
            return [];
        }

        try
        {
            string[] files = paths.ToArray();
            if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0)
            {
                return [];
            }

            uint needed = 0;
            uint count;
            RmProcessInfo[] processes;
            int result;
            // The first pass sends count 0 and learns needed; for example, needed 3 gives error
            // 234, then the next pass allocates 3 slots and fills them. The loop runs again if
            // more processes appear between calls.
            do
            {
                count = needed;
                processes = new RmProcessInfo[count];
                result = RmGetList(session, out needed, ref count, processes, out _);
            }
            while (result == ErrorMoreData);

            if (result != 0)
            {
                return [];
            }

            // RmGetList sets count to the number of slots it filled, so only those are read.
            return processes.Take((int)count)
                .Select(p => $"{p.strAppName} (PID {p.Process.dwProcessId})")
                .ToList();
        }
        finally
        {
            RmEndSession(session);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;

        /// <summary>
        /// Sizes include the terminating null and fields keep the native order; changing either
        /// shifts every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string strServiceShortName;

        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, [Out] char[] strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RmUniqueProcess[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RmProcessInfo[] rgAffectedApps, out uint lpdwRebootReasons);
}
