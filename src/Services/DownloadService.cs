/*
 * Downloads a component update into a new, randomly named temporary folder and reports whether the
 * file arrived whole. Download always returns a DownloadResult holding that folder. Ok is set only
 * after the download completes and, when an expected size is given, the file length matches it.
 * Failures are logged and leave Ok unset instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using Aggregator.Agent.Core.ComponentModel;
using log4net;

namespace Aggregator.Agent.Services
{
    internal sealed class DownloadService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DownloadService));

        private static readonly DownloadService instance = new DownloadService();

        internal static DownloadService Instance => instance;

        private DownloadService()
        {
        }

        public DownloadResult Download(ComponentUpdateInfo info)
        {
            // A fresh folder per call keeps separate downloads from overwriting each other; it is
            // created before the try, so the result always names it.
            DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            DownloadResult result = new DownloadResult(folder);
            try
            {
                // The file name comes from the URL path; e.g. ".../agent/setup.msi?x=1" gives
                // setup.msi, and a URL ending in a slash gives an empty name, so info.Name is used
                // instead.
                string fileName = Path.GetFileName(new Uri(info.Url).LocalPath);
                result.DownloadedFile = new FileInfo(Path.Combine(folder.FullName, string.IsNullOrEmpty(fileName) ? info.Name : fileName));
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(info.Url, result.DownloadedFile.FullName);
                }
                // Refresh reloads the file's metadata so Length reflects the finished download.
                result.DownloadedFile.Refresh();
                // A RawSize of zero or less skips the size check.
                if (info.RawSize > 0 && result.DownloadedFile.Length != info.RawSize)
                {
                    Log.ErrorFormat("Download of {0} has {1} bytes, expected {2}", info.Url, result.DownloadedFile.Length, info.RawSize);
                    return result;
                }
                Log.InfoFormat("Downloaded {0} {1} to {2}", info.Name, info.Version, result.DownloadedFile.FullName);
                result.Ok = true;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Download of {0} failed: {1}", info.Url, e.Message);
            }
            return result;
        }
    }
}
