/*
 * Receives error messages as plain text or as a format string with arguments.
 */
namespace Aggregator.Agent.Core.Services
{
    public interface IErrorMessageSink
    {
        void Send(string msg);

        void Send(string format, params object[] args);
    }
}
