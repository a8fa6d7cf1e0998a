using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Core;
using Aggregator.Agent.CustomMetricHelpers;
using Aggregator.Agent.InformationProviders;
using Aggregator.Agent.Plugins;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class WindowsPluginsTests
    {
        [Fact]
        public void CustomMetricScriptOutputIsReadAsCsv()
        {
            // Lines are "textkey,description". A quoted description may hold commas and may follow
            // a space. Blank lines are skipped.
            var registered = PowerShellPlugin.Parse<RegisterHelper>("com.acme.queue, \"Queue length, jobs\"\r\n\r\ncom.acme.errors,Errors\r\n");
            Assert.Equal(new[] { "com.acme.queue", "com.acme.errors" }, registered.Select(each => each.Textkey));
            Assert.Equal("Queue length, jobs", registered[0].Description);

            // Lines are "textkey,value,timestamp". A repeated key takes its last line (7, not 3),
            // and spaces around a value are allowed.
            const string report = "com.acme.queue,3,1700000000\r\ncom.acme.errors, 1.5 ,1700000000\r\ncom.acme.queue,7,1700000060\r\n";
            Assert.Equal(7f, PowerShellPlugin.ReadValue(report, "com.acme.queue"));
            Assert.Equal(1.5f, PowerShellPlugin.ReadValue(report, "com.acme.errors"));
            // An absent key gives null. A value that is not a number throws FormatException.
            Assert.Null(PowerShellPlugin.ReadValue(report, "com.acme.other"));
            Assert.Throws<FormatException>(() => PowerShellPlugin.ReadValue("com.acme.queue,many,1700000000", "com.acme.queue"));
        }

        /// <summary>
        /// The option is "instance[:counter instance]". MSSQLSERVER maps to the "SQLServer:"
        /// prefix, other instances to "MSSQL$name:". Only the first colon splits, so "odd:name"
        /// stays whole.
        /// </summary>
        [Theory]
        [InlineData("MSSQLSERVER", "SQLServer:Databases", null)]
        [InlineData("MSSQLSERVER:master", "SQLServer:Databases", "master")]
        [InlineData("SQLEXPRESS:tempdb", "MSSQL$SQLEXPRESS:Databases", "tempdb")]
        [InlineData("SQLEXPRESS:odd:name", "MSSQL$SQLEXPRESS:Databases", "odd:name")]
        public void SqlServerOptionNamesInstanceCategoryAndCounterInstance(string option, string category, string instance)
        {
            var resource = new PluginResource { PluginName = "sqlserver", Category = "Databases", Label = "Transactions/sec" };
            var options = SQLServerPlugin.ToCounterOptions(resource, new PluginResourceSchedule(1, "sqlserver.transactions") { Option = option });
            Assert.Equal(category, options.Category);
            Assert.Equal("Transactions/sec", options.Counter);
            Assert.Equal(instance, options.Instance);
        }

        /// <summary>
        /// Only the service names carry data. The other members return null or Unknown.
        /// </summary>
        private sealed class SqlServices : IWindowsServicesInformationProvider
        {
            public IEnumerable<string> GetServiceNames() => new[] { "MSSQLSERVER", "MSSQL$SQLEXPRESS", "W32Time" };
            public IEnumerable<KeyValuePair<string, ServiceStartupMode>> GetServiceNamesAndStartupModes() => null;
            public List<ServiceResourceMetadata> GetServicesMetadata(ServiceNameType type) => null;
            public ServiceStartupMode GetStartupModeForService(string serviceName) => ServiceStartupMode.Unknown;
            public List<ServiceInfoQuery> GetServiceNameAndStatus(string name, ServiceNameType type) => null;
            public List<ServiceInfoQuery> GetRunningServices() => null;
        }

        [Fact]
        public void SqlServerSubMetricsOfAMissingCategoryAreNone()
        {
            var provider = new SQLServerInformationProvider(new SqlServices());
            // W32Time is not a SQL instance and is dropped. The MSSQL$ prefix is stripped from the
            // named instance.
            Assert.Equal(new[] { "MSSQLSERVER", "SQLEXPRESS" }, provider.GetInstances().Select(each => each.InstanceName));
            // A category that does not exist gives an empty list rather than throwing.
            Assert.Empty(provider.GetSubMetrics("Buffer Manager"));
        }

        [Fact]
        public void PatchesOfferTheSeveritiesAndRefuseOtherOptions()
        {
            var plugin = new PatchPlugin();
            var resource = new PluginResource { PluginName = "patches", ResourceTextKey = "security_updates" };
            Assert.Equal(new[] { "critical", "important", "moderate", "low" }, (string[])plugin.Discover(resource)["options"]);
            // An unknown severity, or no option at all, throws ArgumentException.
            Assert.Throws<ArgumentException>(() => plugin.CollectMetric(resource, new PluginResourceSchedule(1, "patches.security_updates") { Option = "severe" }));
            Assert.Throws<ArgumentException>(() => plugin.CollectMetric(resource, new PluginResourceSchedule(1, "patches.security_updates")));
            // The severity matches in any case. The test only asserts that the value is null.
            Assert.Null(plugin.CollectMetric(resource, new PluginResourceSchedule(1, "patches.security_updates") { Option = "Critical" }));
            resource.ResourceTextKey = "reboots";
            // The reboots textkey is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => plugin.CollectMetric(resource, new PluginResourceSchedule(2, "patches.reboots")));
        }

        [Fact]
        public void ServiceMatchesByServiceNameOrDisplayName()
        {
            var service = new ServiceInfoQuery { Name = "W32Time", DisplayName = "Windows Time" };
            Assert.True(service.Match(ServiceNameType.Service, "W32Time"));
            Assert.False(service.Match(ServiceNameType.Service, "Windows Time"));
            Assert.True(service.Match(ServiceNameType.Display, "Windows Time"));
            // None matches nothing, and a service with no DisplayName never matches by display
            // name.
            Assert.False(service.Match(ServiceNameType.None, "W32Time"));
            Assert.False(new ServiceInfoQuery { Name = "W32Time" }.Match(ServiceNameType.Display, "W32Time"));
        }

        [Fact]
        public void LoggedInUsersCountsDistinctAccountsOfInteractiveSessions()
        {
            // Each pair is an account reference and a logon session reference, in the WMI path
            // form.
            Func<string, string, KeyValuePair<string, string>> logon = (account, id) => new KeyValuePair<string, string>(
                "\\\\.\\root\\cimv2:Win32_Account.Domain=\"CORP\",Name=\"" + account + "\"",
                "\\\\.\\root\\cimv2:Win32_LogonSession.LogonId=\"" + id + "\"");
            var loggedOn = new[] { logon("alice", "101"), logon("ALICE", "102"), logon("bob", "103"), logon("SYSTEM", "999") };
            // alice and ALICE count once. SYSTEM's session 999 is not in the interactive list, so
            // the count is 2.
            Assert.Equal(2, UsersPlugin.CountUsers(loggedOn, new[] { "101", "102", "103" }));
            Assert.Equal(0, UsersPlugin.CountUsers(loggedOn, new string[0]));
        }
    }
}
