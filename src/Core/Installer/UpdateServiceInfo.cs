/*
 * Whether the update service is installed, and its file version; Version stays null when
 * GetInstalledVersion finds no service.
 */
using System;

namespace Aggregator.Agent.Core.Installer
{
    public sealed class UpdateServiceInfo
    {
        public bool Installed { get; set; }
        public Version Version { get; set; }
    }
}
