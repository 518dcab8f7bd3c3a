using ClosedXML.Excel;

namespace Belveza.Development.WorkLog;

/// <summary>
/// <para>
/// Summary formula:
/// </para>
/// <para>
/// AI Work Time           = SUM over all prompts, each counted IN FULL with its own duration
///                          (start -&gt; required by the prompt's own know-how until a working
///                          result arrived), including multiple parallel agents and thinking
///                          time - not wall-clock/real runtime.
/// </para>
/// <para>
/// Human Work Time        = AI Work Time x 3
/// </para>
/// <para>
/// Real Runtime           = All prompt time windows merged (any overlap counted once) = the union of
///                          local agent busy time - always less than or equal to the calendar span of
///                          the period the entries fall in.
/// </para>
/// <para>
/// AI Burn Factor         = AI Work Time / Real Runtime  (1x = sequential usage, higher = more agent
///                          sessions ran concurrently on average)
/// </para>
/// <para>
/// Human WT (Reasoning+Testing) = Real Runtime x 3 = a more realistic estimate of human
///                          reasoning/testing time, grounded in actual elapsed time instead of the
///                          (possibly overlap-inflated) AI Work Time sum.
/// </para>
/// <para>
/// Efficiency (Claude/Benya) compares Real Runtime to what a human can realistically sustain:
/// an 8h workday at a 3x factor is only about 2h40m of actual reasoning/testing time - the rest
/// is the AI working unattended. Realistic Capacity = weekdays in the period x 2h40m.
/// Around 100% = normal usage, far below = way more runtime than humanly overseeable (exploratory/
/// "playground" usage rather than reviewed output), far above = unused capacity.
/// </para>
/// <para>
/// Per calendar day / calendar month / week (ISO week, Monday-Sunday) -
/// a period's own "Real Runtime" budgets against (weekday capacity in the period) x 2h40m.
/// </para>
/// </summary>
public static class DevWorkLogExcelGenerator
{
	/// <summary>
	/// A regular, sustainable human workday: 8 hours.
	/// Assuming a 3x AI burn factor (<see cref="DevWorkLogEntry.HumanWorkTimeMultiplier"/> = 3),
	/// this corresponds to <c>8h / 3 = 2h40m</c> of human reasoning/testing time - the rest
	/// is the AI agent working unattended.
	/// This bounds a *realistic, sustainable* usage level - anything far above it in "Real Runtime"
	/// is a strong signal of exploratory/"playground" usage rather than reviewed, deliberate output.
	/// </summary>
	private const double StandardWorkdayHours = 8.0;
	/// <summary>
	/// 8 / 3 gives about 2.667 hours, or 2h40m, of capacity per weekday.
	/// </summary>
	private static readonly double RealisticCapacityHoursPerWeekday =
		StandardWorkdayHours / DevWorkLogEntry.HumanWorkTimeMultiplier;

