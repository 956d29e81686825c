/*
 * Wraps a Windows job object that holds one process. The constructor creates an unnamed job, sets
 * a limit flag through the extended limit structure and assigns the process, and Dispose closes
 * the job handle.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace Cage.GuestClipboard;
internal sealed class GuestProcessJob : IDisposable {
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool SetInformationJobObject(IntPtr job, int type, ref Limits limits, uint size);
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr handle);
	private IntPtr handle;
	internal GuestProcessJob(Process process) {
		handle = CreateJobObject(IntPtr.Zero, null);
		if (handle == IntPtr.Zero) throw new Win32Exception();
		// On any failure the handle is closed before the exception is rethrown; Win32Exception
		// picks up the last error recorded by the failing call.
		try {
			var limits = new Limits();
			limits.Basic.Flags = 0x2000;
			if (!SetInformationJobObject(handle, 9, ref limits,
					(uint)Marshal.SizeOf<Limits>())
				|| !AssignProcessToJobObject(handle, process.Handle)) throw new Win32Exception();
		} catch { Dispose(); throw; }
	}
	public void Dispose() {
		// Swapping in zero first means the handle is closed at most once, even when Dispose is
		// called repeatedly or concurrently.
		var job = Interlocked.Exchange(ref handle, IntPtr.Zero);
		if (job != IntPtr.Zero) _ = CloseHandle(job);
	}
	[StructLayout(LayoutKind.Sequential)] private struct Basic {
		internal long ProcessTime, JobTime; internal uint Flags;
		internal nuint MinWorking, MaxWorking; internal uint Active;
		internal nuint Affinity; internal uint Priority, Scheduling;
	}
	[StructLayout(LayoutKind.Sequential)] private struct IO {
		internal ulong ReadOperations, WriteOperations, OtherOperations;
		internal ulong ReadBytes, WriteBytes, OtherBytes;
	}
	/// <summary>
	/// Field order and widths must match the native layout, because its size is passed to the
	/// kernel with it; nuint keeps the pointer-sized fields correct on both 32-bit and 64-bit.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] private struct Limits {
		internal Basic Basic; internal IO IO;
		internal nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
	}
}
