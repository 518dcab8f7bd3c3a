// Usage example: counts the code lines of the folder named on the command line.
using Belveza.Development.CodeAnalysis;

var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var metrics = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Where(CodeLineCounter.IsSupportedSourceFile)
    .Select(CodeLineCounter.Count)
    .ToList();
var summary = CodeLineCounter.Summarize(metrics);

Console.WriteLine($"Folder:          {Path.GetFullPath(folder)}");
Console.WriteLine($"Files:           {summary.FileCount}");
Console.WriteLine($"Total lines:     {summary.TotalLines}");
Console.WriteLine($"Non-empty lines: {summary.NonEmptyLines}");
Console.WriteLine($"Code lines:      {summary.CodeLines}");
