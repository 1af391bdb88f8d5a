using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// A Windows job object with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, so closing its handle, or the tray
/// dying, ends every process in it.
/// </summary>
internal static class Job
{
    private const int ExtendedLimitInformation = 9, KillOnJobClose = 0x2000, SetQuota = 0x0100, Terminate = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimit { public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags; public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimit { public BasicLimit Basic; public ulong ReadOperations, WriteOperations, OtherOperations, ReadTransfer, WriteTransfer, OtherTransfer; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int type, ref ExtendedLimit info, int length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(int access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);

    public static IntPtr CreateKillOnClose()
    {
        IntPtr job = CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) return IntPtr.Zero;
        var info = new ExtendedLimit();
        info.Basic.LimitFlags = KillOnJobClose;
        if (SetInformationJobObject(job, ExtendedLimitInformation, ref info, Marshal.SizeOf(info))) return job;
        CloseHandle(job);
        return IntPtr.Zero;
    }

    /// <summary>
    /// The process is opened by its id rather than through Process.Handle, so a kernel32 that only
    /// knows process ids can hold it.
    /// </summary>
    public static Process Start(IntPtr job, string file, string script, string folder)
    {
        var process = Process.Start(new ProcessStartInfo(file, "\"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder });
        IntPtr handle = OpenProcess(SetQuota | Terminate, false, process.Id);
        bool assigned = handle != IntPtr.Zero && AssignProcessToJobObject(job, handle);
        int error = Marshal.GetLastWin32Error();
        if (handle != IntPtr.Zero) CloseHandle(handle);
        if (assigned) return process;
        // A process outside the job would outlive the tray, so it is not left running.
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
        throw new Win32Exception(error);
    }

    public static void Close(IntPtr job) { CloseHandle(job); }
}
