/*
 * Unpacks a zip archive into a folder through one shared instance, streaming each file entry to
 * disk in fixed-size chunks. Extract resolves the destination to an absolute base folder once. For
 * every entry it builds a target path and checks it with IsInsideFolder before creating
 * directories or writing, so entries whose names point outside the destination are logged and
 * skipped. The return value counts only file entries written, not directory entries.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace Aggregator.Agent.Services
{
    internal sealed class ZipFileService 
    {
        private const int BufferSize = 2048;

        private static readonly ZipFileService instance = new ZipFileService();

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DownloadService).Name);

        internal static ZipFileService Instance => instance;

        internal int Extract(string zipFile, string destination)
        {
            var filesCount = 0;

            Log.InfoFormat("Extract {0} -> {1}", zipFile, destination);

            byte[] data = new byte[BufferSize];

            // Trailing separators are trimmed so that, for example, C:\out\ becomes C:\out, and
            // IsInsideFolder can append exactly one separator for its prefix test.
            var baseFolder = GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFile)))
            {
                ZipEntry entry;
                while ((entry = s.GetNextEntry()) != null)
                {
                    var path = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                    // For a file, this is the entry's parent folder under destination; for a
                    // directory, it is the whole folder path. For example, a/b.txt gives
                    // destination\a, and targetPath then becomes destination\a\b.txt.
                    var entryFileName = entry.IsFile ? Path.Combine(destination, Path.GetDirectoryName(path)) : Path.Combine(destination, path);

                    var targetPath = entry.IsDirectory ? entryFileName : Path.Combine(entryFileName, Path.GetFileName(path));
                    if (!IsInsideFolder(baseFolder, targetPath))
                    {
                        Log.WarnFormat("Skipping entry {0}: it resolves outside {1}", entry.Name, destination);
                        continue;
                    }

                    if (!String.IsNullOrEmpty(entryFileName))
                    {
                        Directory.CreateDirectory(entryFileName);
                    }

                    if (!entry.IsDirectory)
                    {
                        using (var streamWriter = File.Create(Path.Combine(entryFileName, Path.GetFileName(path))))
                        {
                            int bytesRead;

                            do
                            {
                                // Read returns 0 at the end of the current entry's data, which
                                // ends the loop before GetNextEntry moves on.
                                bytesRead = s.Read(data, 0, data.Length);
                                if (bytesRead > 0)
                                {
                                    streamWriter.Write(data, 0, bytesRead);
                                }
                            } while (bytesRead > 0);
                        }

                        filesCount++;
                    }
                }
            }

            return filesCount;
        }

        /// <summary>
        /// Private, so Instance is the only object of this class.
        /// </summary>
        private ZipFileService()
        {
        }

        private static string GetFullPath(string path)
        {
            // A null or empty path is treated as the current directory.
            return Path.GetFullPath(String.IsNullOrEmpty(path) ? "." : path);
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var fullPath = GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending the separator keeps a sibling such as C:\outer from matching the base
            // C:\out. Case is ignored in both tests.
            return fullPath.Equals(baseFolder, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(baseFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
