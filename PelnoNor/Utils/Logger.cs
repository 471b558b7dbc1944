/*
 * Collects log messages in memory. All three methods append the same way with no separator, so
 * ToString returns every message run together.
 */
using System.Text;
namespace PelnoNor.Utils
{
    public class Logger : ILog
    {
        public void Log(string message)
        {
            _log.Append(message);
        }

        public void LogError(string message)
        {
            _log.Append(message);
        }

        public void LogSuccess(string message)
        {
            _log.Append(message);
        }

        public override string ToString()
        {
            return _log.ToString();
        }

        private StringBuilder _log = new StringBuilder();
    }
}
