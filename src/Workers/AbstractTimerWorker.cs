using System.Timers;
using Log = log4net.ILog;

namespace Aggregator.Agent.Workers
{
    public abstract class AbstractTimerWorker : IWorker
    {
        protected Log Log;

        private Timer _timer;
        protected int TimerInterval { get; set; }
        protected string Name { get; set; }
        protected System.Timers.Timer Timer { get { return _timer; } }

        protected abstract void OnExecute();

        public void Initialize()
        {
            _timer = new Timer(TimerInterval);
            _timer.Elapsed += OnTimerEvent;
            _timer.AutoReset = false;
            OnInitialize();
        }

        public void Start()
        {
            Log.InfoFormat("Start {0} Worker", Name);
            _timer.Start();
        }

        public void Stop()
        {
            Log.InfoFormat("Stop {0} Worker", Name);
            _timer.Stop();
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
            OnExecute();
            _timer.Start();
        }
    }

}
