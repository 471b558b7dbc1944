/*
 * Extracts status facts from agent log lines: the timestamp of the last metric harvest and the
 * last reported application URI. Both searches pick the last line containing a marker and apply a
 * regex to it. Any failure yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelnoNor.Utils
{
	public class LogContentParser
	{
		private readonly IEnumerable<string> _lines;
		public const string UriMarker = "Reporting to:";
		public const string HarvestStartingMarker = "Metric harvest starting";
		public LogContentParser(IEnumerable<string> lines)
		{
            // A null input is treated as no lines, so both finders return empty.
            _lines = lines ?? new List<string>();
		}
        public string FindLastHarvest()
        {
            var lastHarvest = string.Empty;
            try
            {
                var harvestLine = _lines.LastOrDefault(line => line.Contains(HarvestStartingMarker));
                if (harvestLine != null)
                {   
                    // Looks for a timestamp shaped like yyyy-MM-dd HH:mm:ss. On no match,
                    // Groups.Count is still 2 and group 1 is empty, so the result stays empty.
                    Match match = Regex.Match(harvestLine, @"(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})");

                    if (match.Groups.Count > 0)
                    {
                        lastHarvest = match.Groups[1].Value;
                    }                  
                }
            }
            catch
            { 
            }
            return lastHarvest;
        }
        public string FindAppUri()
        {        
            var appUri = string.Empty;
            try
            {
                var uriLine = _lines.LastOrDefault(line => line.Contains(UriMarker));
                if (uriLine != null)
                {
                    // Captures from "http:" or "https:" up to the next whitespace.
                    Match match = Regex.Match(uriLine, @"(http[s]?:[^\s]*)");

                    if (match.Groups.Count > 0)
                    {
                        appUri = match.Groups[1].Value;
                    }                    
                }
            }
            catch
            {
            }
            return appUri;
        }
	}
}
