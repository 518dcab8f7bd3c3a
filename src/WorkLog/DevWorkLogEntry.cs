/*
 * Holds one logged AI work session for a project: its prompt id, start and end times, request
 * summary, and AI and human-equivalent work seconds. PeriodMetrics groups aggregate figures for a
 * period, including a count and raw times. Its burn factor and efficiency percent are nullable and
 * stay null until set.
 */
using System;

namespace Belveza.Development.WorkLog
{
    public class DevWorkLogEntry
    {
        /// <summary>
        /// How many human work seconds one second of AI work stands for.
        /// </summary>
        public const int HumanWorkTimeMultiplier = 3;

        public string Project { get; set; } = "";
        public string PromptGuid { get; set; } = "";
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public string RequestSummary { get; set; } = "";

        public long AiWorkTimeSeconds { get; set; }

        public long HumanWorkTimeSeconds { get; set; }
    }

    struct PeriodMetrics
    {
        public long AiSeconds { get; set; }
        public long HumanSeconds { get; set; }

        public long RealRuntimeSeconds { get; set; }
        public long HumanRtSeconds { get; set; }
        public double? BurnFactor { get; set; }
        public double? EfficiencyPercent { get; set; }
        public int Count { get; set; }
    }

}
