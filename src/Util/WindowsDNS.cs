using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net;
using System.Linq;

namespace Aggregator.Agent.Util {
    public static class WindowsDNS
    {
        /// <summary>
        /// This declaration of the DnsQuery_W function allows you to specify a question type(wtype parameter)
        /// and also lets you specify how the function should behave
        /// (for example, whether it should send a UDPpacket rather then a TCP/IP packet).
        /// When the Options parameter is set to DNS_QUERY_STANDARD, the DnsQuery_W function is same as gethostbyname.
        /// </summary>
        /// <param name="lpstrName">Fully qualified name of the DNS resource.</param>
        /// <param name="wType">Resource record type.</param>
        /// <param name="Options">Combination of one or more of the query options.</param>
        /// <param name="notUsed">notUsed</param>
        /// <param name="ppQueryResultsSet">Receives a pointer to the list of returned records.</param>
        /// <param name="pReserved">Reserved; must be NULL.</param>
        /// <returns>If the function succeeds, it returns ERROR_SUCCESS. If it fails, it returns ERROR_INVALID_NAME or DNS_ERROR_RCODE_NAME_ERROR, depending on the error that caused the failure.</returns>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        public static extern Int32 DnsQuery(
                    [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpstrName,
                    WindowsDNS.DnsRecordTypes wType,
                    WindowsDNS.DnsQueryOptions Options,
                    IntPtr notUsed,
                    ref IntPtr ppQueryResultsSet,
                    IntPtr pReserved);

