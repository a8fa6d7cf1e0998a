/*
 * Reads the connected Wi-Fi interfaces through the native Wifi API. The constructor opens a client
 * handle, QueryConnectedInterfaces lists the interfaces and queries the current connection of each
 * connected one, and Dispose closes the handle, so the calls must follow that order. Every buffer
 * the API returns is freed in a finally block, even when marshalling throws. A nonzero native
 * result becomes a Win32Exception, so the constructor and the query throw instead of returning
 * partial data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Aggregator.Agent.Core.SystemInfo
{
    /// <summary>
    /// The connected wireless interfaces and their current connections, through the Native Wifi API (wlanapi.dll).
    /// </summary>
    internal sealed class WlanQuery : IDisposable
    {
        private const int ClientVersion = 2;
        private const int StateConnected = 1;
        private const int OpcodeCurrentConnection = 7;

        private IntPtr handle;

        internal WlanQuery()
        {
            uint negotiatedVersion;
            // A failure throws out of the constructor, so no instance exists that needs disposing.
            Check(WlanOpenHandle(ClientVersion, IntPtr.Zero, out negotiatedVersion, out handle));
        }

        internal List<WlanQueryResult> QueryConnectedInterfaces()
        {
            var results = new List<WlanQueryResult>();
            IntPtr list;
            Check(WlanEnumInterfaces(handle, IntPtr.Zero, out list));
            try
            {
                // The native list starts with two 4-byte fields, the first of them the item count,
                // so the items begin 8 bytes in; item i lies at list + 8 + i * itemSize.
                var count = Marshal.ReadInt32(list);
                // The managed layout must match the native item size: a 16-byte Guid, 256 UTF-16
                // characters (512 bytes) and a 4-byte int, 532 bytes in total.
                var itemSize = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));
                for (var i = 0; i < count; i++)
                {
                    var info = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8 + i * itemSize), typeof(WLAN_INTERFACE_INFO));
                    // Only connected interfaces are queried. If the query of one fails, it throws
                    // and ends the whole call, but the list is still freed.
                    if (info.isState == StateConnected)
                    {
                        results.Add(QueryConnection(info));
                    }
                }
            }
            finally
            {
                WlanFreeMemory(list);
            }
            return results;
        }

        private WlanQueryResult QueryConnection(WLAN_INTERFACE_INFO info)
        {
            uint size;
            IntPtr data;
            int valueType;
            var guid = info.InterfaceGuid;
            // The API allocates the connection buffer; it is freed in the finally block below.
            Check(WlanQueryInterface(handle, ref guid, OpcodeCurrentConnection, IntPtr.Zero, out size, out data, out valueType));
            try
            {
                var connection = (WLAN_CONNECTION_ATTRIBUTES)Marshal.PtrToStructure(data, typeof(WLAN_CONNECTION_ATTRIBUTES));
                var association = connection.wlanAssociationAttributes;
                return new WlanQueryResult
                {
                    Description = info.strInterfaceDescription,
                    SSID = Encoding.UTF8.GetString(association.dot11Ssid.ucSSID, 0, (int)association.dot11Ssid.uSSIDLength),
                    SignalQuality = association.wlanSignalQuality,
                    ReceiveRate = association.ulRxRate,
                    TransmissionRate = association.ulTxRate
                };
            }
            finally
            {
                WlanFreeMemory(data);
            }
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if (handle != IntPtr.Zero)
            {
                WlanCloseHandle(handle, IntPtr.Zero);
                handle = IntPtr.Zero;
            }
        }

        private static void Check(int error)
        {
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// Field order, types and fixed sizes in these structs must match the native layouts
        /// exactly, or PtrToStructure reads the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            public int isState;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DOT11_SSID
        {
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_ASSOCIATION_ATTRIBUTES
        {
            public DOT11_SSID dot11Ssid;
            public int dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public int dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_ATTRIBUTES
        {
            public int isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            /// <summary>
            /// This struct is embedded inline, not held by a pointer, so it is marshalled as part
            /// of the parent.
            /// </summary>
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
        }

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid, int opCode, IntPtr pReserved, out uint pdwDataSize, out IntPtr ppData, out int pWlanOpcodeValueType);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);
    }
}
