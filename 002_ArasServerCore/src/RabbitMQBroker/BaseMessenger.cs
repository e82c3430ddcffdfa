/*
 * Runs a subclass's blocking listen loop on a dedicated thread and stops it through a shared reset
 * event. Listen starts the thread once under a lock, Close signals the event and waits for the
 * thread to end, and IsListening reports whether a live thread exists.
 */
using System;
using System.Threading;

namespace Aras.Server.Core.RabbitMQBroker
{
    internal abstract class BaseMessenger : IMessenger
    {
        private readonly object _sync = new object();

        private ManualResetEvent _closeEvent;
        private Thread _thread;

        public abstract void Send(string message);
        protected abstract void Listen(Action<string> callback, WaitHandle waitHandle);

        public void Listen(Action<string> callback)
        {
            if (IsListening())
            {
                return;
            }

            // The state is checked again inside the lock so two concurrent callers start only one
            // thread; a later Listen while running keeps the first callback.
            lock (_sync)
            {
                if (!IsListening())
                {
                    _closeEvent = new ManualResetEvent(false);
                    _thread = new Thread(() => Listen(callback, _closeEvent));
                    _thread.Start();
                }
            }
        }

        public void Close()
        {
            if (!IsListening())
            {
                return;
            }

            _closeEvent.Set();

            // Join blocks until the subclass Listen returns, so the event is disposed only after
            // that thread finishes.
            _thread.Join();
            _closeEvent.Dispose();
            _thread = null;
        }

        public bool IsListening()
        {
            var thread = _thread;
            return thread != null && thread.IsAlive;
        }
    }
}