        /// <summary>
        /// Releases a list returned by DnsQuery. DnsFreeRecordList frees the whole chain together
        /// with the names and data its records point to.
        /// </summary>
        [DllImport("dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void DnsRecordListFree(IntPtr pRecordList, DNS_FREE_TYPE FreeType);

        /// <summary>
        /// This matches the twenty Address bytes in DNS_ATMA_DATA.
        /// </summary>
        public const int DNS_ATMA_MAX_ADDR_LENGTH = 20;
        public const int DNS_ATMA_FORMAT_E164 = 1;
        public const int DNS_ATMA_FORMAT_AESA = 2;
        /// <summary>
        /// These values are passed straight to DnsRecordListFree and must stay as numbered.
        /// </summary>
        public enum DNS_FREE_TYPE
        {
            DnsFreeFlat = 0,
            DnsFreeRecordList = 1,
            DnsFreeParsedMessageFields = 2
        }
        /// <summary>
        /// Options combine with a bitwise OR. DNS_QUERY_STANDARD is 0, meaning no option is set.
        /// </summary>
        [Flags]
        public enum DnsQueryOptions
        {
            /// <summary>
            /// Standard DNS query that goes out through DNS servers looking for the answer.
            /// </summary>
            DNS_QUERY_STANDARD = 0x00000000,
            /// <summary>
            /// If specified, DnsQuery returns DNS_RCODE_NOERROR if a truncated response is received from a UDP server, 
            /// even if there are no answers in the buffer. 
            /// The administrator can check the returned DNS_RECORD to check if it has been truncated. 
            /// If this value is not set, DnsQuery treats a truncated response as an error. 
            /// Note: This value is not valid for TCP queries. TCP queries return DNS_RCODE_NOERROR even if there are no answers.
            /// </summary>
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x00000001,
            /// <summary>
            /// If specified, forces DnsQuery to use TCP protocol instead of the default UDP protocol.
            /// </summary>
            DNS_QUERY_USE_TCP_ONLY = 0x00000002,
            /// <summary>
            /// If specified, forces DnsQuery to query only the specified name server and return the appropriate response.
            /// Used in situations where an ambiguous response is not being meaningfully processed and you need to query each name server individually.
            /// </summary>
            DNS_QUERY_NO_RECURSION = 0x00000004,
            /// <summary>
            /// Specifies that the client wants to bypass any local response entries and get the RDATA response from the server. 
            /// This is useful in resolver debugging situations.
            /// </summary>
            DNS_QUERY_BYPASS_CACHE = 0x00000008,
            /// <summary>
            /// If specified, satisfies the query locally, or as a cached hit. 
            /// No packets are sent to the network. Answers can only be returned from the resolver cache, the Hosts file or the Local Area Network Manager (LMHOSTS) file.
            /// Note that the Windows resolver cache contains cached responses to both network queries as well as results from queries 
            /// that are satisfied using the Hosts or LMHOSTS files. 
            /// In addition, the cache lookup only finds entries that are not time-expired; that is, data values within their TTL lifetimes.
            /// </summary>
            DNS_QUERY_NO_WIRE_QUERY = 0x00000010,
            /// <summary>
            /// If specified, does not query the local resolver cache and only queries the network.
            /// </summary>
            DNS_QUERY_NO_LOCAL_NAME = 0x00000020,
            /// <summary>
            /// If specified, does not use the local Hosts file for name resolution processing but still uses the adapter DNS cache for recently cached responses that were received from remote servers. 
            /// This is useful when you have information that you know to be bad in the Hosts file.
            /// </summary>
            DNS_QUERY_NO_HOSTS_FILE = 0x00000040,
            /// <summary>
            /// If specified, does not query the NetBT namespace.
            /// </summary>
            DNS_QUERY_NO_NETBT = 0x00000080,
            /// <summary>
            /// If specified, the query is performed using the network only, bypassing local information.
            /// </summary>
            DNS_QUERY_WIRE_ONLY = 0x00000100,
            /// <summary>
            /// If specified, DnsQuery returns the whole response message.
            /// </summary>
            DNS_QUERY_RETURN_MESSAGE = 0x00000200,
            /// <summary>
            /// If specified, the query uses multicast name resolution only and does not use DNS.
            /// </summary>
            DNS_QUERY_MULTICAST_ONLY = 0x00000400,
            /// <summary>
            /// If specified, does not send a multicast name query for fqdn's of all single-label name query types.
            /// </summary>
            DNS_QUERY_NO_MULTICAST = 0x00000800,
            /// <summary>
            /// If specified, treats fqdn as absolute even if unqualified, and forces network queries for this query instead of Hosts file query.
            /// </summary>
            DNS_QUERY_TREAT_AS_FQDN = 0x00001000,
            /// <summary>
            /// If specified, does not return negative Plug and Play (PnP) records.
            /// </summary>
            DNS_QUERY_ADDRCONFIG = 0x00002000,
            /// <summary>
            /// If specified, tells the resolver to look in both IPv4 and IPv6 name space, for name resolution processing.
            /// </summary>
            DNS_QUERY_DUAL_ADDR = 0x00004000,
            /// <summary>
            /// If specified, causes multicast queries to wait the full timeout interval for all available responses. Default behavior (if this flag is not set) is to return after the first response. 
            /// This flag is used in some instances of multicast name lookup, although it will not be used in conventional processing.
            /// </summary>
            DNS_QUERY_MULTICAST_WAIT = 0x00020000,
            /// <summary>
            /// If specified, ensures authentication of multicast responses.
            /// </summary>
            DNS_QUERY_MULTICAST_VERIFY = 0x00040000,
            /// <summary>
            /// If specified, prevents the resolver from resetting returned TTL values. DnsQuery() might reset TTL values to be 0 TTL for best efficiency since it is caching the responses.
            /// </summary>
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,
            /// <summary>
            /// If specified, prevents the resolver from processing unicode strings and returning DNS_ERROR_INVALID_NAME for any query involving a unicode name in order to protect the calling API. 
            /// Use this flag when IDNS is present and you want to process and encode all UTF16 strings to raw UTF8 so no more IDNS processing is done and all names are processed the same as ANSI names.
            /// </summary>
            DNS_QUERY_DISABLE_IDN_ENCODING = 0x00200000,
            DNS_QUERY_APPEND_MULTILABEL = 0x00800000,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            DNS_QUERY_RESERVED = unchecked((int)0xF0000000)
        }
        /// <summary>
        /// The underlying type is ushort to match the WORD type field of the native record. Some
        /// names share a value: TEXT and TXT, ALL and ANY, WINSR and NBSTAT. A switch can name only
        /// one of each pair, and ToString may print either name.
        /// </summary>
        public enum DnsRecordTypes : ushort
        {
            DNS_TYPE_A = 0x0001,
            DNS_TYPE_NS = 0x0002,
            DNS_TYPE_MD = 0x0003,
            DNS_TYPE_MF = 0x0004,
            DNS_TYPE_CNAME = 0x0005,
            DNS_TYPE_SOA = 0x0006,
            DNS_TYPE_MB = 0x0007,
            DNS_TYPE_MG = 0x0008,
            DNS_TYPE_MR = 0x0009,
            DNS_TYPE_NULL = 0x000a,
            DNS_TYPE_WKS = 0x000b,
            DNS_TYPE_PTR = 0x000c,
            DNS_TYPE_HINFO = 0x000d,
            DNS_TYPE_MINFO = 0x000e,
            DNS_TYPE_MX = 0x000f,
            DNS_TYPE_TEXT = 0x0010,
            DNS_TYPE_TXT = DNS_TYPE_TEXT, /* RFC 1035 */
            DNS_TYPE_RP = 0x0011,
            DNS_TYPE_AFSDB = 0x0012,
            DNS_TYPE_X25 = 0x0013,
            DNS_TYPE_ISDN = 0x0014,
            DNS_TYPE_RT = 0x0015,
            DNS_TYPE_NSAP = 0x0016,
            DNS_TYPE_NSAPPTR = 0x0017,
            DNS_TYPE_SIG = 0x0018,
            DNS_TYPE_KEY = 0x0019,
            DNS_TYPE_PX = 0x001a,
            DNS_TYPE_GPOS = 0x001b,
            DNS_TYPE_AAAA = 0x001c,
            DNS_TYPE_LOC = 0x001d,
            DNS_TYPE_NXT = 0x001e,
            DNS_TYPE_EID = 0x001f,
            DNS_TYPE_NIMLOC = 0x0020,
            DNS_TYPE_SRV = 0x0021, /* RFC 2052 */
            DNS_TYPE_ATMA = 0x0022, /* ATM Forum */
            DNS_TYPE_NAPTR = 0x0023, /* RFC 2168 */
            DNS_TYPE_KX = 0x0024,
            DNS_TYPE_CERT = 0x0025,
            DNS_TYPE_A6 = 0x0026,
            DNS_TYPE_DNAME = 0x0027,
            DNS_TYPE_SINK = 0x0028,
            DNS_TYPE_OPT = 0x0029, /* 41 */
            //
            //  DNSSEC types
            //

            DNS_TYPE_DS = 0x002b, /* 43  RFC 4034 */
            DNS_TYPE_RRSIG = 0x002e, /* 46  RFC 4034 */
            DNS_TYPE_NSEC = 0x002f, /* 47  RFC 4034 */
            DNS_TYPE_DNSKEY = 0x0030, /* 48  RFC 4034 */

            //
            //  record types newly defined in RFC2535bis
            //

            DNS_TYPE_DHCID = 0x0031, /* 49  dhcid-00 */
            DNS_TYPE_UINFO = 0x0064,
            DNS_TYPE_UID = 0x0065,
            DNS_TYPE_GID = 0x0066,
            DNS_TYPE_UNSPEC = 0x0067,
            DNS_TYPE_ADDRS = 0x00f8,
            DNS_TYPE_TKEY = 0x00f9, /* RFC 2930 */
            DNS_TYPE_TSIG = 0x00fa, /* RFC 2930 */
            DNS_TYPE_IXFR = 0x00fb,
            DNS_TYPE_AFXR = 0x00fc,
            DNS_TYPE_MAILB = 0x00fd,
            DNS_TYPE_MAILA = 0x00fe,
            DNS_TYPE_ALL = 0x00ff,
            DNS_TYPE_ANY = 0x00ff,

            DNS_TYPE_WINS = 0xFF01,
            DNS_TYPE_WINSR = 0xFF02,
            DNS_TYPE_NBSTAT = (DNS_TYPE_WINSR),
        }
        /// <summary>
        /// Resolves Fqdn to one address of the requested family and stores it with an expiry time.
        /// Returns true only when Address was replaced. It returns false for an empty name, an IP
        /// literal, an entry whose TTL has not yet expired, a failed query, or an answer with no
        /// usable address. In those cases the item is left as it was.
        /// </summary>
        private static bool Refresh(ref RefreshData refreshItem) {
            if (String.IsNullOrEmpty(refreshItem.Fqdn))
            {
                return false;
            }
            IPAddress ignoredAddress;
            // A literal address needs no lookup, so the item is left unchanged.
            if (IPAddress.TryParse(refreshItem.Fqdn, out ignoredAddress)) {
                return false;
            }
            DateTime now = DateTime.Now;
            // A null expiration means the name was never resolved, so the first call always
            // queries. The expiration only advances on success, so after a failure the next call
            // queries again.
            if ((refreshItem.DnsTtlExpiration == null) || (now > refreshItem.DnsTtlExpiration)) {
                List<RecordData> data = new List<RecordData>();
                // Every family other than InterNetwork, not only InterNetworkV6, queries AAAA
                // records.
                DnsRecordTypes queryType = (AddressFamily.InterNetwork == refreshItem.Family)
                    ? WindowsDNS.DnsRecordTypes.DNS_TYPE_A
                    : WindowsDNS.DnsRecordTypes.DNS_TYPE_AAAA;
                IntPtr pointer = IntPtr.Zero;
                try
                {
                    // A property cannot be passed by ref, so the name is copied to a local before
                    // the call.
                    String fqdn = refreshItem.Fqdn;
                    var queryResult = WindowsDNS.DnsQuery(ref fqdn, queryType, WindowsDNS.DnsQueryOptions.DNS_QUERY_STANDARD, IntPtr.Zero, ref pointer, IntPtr.Zero);
                    // Any nonzero status is a failure. The finally block still frees whatever list
                    // was returned.
                    if (queryResult != 0)
                    {
                        return false;
                    }
                    else
                    {
                        IntPtr current = pointer;
                        DNS_RECORD dnsRecord;
                        while (!current.Equals(IntPtr.Zero))
                        {

                            dnsRecord = (DNS_RECORD)Marshal.PtrToStructure(current, typeof(DNS_RECORD));

                            // A type value with no matching name still casts. It prints as a
                            // number in GetRecords.
                            WindowsDNS.DnsRecordTypes type = (WindowsDNS.DnsRecordTypes)dnsRecord.wType;
                            IPAddress address = null;
                            switch (type)
                            {
                                case WindowsDNS.DnsRecordTypes.DNS_TYPE_A:
                                    address = dnsRecord.Data.A.IPAddressObject;
                                    break;

                                case WindowsDNS.DnsRecordTypes.DNS_TYPE_AAAA:
                                    address = ConvertAAAAToIpAddress(dnsRecord.Data.AAAA);
                                    break;

                                // A CNAME record carries a name, not an address. It adds nothing
                                // here, but the loop still follows pNext to the address records
                                // after it.
                                case WindowsDNS.DnsRecordTypes.DNS_TYPE_CNAME:
                                    break;
                            }
                            // Record types that are not handled leave address null and are
                            // skipped.
                            if (address != null)
                            {
                                data.Add(
                                    new RecordData()
                                    {
                                        Address = address,
                                        DnsTTL = dnsRecord.dwTtl
                                    });
                            }

                            current = dnsRecord.pNext;
                        }

                        // This happens when the answer held only CNAME records or other record
                        // types.
                        if (!data.Any())
                        {
                            return false;
                        }
                        // Shuffles the records so that repeated refreshes spread across all
                        // returned addresses. Each element gets a random sort key. A single record
                        // skips the shuffle.
                        if (data.Count > 1)
                        {
                            Random random = new Random();
                            data = data.OrderBy(each => random.Next()).ToList();
                        }
                        // After the shuffle, the first element is a random pick from the list.
                        RecordData chosenRecord = data[0];
                        refreshItem.Address = chosenRecord.Address;
                        // The record TTL is capped at MaxTTL. With a TTL of 3600 the entry expires
                        // at now + 1800 s; with a TTL of 60 it expires at now + 60 s. A TTL of 0
                        // expires at once, so the next call queries again.
                        refreshItem.DnsTtlExpiration = now.AddSeconds(Math.Min(chosenRecord.DnsTTL, WindowsDNS.MaxTTL));
                        return true;
                    }
                } finally {
                    // The pointer stays zero when the query returned no list, and zero must not be
                    // freed.
                    if (pointer != IntPtr.Zero)
                    {
                        WindowsDNS.DnsRecordListFree(pointer, WindowsDNS.DNS_FREE_TYPE.DnsFreeRecordList);
                    }
                    data.Clear();
                }
            }
            // Reached only when the cached entry has not yet expired. Address keeps its previous
            // value.
            return false;
        }
        /// <summary>
        /// Upper bound in seconds (30 minutes) on how long a resolved address is kept before it is
        /// resolved again.
        /// </summary>
        private const int MaxTTL = 1800;

        /// <summary>
        /// Prints every record returned for domain and type to the console. All native strings are
        /// read inside the try block, before the list is freed.
        /// </summary>
        private static void GetRecords(String domain, DnsRecordTypes type)
        {
            IntPtr pointer = IntPtr.Zero;
            try
            {
                // domain is a parameter copy, so the caller's variable is not changed by the
                // by-ref call.
                var queryResult = WindowsDNS.DnsQuery(ref domain, type, WindowsDNS.DnsQueryOptions.DNS_QUERY_STANDARD, IntPtr.Zero, ref pointer, IntPtr.Zero);

                if (queryResult != 0)
                {
                    Console.WriteLine("Query failed with status {0}", queryResult);
                }
                else
                {
                    Console.WriteLine("Processing records for type {0} ({1})", type, (ushort)type);
                    DNS_RECORD dnsRecord;
                    IntPtr current = pointer;
                    while (!current.Equals(IntPtr.Zero))
                    {

                        dnsRecord = (DNS_RECORD)Marshal.PtrToStructure(current, typeof(DNS_RECORD));

                        WindowsDNS.DnsRecordTypes recType = (WindowsDNS.DnsRecordTypes)dnsRecord.wType;
                        Console.WriteLine(" Processing record type {0}", recType);
                        String ipaddress = null;
                        switch (recType)
                        {
                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_A:
                                ipaddress = ConvertUintToIpAddress(dnsRecord.Data.A.IpAddress).ToString();
                                break;

                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_CNAME:
                                // These strings live inside the native record list, not in the
                                // copied struct. They must be read before DnsRecordListFree runs
                                // in the finally block.
                                ipaddress = Marshal.PtrToStringAuto( dnsRecord.Data.CNAME.pNameHost);
                                break;
                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_MX:
                                ipaddress = string.Format(" Preference: {0} NameExchange: {1}", dnsRecord.Data.MX.wPreference, Marshal.PtrToStringAuto(dnsRecord.Data.MX.pNameExchange));
                                break;
                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_NS:
                                ipaddress = Marshal.PtrToStringAuto(dnsRecord.Data.NS.pNameHost);
                                break;
                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_SOA:
                                ipaddress = string.Format(" Primary: {0} Name admin: {1} Refresh: {2} DefaultTtl: {3} Expire: {4} Retry: {5} Serial: {6}", Marshal.PtrToStringAuto(dnsRecord.Data.SOA.pNamePrimaryServer), Marshal.PtrToStringAuto(dnsRecord.Data.SOA.pNameAdministrator), dnsRecord.Data.SOA.dwRefresh, dnsRecord.Data.SOA.dwDefaultTtl, dnsRecord.Data.SOA.dwExpire, dnsRecord.Data.SOA.dwRetry, dnsRecord.Data.SOA.dwSerialNo);
                                break;
                            case WindowsDNS.DnsRecordTypes.DNS_TYPE_TEXT:
                                // Only the first string of the record is read; dwStringCount is
                                // not used.
                                ipaddress = Marshal.PtrToStringAuto(dnsRecord.Data.TXT.pStringArray);                                
                                break;
                            // AAAA, PTR, SRV and all other types land here, and only their type
                            // name is printed.
                            default:
                                ipaddress = string.Format("UNKNOWN type {0}", recType);
                                break;
                        }
                        Console.WriteLine("  record data -> {0}", ipaddress);
                        current = dnsRecord.pNext;
                    }
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero)
                {
                    WindowsDNS.DnsRecordListFree(pointer, WindowsDNS.DNS_FREE_TYPE.DnsFreeRecordList);
                }
            }
        }

        /// <summary>
        /// One address from the answer together with its TTL in seconds.
        /// </summary>
        private class RecordData
        {
            internal IPAddress Address;
            internal uint DnsTTL;
        }
        /// <summary>
        /// RefreshData is a struct, so Refresh takes it by ref. Passed by value, the new Address
        /// and expiration would be written to a copy and lost.
        /// </summary>
        private struct RefreshData
        {
            internal IPAddress Address { get; set; }
            internal DateTime? DnsTtlExpiration { get; set; }
            internal String Fqdn { get; }
            internal AddressFamily Family { get; }

            /// <summary>
            /// Starts with a null expiration, so the first Refresh always queries.
            /// </summary>
            internal RefreshData(String fqdn, AddressFamily family)
            {
                Fqdn = fqdn;
                Family = family;
                Address = null;
                DnsTtlExpiration = null;
            }
        }

        /// <summary>
        /// Parses a windows style uint to an IP address
        /// </summary>
        /// <param name="ipAddress">Ip address (uint)</param>
        /// <returns></returns>
        public static IPAddress ConvertUintToIpAddress(uint ipAddress)
        {
            IPAddress address = new IPAddress(new byte[4]
            {
                (byte) (ipAddress & 0xFF),
                (byte) ((ipAddress & 0xFF00) >> 8),
                (byte) ((ipAddress & 0xFF0000) >> 16),
                (byte) ((ipAddress & 0xFF000000) >> 24)
            });
            return address;
        }

        public static IPAddress ConvertAAAAToIpAddress(WindowsDNS.DNS_AAAA_DATA data)
        {
            // Each UInt32 holds four consecutive address bytes in memory order, so each one is
            // unpacked low byte first. Ip6Address0 = 0x0000B80D gives the leading bytes 0D, B8,
            // 00, 00.
            IPAddress address = new IPAddress( new byte[16] {
                (byte) (data.Ip6Address0 & 0xFF),
                (byte) ((data.Ip6Address0 & 0xFF00) >> 0x8),
                (byte) ((data.Ip6Address0 & 0xFF0000) >> 0x10),
                (byte) ((data.Ip6Address0 & 0xFF000000) >> 0x18),
                (byte) (data.Ip6Address1 & 0xFF),
                (byte) ((data.Ip6Address1 & 0xFF00) >> 0x8),
                (byte) ((data.Ip6Address1 & 0xFF0000) >> 0x10),
                (byte) ((data.Ip6Address1 & 0xFF000000) >> 0x18),
                (byte) (data.Ip6Address2 & 0xFF),
                (byte) ((data.Ip6Address2 & 0xFF00) >> 0x8),
                (byte) ((data.Ip6Address2 & 0xFF0000) >> 0x10),
                (byte) ((data.Ip6Address2 & 0xFF000000) >> 0x18),
                (byte) (data.Ip6Address3 & 0xFF),
                (byte) ((data.Ip6Address3 & 0xFF00) >> 0x8),
                (byte) ((data.Ip6Address3 & 0xFF0000) >> 0x10),
                (byte) ((data.Ip6Address3 & 0xFF000000) >> 0x18)
            });
            return address;
        }

        /// <summary>
        /// Every member overlays offset 0, mirroring the native union. Only the member matching
        /// DNS_RECORD.wType holds meaningful data. Upper-case and mixed-case names of the same
        /// member alias the same bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DataUnion
        {
            [FieldOffset(0)] public DNS_A_DATA A;
            [FieldOffset(0)] public DNS_SOA_DATA SOA;
            [FieldOffset(0)] public DNS_SOA_DATA Soa;
            [FieldOffset(0)] public DNS_PTR_DATA PTR;
            [FieldOffset(0)] public DNS_PTR_DATA Ptr;
            [FieldOffset(0)] public DNS_PTR_DATA NS;
            [FieldOffset(0)] public DNS_PTR_DATA Ns;
            [FieldOffset(0)] public DNS_PTR_DATA CNAME;
            [FieldOffset(0)] public DNS_PTR_DATA Cname;
            [FieldOffset(0)] public DNS_PTR_DATA DNAME;
            [FieldOffset(0)] public DNS_PTR_DATA Dname;
            [FieldOffset(0)] public DNS_PTR_DATA MB;
            [FieldOffset(0)] public DNS_PTR_DATA Mb;
            [FieldOffset(0)] public DNS_PTR_DATA MD;
            [FieldOffset(0)] public DNS_PTR_DATA Md;
            [FieldOffset(0)] public DNS_PTR_DATA MF;
            [FieldOffset(0)] public DNS_PTR_DATA Mf;
            [FieldOffset(0)] public DNS_PTR_DATA MG;
            [FieldOffset(0)] public DNS_PTR_DATA Mg;
            [FieldOffset(0)] public DNS_PTR_DATA MR;
            [FieldOffset(0)] public DNS_PTR_DATA Mr;
            [FieldOffset(0)] public DNS_MINFO_DATA MINFO;
            [FieldOffset(0)] public DNS_MINFO_DATA Minfo;
            [FieldOffset(0)] public DNS_MINFO_DATA RP;
            [FieldOffset(0)] public DNS_MINFO_DATA Rp;
            [FieldOffset(0)] public DNS_MX_DATA MX;
            [FieldOffset(0)] public DNS_MX_DATA Mx;
            [FieldOffset(0)] public DNS_MX_DATA AFSDB;
            [FieldOffset(0)] public DNS_MX_DATA Afsdb;
            [FieldOffset(0)] public DNS_MX_DATA RT;
            [FieldOffset(0)] public DNS_MX_DATA Rt;
            [FieldOffset(0)] public DNS_TXT_DATA HINFO;
            [FieldOffset(0)] public DNS_TXT_DATA Hinfo;
            [FieldOffset(0)] public DNS_TXT_DATA ISDN;
            [FieldOffset(0)] public DNS_TXT_DATA Isdn;
            [FieldOffset(0)] public DNS_TXT_DATA TXT;
            [FieldOffset(0)] public DNS_TXT_DATA Txt;
            [FieldOffset(0)] public DNS_TXT_DATA X25;
            [FieldOffset(0)] public DNS_NULL_DATA Null;
            [FieldOffset(0)] public DNS_WKS_DATA WKS;
            [FieldOffset(0)] public DNS_WKS_DATA Wks;
            [FieldOffset(0)] public DNS_AAAA_DATA AAAA;
            [FieldOffset(0)] public DNS_KEY_DATA KEY;
            [FieldOffset(0)] public DNS_KEY_DATA Key;
            [FieldOffset(0)] public DNS_SIG_DATA SIG;
            [FieldOffset(0)] public DNS_SIG_DATA Sig;
            [FieldOffset(0)] public DNS_ATMA_DATA ATMA;
            [FieldOffset(0)] public DNS_ATMA_DATA Atma;
            [FieldOffset(0)] public DNS_NXT_DATA NXT;
            [FieldOffset(0)] public DNS_NXT_DATA Nxt;
            [FieldOffset(0)] public DNS_SRV_DATA SRV;
            [FieldOffset(0)] public DNS_SRV_DATA Srv;
            [FieldOffset(0)] public DNS_NAPTR_DATA NAPTR;
            [FieldOffset(0)] public DNS_NAPTR_DATA Naptr;
            [FieldOffset(0)] public DNS_OPT_DATA OPT;
            [FieldOffset(0)] public DNS_OPT_DATA Opt;
            [FieldOffset(0)] public DNS_DS_DATA DS;
            [FieldOffset(0)] public DNS_DS_DATA Ds;
            [FieldOffset(0)] public DNS_RRSIG_DATA RRSIG;
            [FieldOffset(0)] public DNS_RRSIG_DATA Rrsig;
            [FieldOffset(0)] public DNS_NSEC_DATA NSEC;
            [FieldOffset(0)] public DNS_NSEC_DATA Nsec;
            [FieldOffset(0)] public DNS_DNSKEY_DATA DNSKEY;
            [FieldOffset(0)] public DNS_DNSKEY_DATA Dnskey;
            [FieldOffset(0)] public DNS_TKEY_DATA TKEY;
            [FieldOffset(0)] public DNS_TKEY_DATA Tkey;
            [FieldOffset(0)] public DNS_TSIG_DATA TSIG;
            [FieldOffset(0)] public DNS_TSIG_DATA Tsig;
            [FieldOffset(0)] public DNS_WINS_DATA WINS;
            [FieldOffset(0)] public DNS_WINS_DATA Wins;
            [FieldOffset(0)] public DNS_WINSR_DATA WINSR;
            [FieldOffset(0)] public DNS_WINSR_DATA WinsR;
            [FieldOffset(0)] public DNS_WINSR_DATA NBSTAT;
            [FieldOffset(0)] public DNS_WINSR_DATA Nbstat;
            [FieldOffset(0)] public DNS_DHCID_DATA DHCID;
        }

        public struct DNS_A_DATA
        {
            public UInt32 IpAddress;
            /// <summary>
            /// IPAddress(long) takes the lowest byte as the first octet. The raw value 0x0100000A,
            /// read from the bytes 10, 0, 0, 1, gives 10.0.0.1.
            /// </summary>
            public IPAddress IPAddressObject {
                get { return new IPAddress(this.IpAddress);  } }
        }

        /// <summary>
        /// The 16 address bytes are read as four UInt32 values in memory order, not as host-order
        /// numbers.
        /// </summary>
        public struct DNS_AAAA_DATA
        {
            public UInt32 Ip6Address0;
            public UInt32 Ip6Address1;
            public UInt32 Ip6Address2;
            public UInt32 Ip6Address3;
        }

        /// <summary>
        /// One format byte followed by DNS_ATMA_MAX_ADDR_LENGTH address bytes, laid out inline at a
        /// fixed size.
        /// </summary>
        public struct DNS_ATMA_DATA
        {
            public Byte AddressType;
            public Byte Address0;
            public Byte Address1;
            public Byte Address2;
            public Byte Address3;
            public Byte Address4;
            public Byte Address5;
            public Byte Address6;
            public Byte Address7;
            public Byte Address8;
            public Byte Address9;
            public Byte Address10;
            public Byte Address11;
            public Byte Address12;
            public Byte Address13;
            public Byte Address14;
            public Byte Address15;
            public Byte Address16;
            public Byte Address17;
            public Byte Address18;
            public Byte Address19;
        }

        public struct DNS_DHCID_DATA
        {
            public UInt32 dwByteCount;
            public IntPtr DHCID;
        }

        public struct DNS_DNSKEY_DATA
        {
            public UInt16 wFlags;
            public Byte chProtocol;
            public Byte chAlgorithm;
            public UInt16 wKeyLength;
            public UInt16 wPad;
            public IntPtr Key;
        }

        public struct DNS_DS_DATA
        {
            public UInt16 wKeyTag;
            public Byte chAlgorithm;
            public Byte chDigestType;
            public UInt16 wDigestLength;
            public UInt16 wPad;
            public IntPtr Digest;
        }

        public struct DNS_KEY_DATA
        {
            public UInt16 wFlags;
            public Byte chProtocol;
            public Byte chAlgorithm;
            public IntPtr Key;
        }

        public struct DNS_MINFO_DATA
        {
            public IntPtr pNameMailbox;
            public IntPtr pNameErrorsMailbox;
        }

        public struct DNS_MX_DATA
        {
            public IntPtr pNameExchange;
            public UInt16 wPreference;
            public UInt16 Pad;
        }

        public struct DNS_NAPTR_DATA
        {
            public UInt16 wOrder;
            public UInt16 wPreference;
            public IntPtr pFlags;
            public IntPtr pService;
            public IntPtr pRegularExpression;
            public IntPtr pReplacement;
        }

        public struct DNS_NSEC_DATA
        {
            public IntPtr pNextDomainName;
            public UInt16 wTypeBitMapsLength;
            public UInt16 wPad;
            public IntPtr TypeBitMaps;
        }

        public struct DNS_NULL_DATA
        {
            public UInt32 dwByteCount;
            public IntPtr Data;
        }

        public struct DNS_NXT_DATA
        {
            public IntPtr pNameNext;
            public UInt16 wNumTypes;
            public IntPtr wTypes;
        }

        public struct DNS_OPT_DATA
        {
            public UInt16 wDataLength;
            public UInt16 wPad;
            public IntPtr Data;
        }

        public struct DNS_PTR_DATA
        {
            public IntPtr pNameHost;
        }

        /// <summary>
        /// Field order and widths must match the native DNS_RECORD, because PtrToStructure copies
        /// it by sequential layout. Changing any field type shifts the offset of Data and corrupts
        /// every decoded record.
        /// </summary>
        public struct DNS_RECORD
        {
            public IntPtr pNext;
            public IntPtr pName;
            public UInt16 wType;
            public UInt16 wDataLength;
            public FlagsUnion Flags;
            /// <summary>
            /// Time to live in seconds, as returned by the resolver.
            /// </summary>
            public UInt32 dwTtl;
            public UInt32 dwReserved;
            public DataUnion Data;
        }

        /// <summary>
        /// DW and S overlay the same four bytes, so the flags can be read whole or by field.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FlagsUnion
        {
            [FieldOffset(0)] public UInt32 DW;
            [FieldOffset(0)] public DNS_RECORD_FLAGS S;
        }
        /// <summary>
        /// Bit layout of the record flags: Section in bits 0-1, Delete in bit 2, CharSet in bits
        /// 3-4, Unused in bits 5-7, Reserved in bits 8-31. For example, data = 0x19 gives Section
        /// 1, Delete 0 and CharSet 3.
        /// </summary>
        public struct DNS_RECORD_FLAGS
        {
            internal UInt32 data;
            public UInt32 Section
            {
                get { return (this.data & 3); }
                // 4294967292 is 0xFFFFFFFC, which clears bits 0-1 before the new value is stored.
                // The value is masked first, so setting 5 stores 1.
                set { this.data = ((this.data & 4294967292) | (value & 3)); }
            }

            public UInt32 Delete
            {
                get { return ((this.data >> 2) & 1); }
                // 4294967291 is 0xFFFFFFFB, which clears only bit 2.
                set { this.data = ((this.data & 4294967291) | ((value & 1) << 2)); }
            }

            public UInt32 CharSet
            {
                get { return ((this.data >> 3) & 3); }
                // 4294967271 is 0xFFFFFFE7, which clears bits 3-4.
                set { this.data = ((this.data & 4294967271) | ((value & 3) << 3)); }
            }

            public UInt32 Unused
            {
                get { return ((this.data >> 5) & 7); }
                // 4294967071 is 0xFFFFFF1F, which clears bits 5-7.
                set { this.data = ((this.data & 4294967071) | ((value & 7) << 5)); }
            }

            public UInt32 Reserved
            {
                get { return ((this.data >> 8) & 16777215); }
                // Keeps the low 8 bits and replaces the upper 24. 16777215 is 0xFFFFFF.
                set { this.data = ((this.data & 255) | ((value & 16777215) << 8)); }
            }

        }

        public struct DNS_RRSIG_DATA
        {
            public IntPtr nameSigner;
            public UInt16 wTypeCovered;
            public Byte chAlgorithm;
            public Byte chLabelCount;
            public UInt32 dwOriginalTtl;
            public UInt32 dwExpiration;
            public UInt32 dwTimeSigned;
            public UInt16 wKeyTag;
            public UInt16 SigLength;
            public IntPtr Signature;
        }

        public struct DNS_SIG_DATA
        {
            public IntPtr pNameSigner;
            public UInt16 wTypeCovered;
            public Byte chAlgorithm;
            public Byte chLabelCount;
            public UInt32 dwOriginalTtl;
            public UInt32 dwExpiration;
            public UInt32 dwTimeSigned;
            public UInt16 wKeyTag;
            public UInt16 Pad;
            public IntPtr Signature;
        }

        public struct DNS_SOA_DATA
        {
            public IntPtr pNamePrimaryServer;
            public IntPtr pNameAdministrator;
            public UInt32 dwSerialNo;
            public UInt32 dwRefresh;
            public UInt32 dwRetry;
            public UInt32 dwExpire;
            public UInt32 dwDefaultTtl;
        }

        public struct DNS_SRV_DATA
        {
            public IntPtr pNameTarget;
            public UInt16 uPriority;
            public UInt16 wWeight;
            public UInt16 wPort;
            public UInt16 Pad;
        }

        public struct DNS_TKEY_DATA
        {
            public IntPtr pNameAlgorithm;
            public IntPtr pAlgorithmPacket;
            public IntPtr pKey;
            public IntPtr pOtherData;
            public UInt32 dwCreateTime;
            public UInt32 dwExpireTime;
            public UInt16 wMode;
            public UInt16 wError;
            public UInt16 wKeyLength;
            public UInt16 wOtherLength;
            public Byte cAlgNameLength;
            public Int32 bPacketPointers;
        }

        public struct DNS_TSIG_DATA
        {
            public IntPtr pNameAlgorithm;
            public IntPtr pAlgorithmPacket;
            public IntPtr pSignature;
            public IntPtr pOtherData;
            public System.Int64 i64CreateTime;
            public UInt16 wFudgeTime;
            public UInt16 wOriginalXid;
            public UInt16 wError;
            public UInt16 wSigLength;
            public UInt16 wOtherLength;
            public Byte cAlgNameLength;
            public Int32 bPacketPointers;
        }

        public struct DNS_TXT_DATA
        {
            public UInt32 dwStringCount;
            public IntPtr pStringArray;
        }

        public struct DNS_WINSR_DATA
        {
            public UInt32 dwMappingFlag;
            public UInt32 dwLookupTimeout;
            public UInt32 dwCacheTimeout;
            public IntPtr pNameResultDomain;
        }

        public struct DNS_WINS_DATA
        {
            public UInt32 dwMappingFlag;
            public UInt32 dwLookupTimeout;
            public UInt32 dwCacheTimeout;
            public UInt32 cWinsServerCount;
            public UInt32 WinsServers;
        }

        public struct DNS_WKS_DATA
        {
            public UInt32 IpAddress;
            public Byte chProtocol;
            public IntPtr BitMask;
        }

    }
}
