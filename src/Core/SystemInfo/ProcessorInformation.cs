/*
 * Singleton that gives the OS architecture name and converts a percentage of one processor into a
 * share of all logical processors.
 */
using System;
using System.Runtime.InteropServices;

namespace Aggregator.Agent.Core.SystemInfo
{
    internal sealed class ProcessorInformation
    {
        private static readonly ProcessorInformation instance = new ProcessorInformation();

        internal static ProcessorInformation Instance => instance;

        internal string Architecture => RuntimeInformation.OSArchitecture.ToString();

        internal float Scale(float percentOfOneProcessor)
        {
            // For example, 200 percent of one processor on 8 processors gives 25.
            return percentOfOneProcessor / Environment.ProcessorCount;
        }
    }
}
