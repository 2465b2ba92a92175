/*
 * Runs a background thread that wakes every interval and invokes the registered ProgressHandler
 * callbacks once at least an interval has passed since the last trigger or since ResetTiming.
 * Enabling starts a fresh thread; disabling signals threadShouldExit and drops the thread
 * reference, and the thread keeps looping only while the timer is enabled and it is still the
 * recorded thread. Interval, enabled state and the timing reference are changed under one lock,
 * and callbacks run on the timer thread, not the caller's.
 */
using System;
using System.Threading;
using System.ComponentModel;

namespace Calendar
{
    public class ElapsedEventArgs : EventArgs
    {
        public ElapsedEventArgs()
        {
        }
    }

        public class IntervalTimer : System.ComponentModel.Component
        {
            protected AutoResetEvent threadIsDead = new AutoResetEvent(false); // used to sync timer thread exit and end method
            protected AutoResetEvent threadShouldExit = new AutoResetEvent(false); // Used to ask timer thread to exit
            /// <summary>
            /// Shared by all instances and bumped by each constructor; Init puts its current value
            /// into the trace prefix.
            /// </summary>
            private static int _uniqueTimerId = 0;

            private String stdTraceStart = "";

            protected Thread _timerThread;

            private bool _traceEnabled = false;
            private bool _enabled;
            private int _interval = 1000;

            /// <summary>
            /// Reference point for the elapsed check, moved on each trigger and by ResetTiming.
            /// </summary>
            DateTime _comparisonTime = DateTime.Now;
            object _lock = new Object(); // used as reference point for locking


            private ProgressHandler Elapsed;

            // use update interval in msec
            public IntervalTimer(int intervalMsec)
            {
                _uniqueTimerId++;
                Init();

                // ApplyInterval runs Init again, so the prefix shows the requested interval rather
                // than the 1000 ms default.
                ApplyInterval(intervalMsec);
            }

            public IntervalTimer()
            {
                _uniqueTimerId++;
                Init();
            }

            public void AddElapsedHandler(ProgressHandler handler)
            {
                Elapsed += handler;
            }

            public void RemoveElapsedHandler(ProgressHandler handler)
            {
                Elapsed -= handler;
            }

            public bool IsEnabled()
            {
                return _enabled;
            }

            public void SetEnabled(bool value)
            {
                ApplyEnabled(value);
            }

            /// <summary>
            /// Rebuilds the trace prefix from the counter and the current interval; runs again
            /// whenever the interval changes.
            /// </summary>
            private void Init()
            {
                stdTraceStart = "Norvinia.DateTime.Timer[" + _uniqueTimerId.ToString() + "][i=" + _interval.ToString() + "] : ";
            }

            public bool GetTraceEnabled()
            {
                return _traceEnabled;
            }

            public void SetTraceEnabled(bool value)
            {
                _traceEnabled = value;
            }

            public int GetInterval()
            {
                return _interval;
            }

            public void SetInterval(int value)
            {
                ApplyInterval(value);
            }

            protected virtual void OnElapsed(ElapsedEventArgs e)
            {
                // Copying the delegate to a local keeps a handler removed on another thread from
                // making it null between the check and the call.
                ProgressHandler elapsed = Elapsed;
                if (elapsed != null)
                    elapsed(this, e);
            }

            protected void Log(string msg)
            {
                if (_traceEnabled)
                    Calendar.Log.Debug(stdTraceStart + msg);
            }
            

            protected void ApplyInterval(int value)
            {
                lock (_lock)
                {
                // Changing the interval while running is allowed and only logged as a warning; the
                // running thread reads _interval at its next wait and elapsed check.
                if (_enabled)
                {
                    Log("SetInterval( " + value.ToString() + ") Running (WARNING)");

                }
                else
                {
                    if (value != _interval)
                        Log("SetInterval( " + value.ToString() + ") OK - New interval");
                }
                

                _interval = value;
                Init();
                }
            }

            /// <summary>
            /// Restarts the measurement so the next trigger is due one full interval from now; the
            /// log shows milliseconds since the previous reference.
            /// </summary>
            public void ResetTiming()
            {
                lock (_lock)
                {
                    Log("ResetTiming( ) at " + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString("F0"));
                    _comparisonTime = DateTime.Now;
                }
            }

            protected void TimerThread()
            {
                Log("TimerThread() starts");

                do
                {
                    // Returns early if threadShouldExit is signalled, otherwise after the
                    // interval; the elapsed check then decides whether to fire. Example: interval
                    // 1000 and ResetTiming 600 ms into a wait leaves 400 ms elapsed at wake-up, so
                    // nothing fires on that pass.
                    threadShouldExit.WaitOne(_interval, false);

                    // Check actual elapsed time again
                    DateTime dtNow = DateTime.Now;

                    // When was the timer triggered
                    if (dtNow.Subtract(_comparisonTime).TotalMilliseconds >= _interval)
                    {
                        Log("TimerThread() event TRIGGERED");
                        // The reference is taken before the handlers run, so their running time
                        // counts toward the next interval.
                        _comparisonTime = dtNow;

                        ElapsedEventArgs e = new ElapsedEventArgs();

                        // Run user program
                        OnElapsed(e);
                    }
                }
                while (_enabled && _timerThread == Thread.CurrentThread);


                // The loop ends once the timer is disabled or a newer thread has replaced this
                // one; threadIsDead is then signalled.
                Log("TimerThread() exits at " + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString("F0"));
                threadIsDead.Set();
            }

            protected void ApplyEnabled(bool value)
            {
                lock (_lock)
                {
                    if (_enabled != value)
                    {
                        _enabled = value;

                        // Monitor locks are reentrant, so ResetTiming can take _lock again inside
                        // this block.
                        if (_enabled == true)
                        {
                            Log("SetEnabled() Enabled");

                            // Clears signals left over from a previous run so the new thread does
                            // not exit at once; a previous thread still running ends on its next
                            // loop, as it is no longer _timerThread.
                            threadIsDead.Reset();
                            threadShouldExit.Reset();

                            // Timing comparison
                            ResetTiming();

                            // Start Thread
                            _timerThread = new Thread(new ThreadStart(TimerThread));
                            // A background thread does not keep the process alive.
                            _timerThread.IsBackground = true;
                            _timerThread.Start();

                        }
                        else
                        {
                            Log("SetEnabled() Disable. Mark Thread to die..");
                            // Disabling does not wait on threadIsDead; the old thread may still
                            // fire once more if its interval has passed when it wakes, before it
                            // sees _enabled false.
                            threadShouldExit.Set();
                            
                            _timerThread = null;
                        }
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Stops the timer thread only on explicit disposal; the finalizer path leaves it
                // alone.
                if (disposing)
                    ApplyEnabled(false);
                base.Dispose(disposing);
            }
        }
}
