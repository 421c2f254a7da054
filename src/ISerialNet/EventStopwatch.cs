/*
 * A restartable watchdog that raises TimeoutEvent once after Timeout milliseconds pass without a
 * Restart. The event is posted to the synchronization context captured at construction, or to the
 * thread pool if there was none. Restart starts a background poller only when the stopwatch is
 * idle; later calls just zero the elapsed time for the poller to see. Stop resets the stopwatch,
 * so the poller exits without raising the event.
 */
using System.Diagnostics;

namespace ISerialNet
{
    public class EventStopwatch
    {
       protected SynchronizationContext? originalContext;
        public event EventHandler? TimeoutEvent;
        protected void OnTimeout(EventArgs? args)
        {
            originalContext?.Post((s) => { TimeoutEvent?.Invoke(this, args); }, null);
        } 
        public int Timeout { get;set; } = 100;
        Stopwatch sw = new Stopwatch();
        object sw_lock = new object();
     public EventStopwatch() {
            originalContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }
     public EventStopwatch(int tout) { 
            Timeout = tout;
            originalContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }
        public void Restart(int tout)
        {
            lock (sw_lock)
            {
                Timeout = tout;
                if (sw.IsRunning == false) { checkSW(); }
                sw.Restart();
            }
        }
        public void Stop()
        {
            lock (sw_lock) { sw.Reset(); }
        }
        async protected void checkSW() 
        {
            sw.Restart();
            await Task.Run(() =>
            {
                long currentTime = 0;
                bool run = false;
                do {
                    lock (sw_lock)
                    {
                        currentTime = sw.ElapsedMilliseconds;
                        run = sw.IsRunning;
                    }
                    // Sleeps only for the time left, at least 1 ms. Example: Timeout 100, Restart
                    // at 0 and again at 60. The poller wakes at 100 with 40 elapsed, sleeps 60,
                    // then wakes at 160 with 100 elapsed and exits.
                    System.Threading.Thread.Sleep((int)Math.Max(1, Timeout - currentTime));
                } while (currentTime < Timeout & run);
                lock (sw_lock)
                {

                    // Fires only if no Stop came in between. Stopping the stopwatch here lets the
                    // next Restart launch a new poller.
                    if (sw.IsRunning) { OnTimeout(EventArgs.Empty); }

                    sw.Stop();
                }
            });
        }
    }
}
