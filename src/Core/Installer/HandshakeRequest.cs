/*
 * Holds the aggregator URLs and version for a handshake. The constructor is private, so every
 * request goes through Create, which logs them first.
 */
using System.Collections.Generic;

namespace Aggregator.Agent.Core.Installer
{
    public sealed class HandshakeRequest
    {
        private HandshakeRequest(List<string> urls, string version)
        {
            Urls = urls;
            Version = version;
        }

        public List<string> Urls { get; }
        public string Version { get; }

        public static HandshakeRequest Create(AbstractInstallLog log, List<string> urls, string version)
        {
            // urls must not be null, because string.Join throws on a null list.
            log.Log("Handshake for version {0} will use {1}", version, string.Join(", ", urls));
            return new HandshakeRequest(urls, version);
        }
    }
}
