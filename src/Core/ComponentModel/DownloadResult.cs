/*
 * Carries a download's outcome and file, and owns the folder the file was downloaded into. Dispose
 * deletes that folder with everything in it, so the file must be used or moved before disposal.
 */
using System;
using System.IO;
using log4net;

namespace Aggregator.Agent.Core.ComponentModel
{
    public sealed class DownloadResult : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadResult));

        private readonly DirectoryInfo folder;

        public DownloadResult(DirectoryInfo folder)
        {
            this.folder = folder;
        }

        public bool Ok { get; set; }

        public FileInfo DownloadedFile { get; set; }

        public void Dispose()
        {
            try
            {
                // Refresh re-reads the folder's state, which DirectoryInfo caches. A failed delete
                // is only logged, so Dispose does not throw.
                folder.Refresh();
                if (folder.Exists) { folder.Delete(true); }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unable to remove download folder {0}: {1}", folder.FullName, e.Message);
            }
        }
    }
}
