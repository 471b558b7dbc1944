using System;

namespace PelnoNor.Utils
{
    /// <summary>
    /// Thrown after the problem has been logged, so the catcher reports nothing more.
    /// </summary>
    public class LoggedException : Exception
    {
    }
}
