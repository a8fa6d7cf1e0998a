/*
 * Collects ICMP network check results for the given collection time, returning an int.
 */
using System;

namespace Aggregator.Agent.Core.ComponentModel
{
    public interface IIcmpNetworkService
    {
        int Collect(DateTime collectionTime);
    }
}
