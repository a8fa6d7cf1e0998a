/*
 * Reads key=value lines from an installer manifest into a dictionary. A missing file leaves the
 * dictionary empty.
 */
using System.Collections.Generic;
using System.IO;

namespace Aggregator.Agent.Core.Installer
{
    public sealed class InstallerManifest
    {
        public InstallerManifest(string path)
        {
            if (!File.Exists(path)) { return; }
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                // The check skips lines with no '=' and lines that start with one. The line splits
                // at the first '=', so "a = b=c" gives key "a" and value "b=c". A repeated key
                // keeps its last value.
                if (separator > 0)
                {
                    Properties[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}
