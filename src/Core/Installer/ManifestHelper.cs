/*
 * Builds the path of the saved installer manifest, named installer.manifest, in the given home
 * directory.
 */
using System.IO;

namespace Aggregator.Agent.Core.Installer
{
    public static class ManifestHelper
    {
        public static string GetSavedManifest(string homeDirectory)
        {
            return Path.Combine(homeDirectory, "installer.manifest");
        }
    }
}
