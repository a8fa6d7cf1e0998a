/*
 * Resolves a schedule's host name to one IP address of the requested family and writes it back
 * onto the schedule, keeping the previous address whenever resolution yields nothing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.DEM
{
    public static class DnsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DnsService));

        public static void RefreshIp(MonitorSchedule schedule)
        {
            // This overload stores the address as text, while the one below stores the IPAddress
            // object.
            IPAddress address = Refresh(schedule.Fqdn, schedule.IpType);
            if (address != null)
            {
                schedule.IPAddress = address.ToString();
            }
        }

        public static void RefreshIp(IcmpNetworkCheckSchedule schedule)
        {
            IPAddress address = Refresh(schedule.Fqdn, schedule.IpType);
            if (address != null)
            {
                schedule.IPAddress = address;
            }
        }

        /// <summary>
        /// Null or empty means IPv4, and matching ignores case; an unknown value throws, which
        /// Refresh catches and turns into null.
        /// </summary>
        private static AddressFamily FromIpType(string ipType)
        {
            if (string.IsNullOrEmpty(ipType)) return AddressFamily.InterNetwork;
            switch (ipType.ToLower())
            {
                case "v4": return AddressFamily.InterNetwork;
                case "v6": return AddressFamily.InterNetworkV6;
                default: throw new ArgumentException($"Unrecognized iptype '{ipType}'");
            }
        }

        private static IPAddress Refresh(string fqdn, string ipType)
        {
            if (string.IsNullOrEmpty(fqdn)) return null;

            IPAddress address;
            // A literal address is returned as is, without a lookup and without checking it
            // against ipType.
            if (IPAddress.TryParse(fqdn, out address)) return address;

            // I really don't know of a better solution.
            Random random = new Random();

            try
            {
                AddressFamily family = DnsService.FromIpType(ipType);
                // Keeps addresses of the wanted family except IPv6 link-local ones and picks one
                // at random; e.g. two IPv4 and one IPv6 result with "v4" gives either IPv4
                // address, and no match gives null.
                return Dns.GetHostAddresses(fqdn)
                    .Where(each => each.AddressFamily == family && !each.IsIPv6LinkLocal)
                    .OrderBy(r => random.Next()).ToList().FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("GetHostAddresses fqdn {0} family {1} threw an exception: {2}", fqdn, ipType, ex.Message);
                return null;
            }
        }
    }
}
