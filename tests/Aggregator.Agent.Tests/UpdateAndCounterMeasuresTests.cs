using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Services;
using Aggregator.Agent.Workers;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aggregator.Agent.Tests
{
    public class UpdateAndCounterMeasuresTests
    {
        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s in all. It returns the first request on the
        /// path, or null.
        /// </summary>
        private static Tuple<string, string, string> WaitFor(CloudListener cloud, string path)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (cloud.Requests)
                {
                    var request = cloud.Requests.FirstOrDefault(r => r.Item1 == path);
                    if (request != null) { return request; }
                }
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void CounterMeasuresScheduleNeedsAnIdAndATextkey()
        {
            var schedule = CounterMeasuresSchedule.Parse(JObject.Parse("{\"id\": 3, \"textkey\": \"restart_x\", \"option\": {\"service\": \"w3svc\"}}"));
            Assert.Equal(3, schedule.Id);
            Assert.Equal("restart_x", schedule.Textkey);
            // An object option is kept as compact JSON text.
            Assert.Equal("{\"service\":\"w3svc\"}", schedule.Option);
            // Without an id, Parse gives null.
            Assert.Null(CounterMeasuresSchedule.Parse(JObject.Parse("{\"textkey\": \"restart_x\"}")));
        }

        [Fact]
        public void RemotePluginsAreDownloadedAndUnpackedIntoThePluginFolder()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var zip = Path.Combine(folder.FullName, "cm.zip");
            using (var output = new ZipOutputStream(File.Create(zip)))
            {
                foreach (var name in new[] { "restart_x.ps1", "sub/helper.ps1" })
                {
                    output.PutNextEntry(new ZipEntry(name));
                    // The nested entry checks that subfolders are recreated when unpacking.
                    output.Write(new byte[] { 0x31 }, 0, 1);
                }
            }
            // The remote plugins location is the file URI of the zip just built.
            Agent.Load(new JObject { ["EnableCounterMeasures"] = true, ["CounterMeasuresRefreshPluginInterval"] = 100, ["CounterMeasuresRemotePlugins"] = new Uri(zip).AbsoluteUri });
            var plugins = AgentContext.CMPowerShellPluginsDirectoryPath;
            var worker = new CounterMeasuresRefreshPluginsWorker(null);
            try
            {
                worker.Initialize();
                worker.Start();
                // Waits up to about 5 s for the nested file to appear.
                for (var i = 0; i < 50 && !File.Exists(Path.Combine(plugins, "sub", "helper.ps1")); i++) { Thread.Sleep(100); }
                worker.Stop();
                // Settings are reset after stopping, and both files must still exist 300 ms later.
                Agent.Load(new JObject());
                Thread.Sleep(300);

                Assert.True(File.Exists(Path.Combine(plugins, "restart_x.ps1")));
                Assert.True(File.Exists(Path.Combine(plugins, "sub", "helper.ps1")));
            }
            finally
            {
                // The plugin folder is the agent's own path and is shared across tests, so it is
                // removed.
                Directory.Delete(plugins, true);
                folder.Delete(true);
            }
        }

        [Fact]
        public void ACounterMeasureThatCannotRunPostsItsFailure()
        {
            using (var cloud = new CloudListener())
            {
                Agent.Load(cloud);
                cloud.Answers["countermeasure"] = "{}";
                // No script exists for this textkey, and the posted error names
                // no_such_plugin.ps1.
                var schedule = CounterMeasuresSchedule.Parse(JObject.Parse("{\"id\": 7, \"textkey\": \"no_such_plugin\", \"option\": \"svc\"}"));
                CounterMeasuresService.Instance.Run(new List<CounterMeasuresSchedule> { schedule });

                var posted = WaitFor(cloud, "countermeasure");
                // Item2 is the X-Server-Key header, Item3 the body.
                Assert.Equal("test-key", posted.Item2);
                var result = JObject.Parse(posted.Item3);
                Assert.Equal(7, (int)result["id"]);
                Assert.Equal("no_such_plugin", (string)result["textkey"]);
                Assert.False((bool)result["success"]);
                Assert.Contains("no_such_plugin.ps1", (string)result["error"]);

                // 500 applies because "countermeasure" has an answer, so Countermeasures reports
                // false.
                cloud.Status = 500;
                Assert.False(ServiceLocator.Instance.GetService<ICloudService>().Countermeasures("test-key", new Dictionary<string, object> { { "id", 7 } }));
            }
        }

        [Fact]
        public void UpdateIsNotApplicableToTheRestSharpAgentAndFindsNothingWhenNothingIsOffered()
        {
            using (var cloud = new CloudListener())
            {
                Agent.Load(cloud);
                // With default settings the update does not apply. Setting IsZenvoToAgent makes it
                // apply. The listener has no update answers, so it finds nothing.
                Assert.Equal(AgentUpdateStatus.NotApplicable, new AgentUpdateService().Update());
                Agent.Load(new JObject { ["AggregatorUrls"] = new JArray(cloud.Url), ["IsZenvoToAgent"] = true });
                Assert.Equal(AgentUpdateStatus.NoUpdate, new AgentUpdateService().Update());
            }
        }

        [Fact]
        public void ADownloadIsCheckedAgainstItsSizeAndRemovedOnDispose()
        {
            using (var cloud = new CloudListener())
            {
                // Five bytes, matching RawSize 5.
                cloud.Answers["files/agent.zip"] = "12345";
                var info = new ComponentUpdateInfo { Name = "agent", Version = new Version(2, 0), Url = cloud.Url + "files/agent.zip", RawSize = 5 };
                string folder;
                using (var result = DownloadService.Instance.Download(info))
                {
                    Assert.True(result.Ok);
                    Assert.Equal("12345", File.ReadAllText(result.DownloadedFile.FullName));
                    folder = result.DownloadedFile.DirectoryName;
                }
                // Disposing the result removes the folder the download landed in.
                Assert.False(Directory.Exists(folder));

                // One byte more than served, so the size check fails.
                info.RawSize = 6;
                using (var result = DownloadService.Instance.Download(info))
                {
                    Assert.False(result.Ok);
                }
            }
        }
    }
}
