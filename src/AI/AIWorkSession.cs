using System;

namespace Belveza.Development.AI
{
    /// <summary>
    /// One AI coding session: which tool (provider), on which computer (machine), for which project
    /// folder (ProjectPath), started/ended when, and its token usage counts.
    /// </summary>
    public class AIWorkSession
    {
        public AICodingProvider Provider { get; set; }
        public string Machine { get; set; }
        public string SessionId { get; set; }
        public string ProjectPath { get; set; }
        public string ThreadTitle { get; set; }
        public string SourcePath { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CacheReadTokens { get; set; }
        public long CacheWriteTokens { get; set; }

        /// <summary>
        /// Negative spans, where the end is before the start, are clamped to zero so totals never
        /// shrink. Token counts are unaffected.
        /// </summary>
        public TimeSpan Duration => EndTime >= StartTime ? EndTime - StartTime : TimeSpan.Zero;
    }
}
