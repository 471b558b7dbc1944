using System.Threading;

namespace TrayManager
{
    /// <summary>
    /// Holds a named mutex while the tool runs, so a second instance can tell that one already
    /// runs.
    /// </summary>
    public static class SingleInstance
    {
        private const string MutexName = @"Local\PelnoNor.SingleInstance";

        private static Mutex _mutex;

        /// <summary>
        /// False when another instance already holds the mutex.
        /// </summary>
        public static bool Start()
        {
            bool createdNew;
            var mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }

            _mutex = mutex;
            return true;
        }

        /// <summary>
        /// Releases the mutex, so the next instance can start.
        /// </summary>
        public static void Stop()
        {
            if (_mutex == null)
            {
                return;
            }

            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
