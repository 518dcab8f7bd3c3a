namespace Belveza.Development.CodeAnalysis;

public static class CodeLineCounter
{
    /// <summary>
    /// The set is case-insensitive, so .CS matches. Only the last extension counts, so
    /// Form1.Designer.cs is a .cs file.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".cs",
            ".vb",
            ".java",
            ".js"
        };

    public static bool IsSupportedSourceFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// A blank path throws ArgumentException and an unsupported extension throws
    /// InvalidOperationException; read errors from File.ReadAllLines pass through unchanged.
    /// </summary>
    public static FileLineMetrics Count(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path must be specified.", nameof(filePath));

        var fullPath = Path.GetFullPath(filePath);
        var extension = Path.GetExtension(fullPath);
        if (!IsSupportedSourceFile(fullPath))
            throw new InvalidOperationException("Unsupported source file extension: " + extension);

        var lines = File.ReadAllLines(fullPath);
        var totalLines = lines.Length;
        var nonEmptyLines = 0;
        var codeLines = 0;
        // Block-comment state starts fresh for each file and is shared across all of that file's
        // lines.
        var inBlockComment = false;

        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (trimmed.Length == 0)
                continue;

            nonEmptyLines++;
            // Blank lines never reach classification, so they neither count as code nor change the
            // block-comment state.
            if (IsCodeLine(trimmed, extension, ref inBlockComment))
                codeLines++;
        }

        return new FileLineMetrics
        {
            Path = fullPath,
            Extension = extension.ToLowerInvariant(),
            IsDesigner = IsDesignerFile(fullPath),
            TotalLines = totalLines,
            NonEmptyLines = nonEmptyLines,
            CodeLines = codeLines
        };
    }

    public static CodeLineSummary Summarize(IEnumerable<FileLineMetrics>? metrics)
    {
        // A null sequence yields an all-zero summary; Enumerable.Sum over int values throws
        // OverflowException past int.MaxValue.
        var items = metrics?.ToList() ?? [];

        return new CodeLineSummary
        {
            FileCount = items.Count,
            TotalLines = items.Sum(i => i.TotalLines),
            NonEmptyLines = items.Sum(i => i.NonEmptyLines),
            CodeLines = items.Sum(i => i.CodeLines)
        };
    }

    private static bool IsDesignerFile(string path)
    {
        var fileName = Path.GetFileName(path);
        // The match can be anywhere in the file name and ignores case, so Form1.Designer.cs is
        // flagged.
        return fileName.IndexOf(".designer", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsCodeLine(string trimmed, string extension, ref bool inBlockComment)
    {
        // Only a leading apostrophe marks a Visual Basic comment, so a line starting with REM
        // counts as code.
        if (extension.Equals(".vb", StringComparison.OrdinalIgnoreCase))
            return !trimmed.StartsWith("'", StringComparison.Ordinal);

        return IsCStyleCodeLine(trimmed, ref inBlockComment);
    }

    private static bool IsCStyleCodeLine(string trimmed, ref bool inBlockComment)
    {
        if (inBlockComment)
        {
            var endIndex = trimmed.IndexOf("*/", StringComparison.Ordinal);
            if (endIndex < 0)
                return false;

            inBlockComment = false;
            var remainder = trimmed[(endIndex + 2)..].Trim();
            if (remainder.Length == 0)
                return false;

            return IsCStyleCodeLine(remainder, ref inBlockComment);
        }

        if (trimmed.StartsWith("//", StringComparison.Ordinal))
            return false;

        if (trimmed.StartsWith("/*", StringComparison.Ordinal))
        {
            var endIndex = trimmed.IndexOf("*/", 2, StringComparison.Ordinal);
            if (endIndex < 0)
            {
                inBlockComment = true;
                return false;
            }

            var remainder = trimmed[(endIndex + 2)..].Trim();
            return remainder.Length > 0 && IsCStyleCodeLine(remainder, ref inBlockComment);
        }

        return true;
    }
}
