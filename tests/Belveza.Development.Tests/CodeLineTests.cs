/*
 * Checks the line counter on one C# and one Visual Basic file, and checks that Summarize adds
 * their figures, against hand-counted values.
 */
using Belveza.Development.CodeAnalysis;
using Xunit;

namespace Belveza.Development.Tests;

public class CodeLineTests
{
    [Fact]
    public void CountsCodeLinesOfCSharpAndVisualBasicAndSummarizesThem()
    {
        using var dir = new TempDir();
        var cs = dir.Write("a.cs", "// comment\n\nclass A\n{\n  /* block\n     still */\n  int x; /* tail */\n}\n");
        var vb = dir.Write("b.vb", "' comment\nModule M\n\nEnd Module\n");

        var csMetrics = CodeLineCounter.Count(cs);
        var vbMetrics = CodeLineCounter.Count(vb);
        var summary = CodeLineCounter.Summarize(new[] { csMetrics, vbMetrics });

        // The C# text has 8 lines, 7 of them non-empty. The line comment and both lines of the
        // block comment are not code, which leaves class A, the two braces and the int x line with
        // its trailing comment, so 4.
        Assert.Equal((8, 7, 4), (csMetrics.TotalLines, csMetrics.NonEmptyLines, csMetrics.CodeLines));
        Assert.Equal((4, 3, 2), (vbMetrics.TotalLines, vbMetrics.NonEmptyLines, vbMetrics.CodeLines));
        // The summary adds the two files: 8+4, 7+3 and 4+2.
        Assert.Equal((2, 12, 10, 6), (summary.FileCount, summary.TotalLines, summary.NonEmptyLines, summary.CodeLines));
    }
}
