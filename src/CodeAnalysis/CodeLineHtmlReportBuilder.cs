/*
 * Renders a CodeLineReport as one self-contained HTML page, returned as a string with its
 * stylesheet inline. Build writes a header showing the title, generation time, project count and
 * duration. It then adds four metric cards from TotalSummary through AppendMetricCard, a language
 * section with proportional bars, and a collapsible table per project category. Report text goes
 * through Html for encoding, and numbers are formatted with the invariant culture, so digit
 * grouping does not vary with the machine's culture.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Belveza.Development.CodeAnalysis;

public static class CodeLineHtmlReportBuilder
{
    public static string Build(CodeLineReport report)
    {
        if (report == null)
            throw new ArgumentNullException(nameof(report));

        // A blank title falls back to a default, which is used for both the page title and the
        // heading.
        var title = string.IsNullOrWhiteSpace(report.Title)
            ? "Code Line Report"
            : report.Title;

        // The page is built in one StringBuilder, so sections appear exactly in the order they are
        // appended below.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\" />");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        sb.AppendLine("  <title>" + Html(title) + "</title>");
        sb.AppendLine("  <style>");
        // Colors and the shadow are CSS custom properties that later rules read through var(), so
        // renaming one means updating each rule that uses it.
        sb.AppendLine("    :root { color-scheme: light; --bg: #f4f7fb; --panel: #ffffff; --text: #1f2937; --muted: #5b6472; --line: #d8e1ec; --accent: #0f766e; --accent-soft: #dff7f2; --bar-a: #0f766e; --bar-b: #0ea5e9; --shadow: 0 12px 32px rgba(15, 23, 42, 0.08); }");
        sb.AppendLine("    * { box-sizing: border-box; }");
        sb.AppendLine("    body { margin: 0; font-family: \"Segoe UI\", \"Aptos\", sans-serif; color: var(--text); background: linear-gradient(180deg, #edf4fb 0%, var(--bg) 35%, #eef6f3 100%); }");
        sb.AppendLine("    .wrap { max-width: 1320px; margin: 0 auto; padding: 28px; }");
        sb.AppendLine("    .hero { background: linear-gradient(135deg, #0f172a, #134e4a 60%, #0ea5e9); color: white; border-radius: 24px; padding: 28px 30px; box-shadow: var(--shadow); }");
        sb.AppendLine("    .hero h1 { margin: 0; font-size: 34px; font-weight: 700; letter-spacing: -0.02em; }");
        sb.AppendLine("    .hero p { margin: 10px 0 0; color: rgba(255,255,255,0.82); }");
        sb.AppendLine("    .meta { display: flex; flex-wrap: wrap; gap: 12px; margin-top: 20px; }");
        sb.AppendLine("    .chip { background: rgba(255,255,255,0.14); padding: 10px 14px; border-radius: 999px; font-size: 14px; }");
        sb.AppendLine("    .grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 16px; margin-top: 22px; }");
        sb.AppendLine("    .card { background: var(--panel); border: 1px solid var(--line); border-radius: 20px; padding: 18px 20px; box-shadow: var(--shadow); }");
        sb.AppendLine("    .card h2 { margin: 0 0 10px; font-size: 18px; }");
        sb.AppendLine("    .metric { font-size: 30px; font-weight: 700; letter-spacing: -0.02em; }");
        sb.AppendLine("    .label { color: var(--muted); font-size: 13px; text-transform: uppercase; letter-spacing: 0.08em; }");
        sb.AppendLine("    .lang-list { display: grid; gap: 12px; }");
        sb.AppendLine("    .lang-row { display: grid; grid-template-columns: 130px 1fr auto; gap: 12px; align-items: center; }");
        sb.AppendLine("    .bar { height: 12px; border-radius: 999px; background: #e6edf5; overflow: hidden; }");
        sb.AppendLine("    .bar > span { display: block; height: 100%; border-radius: 999px; background: linear-gradient(90deg, var(--bar-a), var(--bar-b)); }");
        sb.AppendLine("    .section { margin-top: 24px; }");
        sb.AppendLine("    .section h2 { margin: 0 0 12px; font-size: 22px; }");
        sb.AppendLine("    details.group { background: var(--panel); border: 1px solid var(--line); border-radius: 18px; box-shadow: var(--shadow); margin-bottom: 16px; overflow: hidden; }");
        // Setting list-style to none here, together with the webkit marker rule below, hides the
        // browser's default disclosure triangle on category headers.
        sb.AppendLine("    details.group > summary { cursor: pointer; list-style: none; padding: 18px 20px; font-weight: 700; display: flex; justify-content: space-between; gap: 16px; background: linear-gradient(90deg, #f8fbff, #eefaf6); }");
        sb.AppendLine("    details.group > summary::-webkit-details-marker { display: none; }");
        sb.AppendLine("    .group-meta { color: var(--muted); font-weight: 500; }");
        sb.AppendLine("    table { width: 100%; border-collapse: collapse; }");
        sb.AppendLine("    th, td { padding: 12px 14px; border-top: 1px solid var(--line); text-align: left; vertical-align: top; }");
        sb.AppendLine("    th { font-size: 12px; text-transform: uppercase; letter-spacing: 0.08em; color: var(--muted); background: #fbfdff; }");
        sb.AppendLine("    tr:hover td { background: #f7fbff; }");
        sb.AppendLine("    .dir { color: var(--muted); font-size: 12px; margin-top: 4px; word-break: break-all; }");
        sb.AppendLine("    .mono { font-family: Consolas, \"Courier New\", monospace; }");
        sb.AppendLine("    .muted { color: var(--muted); }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"wrap\">");
        sb.AppendLine("    <section class=\"hero\">");
        sb.AppendLine("      <h1>" + Html(title) + "</h1>");
        sb.AppendLine("      <p>Shared code line metrics with language distribution and project category breakdown.</p>");
        sb.AppendLine("      <div class=\"meta\">");
        // The UTC timestamp is shown in the local time zone of the machine running Build;
        // ToLocalTime treats a value of Unspecified kind as UTC.
        sb.AppendLine("        <div class=\"chip\">Generated " + Html(report.GeneratedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "</div>");
        sb.AppendLine("        <div class=\"chip\">Projects " + report.Projects.Count.ToString("N0", CultureInfo.InvariantCulture) + "</div>");
        // The hh specifier is the hours component without days, so a 26-hour duration shows as
        // 02:00:00.
        sb.AppendLine("        <div class=\"chip\">Duration " + Html(report.Duration.ToString(@"hh\:mm\:ss")) + "</div>");
        sb.AppendLine("      </div>");
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"grid\">");
        AppendMetricCard(sb, "Code Lines", report.TotalSummary.CodeLines);
        AppendMetricCard(sb, "Source Files", report.TotalSummary.FileCount);
        AppendMetricCard(sb, "Total Lines", report.TotalSummary.TotalLines);
        AppendMetricCard(sb, "Non-Empty Lines", report.TotalSummary.NonEmptyLines);
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"section card\">");
        sb.AppendLine("      <h2>Language Summary</h2>");
        sb.AppendLine("      <div class=\"lang-list\">");
        // Languages with the most code lines come first; OrderByDescending is stable, so ties keep
        // the report's own order.
        foreach (var language in report.Languages.OrderByDescending(i => i.CodeLines))
        {
            // Percentage is a fraction: 0.4237 prints as 42.4 with a percent sign, and the bar
            // below gets width 42.4%.
            var percent = language.Percentage.ToString("P1", CultureInfo.InvariantCulture);
            sb.AppendLine("        <div class=\"lang-row\">");
            sb.AppendLine("          <div><strong>" + Html(language.Language) + "</strong><div class=\"muted mono\">" + language.CodeLines.ToString("N0", CultureInfo.InvariantCulture) + " LOC</div></div>");
            sb.AppendLine("          <div class=\"bar\"><span style=\"width: " + (language.Percentage * 100d).ToString("0.0", CultureInfo.InvariantCulture) + "%\"></span></div>");
            sb.AppendLine("          <div class=\"mono\">" + Html(percent) + "</div>");
            sb.AppendLine("        </div>");
        }

        // With no languages, only this message appears inside the list.
        if (report.Languages.Count == 0)
            sb.AppendLine("        <div class=\"muted\">No supported source files were found.</div>");

        sb.AppendLine("      </div>");
        sb.AppendLine("    </section>");

        sb.AppendLine("    <section class=\"section\">");
        sb.AppendLine("      <h2>Projects by Category</h2>");
        // Projects with a blank category are grouped under Unknown, and the groups sort by key
        // using the default string comparer.
        foreach (var category in report.Projects.GroupBy(i => string.IsNullOrWhiteSpace(i.Category) ? "Unknown" : i.Category).OrderBy(g => g.Key))
        {
            // Category totals count a project whose Summary is null as zero.
            var categoryCodeLines = category.Sum(i => i.Summary?.CodeLines ?? 0);
            var categoryFiles = category.Sum(i => i.Summary?.FileCount ?? 0);

            sb.AppendLine("      <details class=\"group\">");
            // The header reads code lines, files and project count with thousands separators, for
            // example 12,345 LOC • 80 files • 3 projects.
            sb.AppendLine("        <summary><span>" + Html(category.Key) + "</span><span class=\"group-meta mono\">" + categoryCodeLines.ToString("N0", CultureInfo.InvariantCulture) + " LOC • " + categoryFiles.ToString("N0", CultureInfo.InvariantCulture) + " files • " + category.Count().ToString("N0", CultureInfo.InvariantCulture) + " projects</span></summary>");
            sb.AppendLine("        <table>");
            sb.AppendLine("          <thead><tr><th>Project</th><th>Directory</th><th>Files</th><th>Total</th><th>Non-Empty</th><th>Code</th><th>Languages</th></tr></thead>");
            sb.AppendLine("          <tbody>");

            // Largest projects come first by code lines, with the project name breaking ties.
            foreach (var project in category.OrderByDescending(i => i.Summary?.CodeLines ?? 0).ThenBy(i => i.ProjectName))
            {
                // Only the four languages with the most code lines are listed, each rounded to a
                // whole percent; for example, C# at 0.618 shows as C# 62 with a percent sign.
                var languageSummary = string.Join(", ", project.Languages
                    .OrderByDescending(i => i.CodeLines)
                    .Take(4)
                    .Select(i => i.Language + " " + i.Percentage.ToString("P0", CultureInfo.InvariantCulture)));

                sb.AppendLine("            <tr>");
                sb.AppendLine("              <td><strong>" + Html(project.ProjectName) + "</strong></td>");
                sb.AppendLine("              <td class=\"mono\">" + Html(project.RootDirectory) + "</td>");
                sb.AppendLine("              <td class=\"mono\">" + project.Summary.FileCount.ToString("N0", CultureInfo.InvariantCulture) + "</td>");
                sb.AppendLine("              <td class=\"mono\">" + project.Summary.TotalLines.ToString("N0", CultureInfo.InvariantCulture) + "</td>");
                sb.AppendLine("              <td class=\"mono\">" + project.Summary.NonEmptyLines.ToString("N0", CultureInfo.InvariantCulture) + "</td>");
                sb.AppendLine("              <td class=\"mono\">" + project.Summary.CodeLines.ToString("N0", CultureInfo.InvariantCulture) + "</td>");
                // A project with no language stats shows n/a instead of an empty cell.
                sb.AppendLine("              <td>" + Html(string.IsNullOrWhiteSpace(languageSummary) ? "n/a" : languageSummary) + "</td>");
                sb.AppendLine("            </tr>");
            }

            sb.AppendLine("          </tbody>");
            sb.AppendLine("        </table>");
            sb.AppendLine("      </details>");
        }

        sb.AppendLine("    </section>");
        sb.AppendLine("  </div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Writes one summary card with an encoded label and a grouped number, so 12345 renders as
    /// 12,345.
    /// </summary>
    private static void AppendMetricCard(StringBuilder sb, string label, int value)
    {
        sb.AppendLine("      <article class=\"card\">");
        sb.AppendLine("        <div class=\"label\">" + Html(label) + "</div>");
        sb.AppendLine("        <div class=\"metric mono\">" + value.ToString("N0", CultureInfo.InvariantCulture) + "</div>");
        sb.AppendLine("      </article>");
    }

    /// <summary>
    /// Null becomes empty text before WebUtility.HtmlEncode escapes characters such as &lt;, &gt;
    /// and &amp;.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
