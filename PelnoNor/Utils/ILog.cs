/*
 * Logging contract with three message channels: plain, error and success.
 */
using PelnoNor.Models;

namespace PelnoNor.Utils
{
    public interface ILog
    {
        void Log(string message);

        void LogError(string message);

        void LogSuccess(string message);
    }
}
