/*
 * Tests SVG-to-ICO conversion, PE analysis and the HTML line-count report. ReadIcon parses a
 * written ICO file through its directory entries and requires every image in it to be PNG data;
 * both icon test classes use it to check sizes and pixels. InkscapeIconTests is in the Serial
 * collection because it changes the process-wide current directory.
 */
using System.Drawing;
using Belveza.Development.CodeAnalysis;
using Belveza.Development.Icons;
using Belveza.Development.PE;
using Xunit;

namespace Belveza.Development.Tests;

public class IconAndAnalysisTests
{
    internal const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\"><rect width=\"16\" height=\"16\" fill=\"#ff0000\"/></svg>";

    /// <summary>The images of an ICO file as (width, PNG bytes), checking its header.</summary>
    internal static List<(int Size, byte[] Png)> ReadIcon(string path)
    {
        var data = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, data[..4]);
        var images = new List<(int, byte[])>();
        // The image count is the 16-bit value at offset 4, and 16-byte directory entries follow
        // the 6-byte header.
        for (var i = 0; i < BitConverter.ToUInt16(data, 4); i++)
        {
            var entry = 6 + 16 * i;
            // Each entry holds the image's byte length at +8 and its file offset at +12. For the
            // second image, i=1, the entry starts at 22, so the length is read at 30 and the
            // offset at 34.
            var png = data.AsSpan(BitConverter.ToInt32(data, entry + 12), BitConverter.ToInt32(data, entry + 8)).ToArray();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // A width byte of 0 stands for 256 in the ICO format.
            images.Add((data[entry] == 0 ? 256 : data[entry], png));
        }
        return images;
    }

    [Fact]
    public void SynchronizeWritesIconsRemovesStaleOnesAndSkipsUpToDateOnes()
    {
        using var dir = new TempDir();
        dir.Write("svg/a.svg", Svg);
        dir.Write("svg/sub/b.svg", Svg);
        dir.Write("ico/old/gone.ico", "stale");
        var synchronizer = new SvgToIconSynchronizer(dir.Combine("svg"), dir.Combine("ico"), new[] { 16, 32 });

        var first = synchronizer.Synchronize();

        // On the first run a.ico and sub/b.ico are created, gone.ico is deleted and its emptied
        // folder old is removed.
        Assert.Equal((2, 1, 1), (first.CreatedCount, first.DeletedCount, first.RemovedDirectoryCount));
        Assert.False(Directory.Exists(dir.Combine("ico", "old")));
        // Nested SVG folders are mirrored, and each icon holds the requested sizes in order.
        Assert.Equal(new[] { 16, 32 }, ReadIcon(dir.Combine("ico", "sub", "b.ico")).Select(i => i.Size));
        var second = synchronizer.Synchronize();
        // A second run with no changed SVG skips both icons.
        Assert.Equal((0, 2), (second.CreatedCount + second.UpdatedCount, second.SkippedCount));
    }

    [Fact]
    public void AnalyzeReadsAManagedAssemblyAndRefusesAFileThatIsNoImage()
    {
        // The library's own assembly serves as a managed AnyCPU input.
        var info = PEAnalyzer.Analyze(typeof(PEAnalyzer).Assembly.Location);

        Assert.True(info.IsManaged);
        Assert.Equal("net10.0", info.TargetFramework);
        Assert.Equal("AnyCPU", info.Bitness);

        using var dir = new TempDir();
        Assert.Throws<BadImageFormatException>(() => PEAnalyzer.Analyze(dir.Write("text.dll", "no image")));
    }

    [Fact]
    public void HtmlReportHoldsTheCountedFigures()
    {
        using var dir = new TempDir();
        var metrics = new[] { CodeLineCounter.Count(dir.Write("a.cs", "// c\nclass A\n{\n}\n")) };
        var summary = CodeLineCounter.Summarize(metrics);
        var report = new CodeLineReport
        {
            Title = "Lines <of> code",
            TotalSummary = summary,
            Languages = { new CodeLineLanguageStat { Language = "C#", CodeLines = summary.CodeLines, Percentage = 1 } },
            Projects = { new CodeLineProjectReport { ProjectName = "Demo", Summary = summary } }
        };

        var html = CodeLineHtmlReportBuilder.Build(report);

        // The title is HTML-encoded.
        Assert.Contains("Lines &lt;of&gt; code", html);
        Assert.Contains("Demo", html);
        // The one file has 4 lines, all non-empty, and 3 code lines, so >3< finds the code count
        // as element text. The check for 100 expects the Percentage of 1 to be shown as 100.
        Assert.Contains(">3<", html);
        Assert.Contains("100", html);
    }
}

[Collection("Serial")]
public class InkscapeIconTests
{
    [Fact]
    public void ConvertSingleIconWritesANormalAndAHalfTransparentDisabledIcon()
    {
        using var dir = new TempDir();
        var svg = dir.Write("a.svg", IconAndAnalysisTests.Svg);
        var previous = Directory.GetCurrentDirectory();
        try
        {
            // Program Files is empty on Linux, so the converter looks for this name in the current folder.
            Directory.SetCurrentDirectory(dir.Path);
            // The link's name contains the backslashes, which makes it one file in the current
            // folder pointing at the installed inkscape.
            File.CreateSymbolicLink("Inkscape\\bin\\inkscape.exe", "/usr/bin/inkscape");
            var converter = new SvgIconConverter { IconSizes = new List<int> { 16, 32 } };
            // Output goes to an Icons folder inside the converted folder, with one normal and one
            // _disabled icon per SVG.
            converter.ConvertToIcons(dir.Path);
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }

        var normal = IconAndAnalysisTests.ReadIcon(dir.Combine("Icons", "a.ico"));
        var disabled = IconAndAnalysisTests.ReadIcon(dir.Combine("Icons", "a_disabled.ico"));
        Assert.Equal(new[] { 16, 32 }, normal.Select(i => i.Size));
        using var normalImage = new Bitmap(new MemoryStream(normal[0].Png));
        using var disabledImage = new Bitmap(new MemoryStream(disabled[0].Png));
        // At the centre of the 16-pixel image the normal icon is fully opaque and the disabled one
        // about half transparent. The range 126 to 128 allows for rounding of 255/2.
        Assert.Equal(255, normalImage.GetPixel(8, 8).A);
        Assert.InRange(disabledImage.GetPixel(8, 8).A, 126, 128);
    }
}
