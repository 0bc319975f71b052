using System;
using System.Threading;

using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One-shot or repeating timer. It fires once after the given time (at once for 0 or less),
    /// then every period while repeat is true; the last flag reads the time as milliseconds
    /// instead of seconds.
    /// 
    /// • Dispose stops it: no callback starts after Dispose has returned.
    /// • Dispose never waits for a running callback, so a callback may dispose its own timer.
    /// • An exception thrown by a callback goes to the error log.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        public delegate void onElapsed();

        private readonly object _syncRoot = new object();
        private readonly Action _callback;
        private Timer _timer;
        private bool _disposed;

        public SOLNOTECTimer(onElapsed callback, double time, bool repeat, bool milliseconds)
        {
            _callback = () => callback?.Invoke();
            start(time, repeat, milliseconds);
        }

        /// <summary>
        /// The callback is handed this timer.
        /// </summary>
        public SOLNOTECTimer(Action<object> callback, double time, bool repeat, bool milliseconds)
        {
            _callback = () => callback?.Invoke(this);
            start(time, repeat, milliseconds);
        }

        private void start(double time, bool repeat, bool milliseconds)
        {
            long due = Math.Max(0, (long)(milliseconds ? time : time * 1000));
            lock (_syncRoot)
            {
                _timer = new Timer(fire, null, due, repeat && due > 0 ? due : Timeout.Infinite);
            }
        }

        private void fire(object state)
        {
            lock (_syncRoot)
            {
                if (_disposed) { return; }
            }
            try
            {
                _callback();
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("SOLNOTECTimer callback", ex);
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed) { return; }
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
