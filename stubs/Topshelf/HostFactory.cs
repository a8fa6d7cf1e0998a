// Stand-in for the Topshelf package (not served here): HostFactory.Run runs the configured service in the console
// until Ctrl+C (SIGINT) or SIGTERM, then stops it and returns.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);

            var stopRequested = new ManualResetEvent(false);
            var signalType = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (signalType != null)
            {
                WatchSignal(signalType, "SIGINT", stopRequested);
                WatchSignal(signalType, "SIGTERM", stopRequested);
            }
            else
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopRequested.Set();
                };
            }

            Console.WriteLine("Topshelf: running {0} in the console, Ctrl+C or SIGTERM stops it", host.Settings.ServiceName);
            var stop = host.Start();
            stopRequested.WaitOne();
            Console.WriteLine("Topshelf: stopping {0}", host.Settings.ServiceName);
            stop();
            Console.WriteLine("Topshelf: {0} stopped", host.Settings.ServiceName);
        }

        // Under Mono, SIGTERM (and SIGINT without a terminal) ends the process without running any handler, and
        // Console.CancelKeyPress sets up the terminal (clearing the screen). Mono's own Mono.Posix, looked up at run time
        // so the Windows build needs no reference to it, turns each signal into a wait handle. On Windows it is absent.
        private static void WatchSignal(Type signalType, string name, EventWaitHandle stopRequested)
        {
            var signum = Enum.Parse(signalType.Assembly.GetType("Mono.Unix.Native.Signum"), name);
            var signal = (WaitHandle)Activator.CreateInstance(signalType, signum);
            new Thread(() =>
            {
                signal.WaitOne();
                stopRequested.Set();
            }) { IsBackground = true, Name = name }.Start();
        }
    }
}
