namespace Aggregator.Agent.Plugins
{
    internal enum JmxQueryMode
    {
        None,
        Server,
        Jvm
    }
}