	public static DevWorkLogExcelResult Generate(
		string inputDir,
		DateTime? startDate,
		DateTime? endDate,
		string outFile,
		ProgressCallback? progressCallback = null)
	{
		progressCallback?.Invoke(null, $"Loading work log entries from {inputDir}...");
		var entries = DevWorkLogLoader.Load(inputDir, startDate, endDate, progressCallback);

		// Only creates the parent folder when the full path has one; SaveAs would fail on a
		// missing directory.
		var directory = Path.GetDirectoryName(Path.GetFullPath(outFile));
		if (! string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		using var workbook = new XLWorkbook();

		WriteLegendSheet(workbook);

		// Month keys use the invariant culture in yyyy-MM form, so ordinal sorting matches
		// calendar order and each key is also a valid sheet name.
		var months = entries
			.Select(e => e.StartTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
			.Distinct()
			.OrderBy(m => m, StringComparer.Ordinal)
			.ToList();

		foreach (var month in months)
		{
			progressCallback?.Invoke(null, $"Writing sheet for {month}...");
			// The same invariant formatting as the key list is required, or entries would not
			// match their month.
			var monthEntries = entries.Where(e => e.StartTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) == month).ToList();
			WriteMonthSheet(workbook, month, monthEntries);
		}

		progressCallback?.Invoke(null, "Writing project/prompt summary sheet...");
		WriteSummarySheet(workbook, entries);

		workbook.SaveAs(outFile);

		return new DevWorkLogExcelResult(outFile, entries.Count, months.Count);
	}

	private static void WriteLegendSheet(XLWorkbook workbook)
	{
		// The legend is inserted at position 1, so it stays the first sheet regardless of how many
		// month sheets follow.
		var ws = workbook.Worksheets.Add("Legend", 1);
		int row = 1;

		WriteLegendTitle(ws, row, "Claude/Benya Formula - Metrics Explained"); row += 2;

		row = WriteLegendParagraph(ws, row,
			"\"AI Work Time\" / \"Human Work Time\" are the original values: the sum of every prompt's own recorded "
			+ "duration, and that sum x " + DevWorkLogEntry.HumanWorkTimeMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture)
			+ ". If several prompts/agents ran at the same time (parallel sessions, multiple machines, exploring several "
			+ "ideas at once), this sum double-counts that overlap - a person cannot actually spend more than 24h/day, but "
			+ "the summed AI seconds can add up to far more than that. Kept unchanged below for comparison.");
		row++;
		row = WriteLegendParagraph(ws, row,
			"\"Real Runtime\" is new: the union of all prompt time windows in the period, with overlaps merged instead "
			+ "of summed - i.e. the actual wall-clock time at least one agent was running locally. This is never larger "
			+ "than the calendar span of the period itself.");
		row++;
		row = WriteLegendParagraph(ws, row,
			"\"AI Burn Factor\" = AI Work Time / Real Runtime. 1.00x means usage was sequential (one prompt after "
			+ "another); higher values mean multiple agent sessions ran concurrently on average - useful/normal in "
			+ "bursts, but a sustained high burn factor is usually a sign of parallel exploration rather than "
			+ "focused, reviewable output.");
		row++;
		row = WriteLegendParagraph(ws, row,
			"\"Human WT (Reasoning+Testing)\" = Real Runtime x "
			+ DevWorkLogEntry.HumanWorkTimeMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture)
			+ " - a more realistic estimate of the human's own reasoning/testing time, grounded in actual elapsed time "
			+ "instead of the (possibly overlap-inflated) AI Work Time sum.");
		row++;
		row = WriteLegendParagraph(ws, row,
			"\"Efficiency (Claude/Benya)\" compares Real Runtime against what a human can realistically sustain: a "
			+ "normal " + StandardWorkdayHours.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
			+ "h workday, at the " + DevWorkLogEntry.HumanWorkTimeMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture)
			+ "x factor, only actually costs about "
			+ RealisticCapacityHoursPerWeekday.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
			+ "h of real reasoning/testing time (the rest is the AI working unattended). \"Realistic Capacity\" = "
			+ "weekdays-in-period x " + RealisticCapacityHoursPerWeekday.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
			+ "h. Efficiency = Realistic Capacity / Real Runtime.");
		row++;
		row = WriteLegendParagraph(ws, row,
			"  - Around 100% = usage matches a normal, sustainable pace.");
		row = WriteLegendParagraph(ws, row,
			"  - Well below 100% = Real Runtime far exceeds what's realistically sustainable for that period (e.g. "
			+ "1700h of agent runtime in a month, which no human oversees meaningfully) - a strong signal of "
			+ "exploratory/\"playground\" usage rather than reviewed, deliberate output.");
		row = WriteLegendParagraph(ws, row,
			"  - Well above 100% = there was unused capacity relative to actual usage that period.");
		row += 2;

		WriteLegendTitle(ws, row, "Formula reference"); row++;
		row = WriteLegendParagraph(ws, row, "Real Runtime(period) = union of merged [start,end) prompt intervals in that period");
		row = WriteLegendParagraph(ws, row, "AI Burn Factor(period) = AiWorkTimeSum(period) / RealRuntime(period)");
		row = WriteLegendParagraph(ws, row, "Human WT Reasoning+Testing(period) = RealRuntime(period) x "
			+ DevWorkLogEntry.HumanWorkTimeMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture));
		row = WriteLegendParagraph(ws, row, "RealisticCapacity(period) = Weekdays(period) x ("
			+ StandardWorkdayHours.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "h / "
			+ DevWorkLogEntry.HumanWorkTimeMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
		row = WriteLegendParagraph(ws, row, "Efficiency(period) = RealisticCapacity(period) / RealRuntime(period)");

		ws.Column(1).Width = 110;
		ws.Style.Alignment.WrapText = true;
	}

	private static void WriteLegendTitle(IXLWorksheet ws, int row, string text)
	{
		var cell = ws.Cell(row, 1);
		cell.Value = text;
		cell.Style.Font.Bold = true;
		cell.Style.Font.FontSize = 14;
	}

	private static int WriteLegendParagraph(IXLWorksheet ws, int row, string text)
	{
		ws.Cell(row, 1).Value = text;
		return row + 1;
	}

	/// <summary>
	/// One sheet per calendar month, e.g. "2026-07".
	/// </summary>
	private static void WriteMonthSheet(XLWorkbook workbook, string month, List<DevWorkLogEntry> entries)
	{
		var ws = workbook.Worksheets.Add(month);

		ws.Cell(1, 1).Value = $"Daily Work Log - {DateTime.ParseExact(month, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}";
		ws.Cell(1, 1).Style.Font.Bold = true;
		ws.Cell(1, 1).Style.Font.FontSize = 14;

		// A weekday row budgets against one weekday's capacity (see RealisticCapacityHoursPerWeekday),
		// a weekend row against zero capacity.
		var byDay = entries.GroupBy(e => e.StartTime.Date).OrderBy(g => g.Key).ToList();
		int row = 3;
		WriteHeaderRow(ws, row, PrependColumns(MetricHeaders, "Date", "Weekday"));
		row++;
		foreach (var dayGroup in byDay)
		{
			var date = dayGroup.Key;
			// A weekend day gets zero capacity rather than null, so any weekend runtime shows 0.0%
			// efficiency instead of a blank cell.
			long? dayCapacity = IsWeekday(date) ? CapacitySecondsForWeekdays(1) : 0;
			var metrics = ComputeMetrics(dayGroup.ToList(), dayCapacity);
			ws.Cell(row, 1).Value = date;
			ws.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd";
			ws.Cell(row, 2).Value = date.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture);
			WriteMetricsCells(ws, row, startCol: 3, metrics);
			row++;
		}

		row++;
		ws.Cell(row, 1).Value = "Weekly Summary";
		ws.Cell(row, 1).Style.Font.Bold = true;
		row++;
		WriteHeaderRow(ws, row, PrependColumns(MetricHeaders, "Week", "Date Range"));
		row++;
		// Weeks are keyed by ISO week number alone; within one month sheet this is unique, but an
		// early-January date can belong to week 52 or 53 and then sorts after the other weeks.
		var byWeek = entries.GroupBy(e => GetIso8601WeekOfYear(e.StartTime.Date)).OrderBy(g => g.Key).ToList();
		foreach (var weekGroup in byWeek)
		{
			var weekStart = weekGroup.Min(e => e.StartTime.Date);
			var weekEnd = weekGroup.Max(e => e.StartTime.Date);
			// The Monday is taken from the earliest entry's date, which lies in the same ISO week
			// as every other entry of the group.
			var (weekMonday, weekSunday) = (StartOfWeekMonday(weekStart), StartOfWeekMonday(weekStart).AddDays(6));
			// Weekday capacity for the part of this week that actually falls inside this month
			// (a full ISO week can straddle the month's first/last day).
			var weekPeriodStart = Max(weekMonday, new DateTime(int.Parse(month[..4]), int.Parse(month[5..]), 1));
			var weekPeriodEnd = Min(weekSunday, new DateTime(int.Parse(month[..4]), int.Parse(month[5..]), 1).AddMonths(1).AddDays(-1));
			long weeklyCapacity = CapacitySecondsForWeekdays(CountWeekdays(weekPeriodStart, weekPeriodEnd));
			var metrics = ComputeMetrics(weekGroup.ToList(), weeklyCapacity);
			ws.Cell(row, 1).Value = $"W{weekGroup.Key:00}";
			// The range shows the first and last days that have entries, not the full Monday to
			// Sunday span used for capacity.
			ws.Cell(row, 2).Value = $"{weekStart:MM-dd} - {weekEnd:MM-dd}";
			WriteMetricsCells(ws, row, startCol: 3, metrics);
			row++;
		}

		row++;
		var monthFirstDay = new DateTime(int.Parse(month[..4]), int.Parse(month[5..]), 1);
		var monthLastDay = monthFirstDay.AddMonths(1).AddDays(-1);
		long monthlyCapacity = CapacitySecondsForWeekdays(CountWeekdays(monthFirstDay, monthLastDay));
		// Monthly capacity counts every weekday of the calendar month, including days with no
		// entries.
		var monthlyMetrics = ComputeMetrics(entries, monthlyCapacity);
		ws.Cell(row, 1).Value = "Monthly Total";
		WriteMetricsCells(ws, row, startCol: 3, monthlyMetrics);
		ws.Row(row).Style.Font.Bold = true;

		SetColumnWidths(ws, max: 22, min: 8);
		ws.Column(1).Width = 12;
		ws.Column(2).Width = 12;
	}

	private static readonly string[] MetricHeaders =
	[
		"AI Work Time",
		"Human Work Time",
		"AI (h)",
		"Human (h)",
		"Real Runtime",
		"Real Runtime (h)",
		"Human WT (Reasoning+Testing)",
		"Human RT (h)",
		"AI Burn Factor",
		"Efficiency (Claude/Benya)",
		"Prompts",
	];

	private static string[] PrependColumns(string[] metricHeaders, params string[] leadingColumns)
		=> [.. leadingColumns, .. metricHeaders];

	/// <summary>
	/// Collapses a set of [start,end) intervals into their union and returns the total covered seconds -
	/// any overlap between two intervals only counts once (unlike summing each interval's own duration).
	/// Intervals that overlap, or merely touch (next start <= current end), are merged into one.
	/// </summary>
	private static long MergeIntervalSeconds(IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> intervals)
	{
		// Reversed intervals are clamped to zero length at their start so they still sort in place
		// but add no seconds.
		var sorted = intervals
			.Select(i => i.End >= i.Start ? i : (Start: i.Start, End: i.Start)) // guard: never shorter than zero
			.OrderBy(i => i.Start)
			.ToList();

		// An empty group has no first element to seed the merge, so it returns zero early; callers
		// treat zero runtime as "no burn factor, no efficiency".
		if (sorted.Count == 0)
			return 0;

		long totalSeconds = 0;
		var current = sorted[0];
		for (int i = 1; i < sorted.Count; i++)
		{
			var next = sorted[i];
			// Intervals are sorted by start, so a next start at or before the current end means
			// overlap or touching; extend only when the next one reaches further, since a fully
			// contained interval adds nothing.
			if (next.Start <= current.End)
			{
				if (next.End > current.End)
					current = (current.Start, next.End);
			}
			else
			{
				// A gap closes the current merged run, so its length is banked before moving on.
				// Example: [9:00,10:00) and [9:30,11:00) merge to 2h, while [9:00,10:00) and
				// [10:30,11:00) give 1h30m.
				totalSeconds += (long) (current.End - current.Start).TotalSeconds;
				current = next;
			}
		}

		// The last merged run is never closed inside the loop, so it is added here; without this
		// line a single interval would yield zero.
		totalSeconds += (long) (current.End - current.Start).TotalSeconds;
		return totalSeconds;
	}

	/// <summary>
	/// Writes the new metric block's columns: AI Work Time / Human Work Time (the original sums,
	/// <pre>also "AI (h)"/"Human (h)"</pre> decimal-hour conversions of them), Real Runtime (h),
	/// Human WT (Reasoning+Testing) (h), AI Burn Factor and Efficiency. Returns nothing; caller already
	/// wrote the leading day/week key columns and handles their own formatting.
	/// </summary>
	private static void WriteMetricsCells(IXLWorksheet ws, int row, int startCol, PeriodMetrics m)
	{
		ws.Cell(row, startCol + 0).Value = FormatHms(m.AiSeconds);
		ws.Cell(row, startCol + 1).Value = FormatHms(m.HumanSeconds);
		ws.Cell(row, startCol + 2).Value = ToHours(m.AiSeconds);
		ws.Cell(row, startCol + 3).Value = ToHours(m.HumanSeconds);
		ws.Cell(row, startCol + 4).Value = FormatHms(m.RealRuntimeSeconds);
		ws.Cell(row, startCol + 5).Value = ToHours(m.RealRuntimeSeconds);
		ws.Cell(row, startCol + 6).Value = FormatHms(m.HumanRtSeconds);
		ws.Cell(row, startCol + 7).Value = ToHours(m.HumanRtSeconds);

		if (m.BurnFactor.HasValue)
		{
			var cell = ws.Cell(row, startCol + 8);
			// The number format appends a literal x, so the cell stays numeric and can still be
			// sorted.
			cell.Value = Math.Round(m.BurnFactor.Value, 2);
			cell.Style.NumberFormat.Format = "0.00\"x\"";
		}

		if (m.EfficiencyPercent.HasValue)
		{
			var cell = ws.Cell(row, startCol + 9);
			// The value is stored as a fraction so that the percent format shows it; 66.67 is
			// written as 0.6667 and displayed as 66.7%.
			cell.Value = Math.Round(m.EfficiencyPercent.Value / 100.0, 4);
			cell.Style.NumberFormat.Format = "0.0%";
		}

		ws.Cell(row, startCol + 10).Value = m.Count;
	}

	private static void WriteHeaderRow(IXLWorksheet ws, int row, params string[] headers)
	{
		for (int i = 0; i < headers.Length; i++)
		{
			var cell = ws.Cell(row, i + 1);
			cell.Value = headers[i];
			cell.Style.Font.Bold = true;
			cell.Style.Alignment.WrapText = true;
		}
	}

	private static void SetColumnWidths(IXLWorksheet ws, int max, int min)
	{
		// Widths are first fitted to content and then clamped; the fixed widths for the key
		// columns set after this call override the clamp.
		ws.Columns().AdjustToContents();
		foreach (var col in ws.ColumnsUsed(XLCellsUsedOptions.AllContents).ToList())
		{
			if (col.Width > max)
				col.Width = max;
			else if (col.Width < min)
				col.Width = min;
		}
	}

	private static string FormatHms(long seconds)
	{
		// Negative input is clamped to zero. Hours are printed from TotalHours so totals past 24h
		// stay whole, for example 90000 s shows as 25:00:00 instead of wrapping into days.
		var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
		return $"{(long) span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
	}

	private static double ToHours(long seconds) => Math.Round(seconds / 3600.0, 2);

	private static PeriodMetrics ComputeMetrics(IReadOnlyCollection<DevWorkLogEntry> group, long? capacitySeconds)
	{
		long aiSeconds = group.Sum(e => e.AiWorkTimeSeconds);
		long humanSeconds = group.Sum(e => e.HumanWorkTimeSeconds);
		long realRuntimeSeconds = MergeIntervalSeconds(group.Select(e => (e.StartTime, e.EndTime)));
		long humanRtSeconds = realRuntimeSeconds * DevWorkLogEntry.HumanWorkTimeMultiplier;
		var metrics = new PeriodMetrics
		{
			AiSeconds = aiSeconds,
			HumanSeconds = humanSeconds,
			RealRuntimeSeconds = realRuntimeSeconds,
			HumanRtSeconds = humanRtSeconds,
			BurnFactor = realRuntimeSeconds > 0 ? (double) aiSeconds / realRuntimeSeconds : null,
			EfficiencyPercent = capacitySeconds.HasValue && realRuntimeSeconds > 0
				? capacitySeconds.Value * 100.0 / realRuntimeSeconds
				: null,
			Count = group.Count,
		};
		return metrics;
	}

	private static bool IsWeekday(DateTime date)
		=> date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

	/// <summary>
	/// Number of dates in <paramref name="from"/>..<paramref name="to"/> (inclusive) that fall on
	/// Monday..Friday.
	/// </summary>
	private static int CountWeekdays(DateTime from, DateTime to)
	{
		int count = 0;
		for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
		{
			if (IsWeekday(d))
				count++;
		}
		return count;
	}

	/// <summary>Monday 00:00 local of the ISO 8601 week containing <paramref name="date"/>.</summary>
	private static DateTime StartOfWeekMonday(DateTime date)
	{
		// Maps Monday to 0 through Sunday to 6; the +7 keeps the result non-negative for Sunday,
		// whose DayOfWeek value is 0.
		int dayOfWeek = ((int) date.DayOfWeek - (int) DayOfWeek.Monday + 7) % 7;
		return date.Date.AddDays(-dayOfWeek);
	}

	private static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;
	private static DateTime Min(DateTime a, DateTime b) => a <= b ? a : b;

	/// <summary>
	/// Example: 22 weekdays x 2.667h x 3600 gives 211200 s (58h40m); the cast truncates any
	/// fraction of a second.
	/// </summary>
	private static long CapacitySecondsForWeekdays(int weekdays)
		=> (long) (weekdays * RealisticCapacityHoursPerWeekday * 3600);

	private static int GetIso8601WeekOfYear(DateTime date)
	{
		System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
		var calendar = cultureInfo.Calendar;
		var dayOfWeek = calendar.GetDayOfWeek(date);

		// Shifting Monday to Wednesday forward by three days puts the date on the same
		// Thursday-anchored week, so GetWeekOfYear with FirstFourDayWeek returns the ISO 8601 week
		// number; without it, days near the year boundary get the wrong week.
		if (dayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Wednesday)
			date = date.AddDays(3);

		return calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
	}

	/// <summary>
	/// Total AI Work Time, human time, real runtime and the derived burn factor / efficiency for a
	/// period. <see cref="RealRuntimeSeconds"/> is a union of intervals (never double-counts overlap)
	/// while <see cref="AiSeconds"/>/<see cref="HumanSeconds"/> are plain sums of per-prompt
	/// durations, so the two are inherently inconsistent with each other under concurrency.
	/// </summary>
	private sealed class PeriodMetrics
	{
		public required long AiSeconds { get; init; }
		public required long HumanSeconds { get; init; }
		public required long RealRuntimeSeconds { get; init; }
		public required long HumanRtSeconds { get; init; }

		/// <summary>AI Work Time / Real Runtime - null when there was no runtime at all in the period.</summary>
		public double? BurnFactor { get; init; }

		/// <summary>
		/// Real Runtime vs. a human's realistic weekday-only capacity - null when there was no runtime at
		/// all in the period, or when no capacity applies (project and total sums).
		/// </summary>
		public double? EfficiencyPercent { get; init; }

		public required int Count { get; init; }
	}

	private static void WriteSummarySheet(XLWorkbook workbook, List<DevWorkLogEntry> entries)
	{
		var ws = workbook.Worksheets.Add("By Project & Prompt");

		ws.Cell(1, 1).Value = "Sums by Project";
		ws.Cell(1, 1).Style.Font.Bold = true;
		ws.Cell(1, 1).Style.Font.FontSize = 14;

		var byProject = entries
			.GroupBy(e => e.Project)
			.Select(g => new { Project = g.Key, Metrics = ComputeMetrics(g.ToList(), capacitySeconds: null) })
			.OrderByDescending(p => p.Metrics.HumanSeconds)
			.ToList();

		int row = 3;
		WriteHeaderRow(ws, row, PrependColumns(MetricHeaders, "Project"));
		row++;
		foreach (var p in byProject)
		{
			ws.Cell(row, 1).Value = p.Project;
			WriteMetricsCells(ws, row, startCol: 2, p.Metrics);
			row++;
		}

		// The total merges all entries' intervals together, so its Real Runtime can be less than
		// the sum of the project rows when projects overlapped in time.
		var total = ComputeMetrics(entries, capacitySeconds: null);
		ws.Cell(row, 1).Value = "Total";
		WriteMetricsCells(ws, row, startCol: 2, total);
		ws.Row(row).Style.Font.Bold = true;

		row += 3;
		ws.Cell(row, 1).Value = "Sums by Prompt";
		ws.Cell(row, 1).Style.Font.Bold = true;
		ws.Cell(row, 1).Style.Font.FontSize = 14;
		row += 2;

		WriteHeaderRow(ws, row, "Date", "Project", "Request", "AI Work Time", "Human Work Time", "AI (h)", "Human (h)");
		row++;
		foreach (var entry in entries.OrderBy(e => e.StartTime))
		{
			ws.Cell(row, 1).Value = entry.StartTime.Date;
			ws.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd";
			ws.Cell(row, 2).Value = entry.Project;
			// The prompt id is shown when the request summary is null or empty, so the row is
			// never left unlabeled.
			ws.Cell(row, 3).Value = string.IsNullOrEmpty(entry.RequestSummary) ? entry.PromptGuid : entry.RequestSummary;
			ws.Cell(row, 4).Value = FormatHms(entry.AiWorkTimeSeconds);
			ws.Cell(row, 5).Value = FormatHms(entry.HumanWorkTimeSeconds);
			ws.Cell(row, 6).Value = ToHours(entry.AiWorkTimeSeconds);
			ws.Cell(row, 7).Value = ToHours(entry.HumanWorkTimeSeconds);
			row++;
		}

		SetColumnWidths(ws, max: 22, min: 8);
		ws.Column(1).Width = 30;
		ws.Column(3).Width = 80;
	}
}

public class DevWorkLogExcelResult
{
	public DevWorkLogExcelResult(string outFile, int promptCount, int monthCount)
	{
		OutFile = outFile;
		PromptCount = promptCount;
		MonthCount = monthCount;
	}

	public string OutFile { get; }

	public int PromptCount { get; }

	public int MonthCount { get; }
}
