/*
 * Gives shared access to standard Windows folder paths. Each getter asks the environment again on
 * every read, so nothing is cached and each caller gets the current value.
 */
using System;

namespace PelnoNor.Utils
{
    internal static class CommonEnvironment
    {
        public static string ProgramFiles 
        { 
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }

        public static string ProgramFilesX86
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); }
        }

        public static string CommonAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }

        public static string WindowsSystem
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.System); }
        }

        /// <summary>
        /// Paired with WindowsSystem so callers can reach both the native and the 32-bit system
        /// folders.
        /// </summary>
        public static string WindowsSystemX86
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86); }
        }
    }
}
