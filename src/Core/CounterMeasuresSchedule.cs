/*
 * Parses one countermeasure entry from JSON into an object that is read-only outside this class.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aggregator.Agent.Core
{
    /// <summary>
    /// A countermeasure the cloud asks for: the PowerShell plugin to run (by its textkey) and its option.
    /// </summary>
    public class CounterMeasuresSchedule
    {
        public int Id { get; private set; }
        public string Textkey { get; private set; }
        public string Option { get; private set; }

        public static CounterMeasuresSchedule Parse(JToken json)
        {
            var id = json.Value<int?>("id");
            var textkey = json.Value<string>("textkey");
            // A missing or null id, or a missing or empty textkey, makes Parse return null instead
            // of throwing, so callers must skip null entries.
            if (!id.HasValue || string.IsNullOrEmpty(textkey))
            {
                return null;
            }
            // A JSON string option is kept as its text. Any other value becomes compact JSON, so
            // {"level": 2} becomes "{\"level\":2}". An absent or null option becomes null.
            var option = json["option"];
            return new CounterMeasuresSchedule
            {
                Id = id.Value,
                Textkey = textkey,
                Option = option == null || option.Type == JTokenType.Null ? null : option.Type == JTokenType.String ? option.Value<string>() : option.ToString(Formatting.None)
            };
        }
    }
}
