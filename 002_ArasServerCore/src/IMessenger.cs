/*
 * Base for a messenger that sends strings and listens on a background thread.
 * EnsureListeningStarted starts Listen on at most one live thread, and Close stops it and waits
 * for that thread to end.
 */
using System;

namespace Aras.Server.Core
{
    internal abstract class BaseMessenger : IMessenger
    {
        public abstract void Send(string message);
        protected abstract void Listen(Action<string> callback, Action listeningRecoveredAction);
        protected abstract void StopListening();

        private readonly object _sync = new object();

        private System.Threading.Thread _thread;

        /// <summary>
        /// Double-checked under _sync; a thread that has died counts as not listening, so a later
        /// call starts a new one.
        /// </summary>
        public void EnsureListeningStarted(Action<string> callback, Action listeningRecoveredAction)
        {
            if (IsListening())
            {
                return;
            }

            lock (_sync)
            {
                if (IsListening())
                {
                    return;
                }

                // Listen runs for the thread's whole life; the thread ends when Listen returns.
                _thread = new System.Threading.Thread(() =>
                {
                    Listen(callback, listeningRecoveredAction);
                });
                // A background thread does not keep the process alive at shutdown.
                _thread.IsBackground = true;
                _thread.Start();
            }
        }

        public void Close()
        {
            if (!IsListening())
            {
                return;
            }

            StopListening();
            // StopListening must make Listen return, or Join blocks indefinitely; Close takes no
            // lock.
            _thread.Join();
            _thread = null;
        }

        public bool IsListening()
        {
            // A local copy makes the null check and IsAlive read the same thread even if Close
            // clears the field in between.
            System.Threading.Thread thread = _thread;
            return thread != null && thread.IsAlive;
        }
    }
}
