/*
 * Extends the log4net memory appender to hold a rolling window of recent events, with EventLimit
 * defaulting to 100. After each append pushes the count past the limit, the oldest event is
 * removed.
 */
using log4net.Appender;
using log4net.Core;

namespace Aggregator.Agent.Logging
{
    public class ShortTermMemoryAppender : MemoryAppender
    {
        public virtual int EventLimit { get; set; }

        public ShortTermMemoryAppender()
        {
            EventLimit = 100;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);

            // Only one event is removed per append. If EventLimit is lowered at runtime, the
            // buffer therefore shrinks gradually over later appends.
            if (m_eventsList.Count > EventLimit)
            {
                lock (m_eventsList.SyncRoot)
                {
                    m_eventsList.RemoveAt(0);
                }
            }
        }
    }
}
