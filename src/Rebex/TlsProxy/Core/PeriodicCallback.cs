using System;
using System.Collections.Generic;
using System.Threading;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// Runs the registered callbacks (the certificate reload) every interval; errors go to <see cref="OnError"/>.
    /// </summary>
    public sealed class PeriodicCallback
    {
        public static PeriodicCallback Instance { get; } = new PeriodicCallback();

        private readonly List<Action> callbacks = new List<Action>();
        private Timer timer;
        private bool skipWhenBusy;
        private int busy;

        public Action<Exception> OnError { get; set; }

        public void Register(Action callback)
        {
            lock (callbacks) callbacks.Add(callback);
        }

        /// <summary>
        /// Starts ticking every <paramref name="interval"/>; the first tick comes at once when
        /// <paramref name="immediately"/> is set, and a tick due while the previous one still runs is
        /// skipped when <paramref name="skipWhenBusy"/> is set.
        /// </summary>
        public void Start(TimeSpan interval, bool immediately, bool skipWhenBusy)
        {
            lock (callbacks)
            {
                this.skipWhenBusy = skipWhenBusy;
                timer?.Dispose();
                timer = new Timer(_ => Invoke(), null, immediately ? TimeSpan.Zero : interval, interval);
            }
        }

        /// <summary>
        /// Stops ticking and forgets the registered callbacks (the next run registers its own).
        /// </summary>
        public void Stop()
        {
            lock (callbacks)
            {
                timer?.Dispose();
                timer = null;
                callbacks.Clear();
            }
        }

        /// <summary>
        /// Runs each registered callback once.
        /// </summary>
        public void Invoke()
        {
            if (Interlocked.Exchange(ref busy, 1) == 1 && skipWhenBusy) return;
            try
            {
                Action[] list;
                lock (callbacks) list = callbacks.ToArray();
                foreach (var callback in list)
                {
                    try
                    {
                        callback();
                    }
                    catch (Exception ex)
                    {
                        OnError?.Invoke(ex);
                    }
                }
            }
            finally
            {
                Volatile.Write(ref busy, 0);
            }
        }
    }
}
