/*
 * Two FileHelpers record layouts for comma-separated rows, one holding key, value and timestamp
 * and one holding key and description, with every field trimmed and blank lines skipped.
 */
using FileHelpers;

namespace Aggregator.Agent.CustomMetricHelpers
{
    [DelimitedRecord(","), IgnoreEmptyLines(true)]
    public class ReportHelper
    {
        [FieldTrim(TrimMode.Both)]
        public string Textkey;

        [FieldTrim(TrimMode.Both)]
        public string Value;

        /// <summary>
        /// Only the last field may be quoted, and when reading, its quotes may enclose line breaks.
        /// </summary>
        [FieldTrim(TrimMode.Both), FieldQuoted(MultilineMode.AllowForRead)]
        public string Timestamp;
    }

    [DelimitedRecord(","), IgnoreEmptyLines(true)]
    public class RegisterHelper
    {
        [FieldTrim(TrimMode.Both)]
        public string Textkey;

        [FieldTrim(TrimMode.Both), FieldQuoted(FileHelpers.MultilineMode.AllowForRead)]
        public string Description;
    }
}
