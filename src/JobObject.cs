/*
 * Creates one kill-on-close job object on first use and adds processes to it. Attach forces the
 * lazy creation and then assigns the process handle. Each failing Win32 call throws Win32Exception
 * built from the last error, which SetLastError = true keeps.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelreRen;

/// <summary>
/// A Windows job object that kills its processes when TelreRen ends, even when it crashes: the
/// handle is never closed, so Windows closes it with the process and ends the job.
/// </summary>
public static class JobObject
{
    const int ExtendedLimitInformation = 9;
    const uint KillOnJobClose = 0x2000;
    /// <summary>
    /// Lazy puts off creation until the first Attach and runs Create only once across threads. If
    /// Create throws, Lazy keeps that exception and every later Attach rethrows it.
    /// </summary>
    static readonly Lazy<IntPtr> job = new(Create);

    /// <summary>
    /// The three structs follow the native extended-limit layout field for field. The UIntPtr
    /// fields take the pointer size, so Marshal.SizeOf gives the length the current bitness
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits { public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags; public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    static IntPtr Create()
    {
        var handle = CreateJobObject(IntPtr.Zero, null);
        if (handle == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        // Only the kill-on-close flag is set and every other field stays zero, so no time, memory
        // or process-count limit applies.
        var limits = new ExtendedLimits { Basic = new BasicLimits { LimitFlags = KillOnJobClose } };
        if (!SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, Marshal.SizeOf<ExtendedLimits>()))
            throw new System.ComponentModel.Win32Exception();
        return handle;
    }

    public static void Attach(Process process)
    {
        if (!AssignProcessToJobObject(job.Value, process.Handle)) throw new System.ComponentModel.Win32Exception();
    }
}
