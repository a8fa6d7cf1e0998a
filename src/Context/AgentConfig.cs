using Newtonsoft.Json.Linq;

namespace Aggregator.Agent.Context
{
    /// <summary>
    /// The agent's settings: the settings file beside the exe, overlaid by the settings of the cloud's base config.
    /// </summary>
    public sealed class AgentConfig
    {
        private readonly JObject values;

        internal AgentConfig(JObject values)
        {
            this.values = values;
        }

        public T Value<T>(string key, T defaultValue)
        {
            var token = key == null ? null : values[key];
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
        }

        internal void Set(string key, string value)
        {
            values[key] = value;
        }
    }
}
