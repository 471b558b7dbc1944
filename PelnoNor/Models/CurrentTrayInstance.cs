namespace PelnoNor.Models
{
    /// <summary>
    /// Process-wide state, set by InstallCheck.IsNewRelicInstalled.
    /// </summary>
    public static class CurrentTrayInstance
    {
        /// <remarks>
        /// We don't want to check this on each one of our screens, hence this single variable.
        /// </remarks>
        public static bool NewRelicAgentIsInstalled { get; set; }
    }
}
