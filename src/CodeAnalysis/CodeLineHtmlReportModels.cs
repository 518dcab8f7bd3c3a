/*
 * Plain data types that carry line counts from the counter into the HTML report. Summaries and
 * collections start as empty objects, and GeneratedAtUtc takes the current UTC time when a report
 * is created, so a new report renders without further setup.
 */
namespace Belveza.Development.CodeAnalysis;

public sealed class CodeLineSummary
{
    public int FileCount { get; set; }
    public int TotalLines { get; set; }
    public int NonEmptyLines { get; set; }
    public int CodeLines { get; set; }
}

public sealed class CodeLineLanguageStat
{
    public string Language { get; set; } = "";
    public int CodeLines { get; set; }
    /// <summary>
    /// This is a fraction that the report builder formats as a percentage, so 0.5 shows as 50
    /// percent.
    /// </summary>
    public double Percentage { get; set; }
}

public sealed class CodeLineProjectReport
{
    public string ProjectName { get; set; } = "";
    public string Category { get; set; } = "";
    public string RootDirectory { get; set; } = "";
    public CodeLineSummary Summary { get; set; } = new();
    public List<CodeLineLanguageStat> Languages { get; set; } = [];
}

public sealed class CodeLineReport
{
    public string Title { get; set; } = "";
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public TimeSpan Duration { get; set; }
    public CodeLineSummary TotalSummary { get; set; } = new();
    public List<CodeLineLanguageStat> Languages { get; set; } = [];
    public List<CodeLineProjectReport> Projects { get; set; } = [];
}
