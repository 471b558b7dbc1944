/*
 * Reads a LogFile and passes its lines to LogContentParser for each query.
 */
using System;

namespace PelnoNor.Utils
{
	public class LogParser
	{
        private readonly LogFile _logFile;
        
		public LogParser(LogFile logFile)
		{
			if (logFile == null)
			{
				throw new ArgumentNullException("logFile");
			}
			_logFile = logFile;
        }

        /// <summary>
        /// Each call rereads the whole file, so the two queries may see different contents.
        /// </summary>
        public string FindLastHarvest()
        {
            return new LogContentParser(_logFile.ReadLines()).FindLastHarvest();
        }

        public string FindAppUri()
        {
            return new LogContentParser(_logFile.ReadLines()).FindAppUri();
        }
	}
}
