namespace Aggregator.Agent.Core.SystemInfo
{
    /// <summary>
    /// Plain holder; nothing here checks or converts the values set on it.
    /// </summary>
    public class WlanQueryResult
    {
        public string Description { get; set; }
        public string SSID { get; set; }
        public uint SignalQuality { get; set; }
        public uint ReceiveRate { get; set; }
        public uint TransmissionRate { get; set; }
    }
}
