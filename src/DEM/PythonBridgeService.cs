/*
 * Runs an external checker script with python3, writes schedules to it as JSON on standard input,
 * and returns what it prints to standard output. Start enables checks and reads the script's
 * version. Update reads the version again only when the script's write time changes, and
 * Components reports the version when one is known. Each failure is logged and returned as null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Aggregator.Agent.Context;
using Aggregator.Agent.Core;
using log4net;
using Newtonsoft.Json;

namespace Aggregator.Agent.DEM
{
    internal sealed class PythonBridgeService : IPythonBridge
    {
        internal const string ComponentName = "dem_checker";

        private static readonly ILog Log = LogManager.GetLogger(typeof(PythonBridgeService));

        private static string CheckerPath => Path.Combine(AgentContext.HomeDirectory, "checker", "checker.py");

        private volatile bool running;
        /// <summary>
        /// The last write time seen, or null when the script was absent at the last Update.
        /// </summary>
        private DateTime? checkerWritten;
        private Version version;

        /// <summary>
        /// Empty while no version is known, for example when the script is absent, fails, or prints
        /// no parsable version.
        /// </summary>
        public IEnumerable<Tuple<string, Version>> Components =>
            version == null ? new Tuple<string, Version>[0] : new[] { Tuple.Create(ComponentName, version) };

        public void Start()
        {
            running = true;
            Update();
        }

        public void Shutdown()
        {
            running = false;
        }

        public void Update()
        {
            var checker = new FileInfo(CheckerPath);
            var written = checker.Exists ? checker.LastWriteTimeUtc : (DateTime?)null;
            // Two nulls compare equal, so a script that is absent on the first call is skipped
            // without logging, and the version stays null.
            if (written == checkerWritten)
            {
                return;
            }
            checkerWritten = written;
            // A null or unparsable output leaves version null; the version run is limited to 10
            // seconds.
            Version.TryParse(checker.Exists ? Run("--version", string.Empty, 10000)?.Trim() : null, out version);
            Log.InfoFormat("Checker {0} version {1}", CheckerPath, version);
        }

        public string Check(IEnumerable<MonitorSchedule> schedules)
        {
            if (!running || !File.Exists(CheckerPath))
            {
                Log.WarnFormat("Checker {0} is not available", CheckerPath);
                return null;
            }
            var timeout = DemOptions.Instance.CheckerSocketTimeout;
            // Invariant culture writes the number the same way in every locale.
            var args = string.Format(CultureInfo.InvariantCulture, "--timeout {0}", timeout);
            // The process gets twice the socket timeout, in milliseconds; a timeout of 30 allows
            // 60000 ms.
            return Run(args, JsonConvert.SerializeObject(schedules), (int)(2 * timeout * 1000));
        }

        private string Run(string args, string input, int timeoutMs)
        {
            try
            {
                // The path is quoted so that spaces in the home directory survive argument
                // splitting.
                var startInfo = new ProcessStartInfo("python3", string.Format("\"{0}\" {1}", CheckerPath, args))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(CheckerPath)
                };
                using (var process = Process.Start(startInfo))
                {
                    // Input is written fully and standard input is closed so the script sees its
                    // end. Output is then read asynchronously, so a full output pipe cannot stall
                    // the script while this thread waits.
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                    var output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(timeoutMs))
                    {
                        // On timeout the process is killed and its partial output discarded.
                        process.Kill();
                        Log.ErrorFormat("Checker {0} timed out after {1} ms", args, timeoutMs);
                        return null;
                    }
                    // A nonzero exit code discards the output.
                    if (process.ExitCode != 0)
                    {
                        Log.ErrorFormat("Checker {0} exited with {1}", args, process.ExitCode);
                        return null;
                    }
                    return output.Result;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as python3 not being found, is logged and gives null.
                Log.ErrorFormat("Running checker {0} caught an exception: {1}", args, ex.Message);
                return null;
            }
        }
    }
}
