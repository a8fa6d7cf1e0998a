using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Aggregator.Agent.Core.SystemInfo
{
    /// <summary>
    /// The machine's physical memory at the time of construction (kernel32 GlobalMemoryStatusEx).
    /// </summary>
    internal sealed class MemorySnapshot
    {
        internal const ulong MB = 1024 * 1024;

        private readonly MEMORYSTATUSEX status = new MEMORYSTATUSEX();

        internal MemorySnapshot()
        {
            // GlobalMemoryStatusEx fails unless dwLength holds the structure size before the call.
            status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (!GlobalMemoryStatusEx(status))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        internal ulong GetTotalMemoryInMB()
        {
            // Integer division truncates: 1,610,612,736 bytes gives 1536, and anything under
            // 1,048,576 bytes gives 0.
            return status.ullTotalPhys / MB;
        }

        internal ulong GetPhysicalAvailableInMB()
        {
            return status.ullAvailPhys / MB;
        }

        /// <summary>
        /// A class, so it is passed by reference and [In, Out] copies the results back. Field order
        /// must match the native MEMORYSTATUSEX.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);
    }
}
