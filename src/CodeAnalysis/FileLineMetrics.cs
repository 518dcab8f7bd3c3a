/*
 * Per-file result of line counting; as the counter fills it, CodeLines never exceeds
 * NonEmptyLines, which never exceeds TotalLines.
 */
namespace Belveza.Development.CodeAnalysis;

public sealed class FileLineMetrics
{
    public string Path { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public bool IsDesigner { get; set; }
    public int TotalLines { get; set; }
    public int NonEmptyLines { get; set; }
    public int CodeLines { get; set; }
}
