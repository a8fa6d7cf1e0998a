/*
 * Base for polling workers built on a one-shot timer. Each elapse runs OnExecute and then restarts
 * the timer unless Stop has set the flag. Because AutoReset is false, runs never overlap, and the
 * next run begins TimerInterval after the previous one ends. Subclasses must set Log, Name and
 * TimerInterval before Initialize.
 */
using System.Timers;
using Log = log4net.ILog;

namespace Aggregator.Agent.Workers
{
    public abstract class AbstractTimerWorker : IWorker
    {
        protected Log Log;

        private readonly object Lock = new object();
        private Timer _timer;
        private bool stopped;
        protected int TimerInterval { get; set; }
        protected string Name { get; set; }
        protected System.Timers.Timer Timer { get { return _timer; } }

        protected abstract void OnExecute();

        public void Initialize()
        {
            // The timer is created here, so Start before Initialize hits a null _timer.
            _timer = new Timer(TimerInterval);
            _timer.Elapsed += OnTimerEvent;
            _timer.AutoReset = false;
            OnInitialize();
        }

        public void Start()
        {
            Log.InfoFormat("Start {0} Worker", Name);
            stopped = false;
            _timer.Start();
        }

        public void Stop()
        {
            Log.InfoFormat("Stop {0} Worker", Name);
            // Shares the lock with OnTimerEvent, so a Stop during OnExecute keeps the timer from
            // being restarted afterwards.
            lock (Lock)
            {
                stopped = true;
                _timer.Stop();
            }
            OnStop();
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnStop()
        {
        }


        private void OnTimerEvent(object source, ElapsedEventArgs e)
        {
            // OnExecute runs outside the lock, so Stop never waits for a long execution to finish.
            OnExecute();
            lock (Lock)
            {
                if (!stopped)
                {
                    _timer.Start();
                }
            }
        }
    }

}
