/*
 * One downloadable component update as JSON with snake_case names. VersionConverter writes the
 * version as a string such as "1.2.3". UpdateServiceHelper.ExecuteUpdate serializes it into
 * update.json.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Aggregator.Agent.Core.ComponentModel
{
    public class ComponentUpdateInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version"), JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("extract_root")]
        public string ExtractRoot { get; set; }

        [JsonProperty("raw_size")]
        public long RawSize { get; set; }
    }
}
