// Stands in for the log viewer's library Fei.Infra.LogWriter: only what the plug-in uses.
using System;
using System.Threading;

namespace Fei.Infra.LogWriter
{
    public sealed class TextLoggingMutex : IDisposable
    {
        // The log writer holds the mutex of this name while it writes.
        private readonly Mutex mutex = new Mutex(false, "Fei.Infra.LogWriter.TextLoggingMutex");

        public bool WaitOne()
        {
            return mutex.WaitOne();
        }

        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            mutex.Dispose();
        }
    }
}
