using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;
using Svg.Skia;

namespace Belveza.Development.Icons;

/// <summary>
/// Synchronizes SVG files against multi-size PNG ICO files using a
/// strict file-to-file directory mirror.
/// </summary>
public class SvgToIconSynchronizer
{
    /// <summary>
    /// Default icon pixel sizes used when no explicit sizes are provided.
    /// </summary>
    public static readonly int[] DefaultSizes = [16, 32, 64, 128, 256];

    private readonly string m_sourceRoot;
    private readonly string m_targetRoot;
    private readonly int[] m_sizes;
    private Action<string>? m_verboseCallback;

    /// <summary>
    /// Initialises a new instance of the <see cref="SvgToIconSynchronizer"/> class.
    /// </summary>
    /// <param name="sourceRoot">Root folder of the source SVG tree.</param>
    /// <param name="targetRoot">Root folder of the target ICO tree.</param>
    /// <param name="sizes">Icon sizes in pixels; falls back to <see cref="DefaultSizes"/> when null or empty.</param>
    public SvgToIconSynchronizer(string sourceRoot, string targetRoot, int[]? sizes = null)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot))
            throw new ArgumentException("Source root must be specified.", nameof(sourceRoot));
        if (string.IsNullOrWhiteSpace(targetRoot))
            throw new ArgumentException("Target root must be specified.", nameof(targetRoot));

        m_sourceRoot = Path.GetFullPath(sourceRoot);
        m_targetRoot = Path.GetFullPath(targetRoot);
        // The caller's array is used as given, not copied.
        m_sizes = sizes is { Length: > 0 } ? sizes : DefaultSizes;
    }

    /// <summary>
    /// Gets or sets an optional callback invoked with a human-readable message for
    /// each file created, updated, or deleted during synchronization.
    /// </summary>
    public Action<string>? VerboseCallback
    {
        get { return m_verboseCallback; }
        set { m_verboseCallback = value; }
    }

    /// <summary>
    /// Performs the full synchronization and returns a <see cref="SyncResult"/> summarising the operation.
    /// </summary>
    /// <returns>A <see cref="SyncResult"/> with counts of created, updated, skipped, and deleted items.</returns>
    public SyncResult Synchronize()
    {
        if (!Directory.Exists(m_sourceRoot))
            throw new DirectoryNotFoundException("Source root does not exist: " + m_sourceRoot);

        Directory.CreateDirectory(m_targetRoot);

        // Sorting fixes the processing order, so the verbose output is stable between runs.
        var svgFiles = Directory.EnumerateFiles(m_sourceRoot, "*.svg", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Case-insensitive to match Windows file names; entries are full paths so they compare
        // equal to the normalised paths in the deletion pass.
        var expectedTargetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new SyncResult();

        foreach (var svgPath in svgFiles)
        {
            var relative = GetRelativePath(m_sourceRoot, svgPath);
            var targetRelative = Path.ChangeExtension(relative, ".ico")!;
            var targetPath = Path.Combine(m_targetRoot, targetRelative);
            var targetDir = Path.GetDirectoryName(targetPath) ?? m_targetRoot;
            var targetExists = File.Exists(targetPath);

            // Recorded before the up-to-date check so skipped icons are not removed later as
            // stale.
            expectedTargetPaths.Add(Path.GetFullPath(targetPath));
            Directory.CreateDirectory(targetDir);

            // Only a strictly newer SVG triggers regeneration; equal times skip. Changing the
            // sizes does not regenerate existing icons.
            var shouldRegenerate = !targetExists ||
                                   File.GetLastWriteTimeUtc(svgPath) > File.GetLastWriteTimeUtc(targetPath);

            result.TotalSvgFiles++;

            if (!shouldRegenerate)
            {
                result.SkippedCount++;
                continue;
            }

            // All sizes are rendered before the target is opened, so a rendering exception leaves
            // any existing icon untouched.
            var payloads = new List<byte[]>();

            foreach (var size in m_sizes)
                payloads.Add(RenderSvgToPng(svgPath, size));

            WriteIcon(targetPath, m_sizes, payloads);
            var svgName = Path.GetFileName(svgPath);

            if (targetExists)
            {
                result.UpdatedCount++;
                WriteVerbose($"Updated: {svgName} -> {targetPath}");
            }
            else
            {
                result.CreatedCount++;
                WriteVerbose($"Created: {svgName} -> {targetPath}");
            }
        }

        // Delete stale ICO files that have no corresponding SVG
        foreach (var icoPath in Directory.EnumerateFiles(m_targetRoot, "*.ico", SearchOption.AllDirectories))
        {
            var fullPath = Path.GetFullPath(icoPath);

            // Anything under the target root without a matching SVG is deleted, including ICO
            // files placed there by other means.
            if (expectedTargetPaths.Contains(fullPath))
                continue;

            File.Delete(fullPath);
            result.DeletedCount++;
            WriteVerbose($"Deleted stale: {fullPath}");
        }

        // Remove directories that are now empty
        foreach (var dir in Directory.EnumerateDirectories(m_targetRoot, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            // Longest paths come first, so children are handled before parents and a parent
            // emptied in this pass is removed too. The target root itself is never enumerated, so
            // it stays.
            if (Directory.EnumerateFileSystemEntries(dir).Any())
                continue;

            Directory.Delete(dir);
            result.RemovedDirectoryCount++;
        }

        return result;
    }

    private void WriteVerbose(string message)
    {
        m_verboseCallback?.Invoke(message);
    }

    /// <summary>
    /// A drawing that fails to load or has an empty bounds yields a transparent PNG, so every size
    /// still gets an icon entry.
    /// </summary>
    private static byte[] RenderSvgToPng(string svgPath, int size)
    {
        using var stream = File.OpenRead(svgPath);
        var svg = new SKSvg();
        var picture = svg.Load(stream);

        if (picture is null)
            return CreateBlankPng(size);

        var bounds = picture.CullRect;

        if (bounds.Width <= 0f || bounds.Height <= 0f)
            return CreateBlankPng(size);

        var imageInfo = new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);

        using var surface = SKSurface.Create(imageInfo);
        var canvas = surface.Canvas;

        canvas.Clear(SKColors.Transparent);

        // Uniform fit, centred. Example: bounds 24x16 at size 32 gives scale 1.333, drawn
        // 32x21.33, offsets 0 and 5.33.
        var scale = Math.Min(size / bounds.Width, size / bounds.Height);
        var drawWidth = bounds.Width * scale;
        var drawHeight = bounds.Height * scale;
        var translateX = (size - drawWidth) / 2f;
        var translateY = (size - drawHeight) / 2f;

        canvas.Translate(translateX, translateY);
        canvas.Scale(scale);
        // CullRect may not start at the origin; its top-left is moved to zero before scaling and
        // centring apply.
        canvas.Translate(-bounds.Left, -bounds.Top);
        canvas.DrawPicture(picture);
        canvas.Flush();

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);

        return data.ToArray();
    }

    private static byte[] CreateBlankPng(int size)
    {
        var imageInfo = new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);

        using var surface = SKSurface.Create(imageInfo);

        surface.Canvas.Clear(SKColors.Transparent);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);

        return data.ToArray();
    }

    /// <summary>
    /// Writes an ICO file with embedded PNG images. sizes and pngPayloads are paired by index, so
    /// sizes needs at least as many entries.
    /// </summary>
    internal static void WriteIcon(string icoPath, IList<int> sizes, IList<byte[]> pngPayloads)
    {
        using var stream = new FileStream(icoPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(stream);

        // Header: reserved 0, type 1 for icon, image count.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)pngPayloads.Count);

        // Header is 6 bytes and each directory entry 16, so with 5 images the first PNG starts at
        // 86.
        var currentOffset = 6 + (16 * pngPayloads.Count);

        for (var i = 0; i < pngPayloads.Count; i++)
        {
            var size = sizes[i];
            var payload = pngPayloads[i];

            // Width and height are single bytes where 0 means 256; sizes above 256 are also
            // written as 0.
            writer.Write(size >= 256 ? (byte)0 : (byte)size);
            writer.Write(size >= 256 ? (byte)0 : (byte)size);
            writer.Write((byte)0);
            writer.Write((byte)0);
            // One colour plane, 32 bits per pixel; colour count and reserved bytes before it are
            // 0.
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(payload.Length);
            writer.Write(currentOffset);

            currentOffset += payload.Length;
        }

        for (var i = 0; i < pngPayloads.Count; i++)
            writer.Write(pngPayloads[i]);
    }

    private static string GetRelativePath(string rootPath, string fullPath)
    {
        // The trailing separator stops root C:\Icons from matching C:\IconsOld\a.svg.
        var rootWithSeparator = AppendDirectorySeparator(Path.GetFullPath(rootPath));
        var normalizedPath = Path.GetFullPath(fullPath);

        if (!normalizedPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                "Path '{0}' is not under root '{1}'.", fullPath, rootPath));

        return normalizedPath.Substring(rootWithSeparator.Length);
    }

    private static string AppendDirectorySeparator(string path)
    {
        if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
            path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            return path;
        }

        return path + Path.DirectorySeparatorChar;
    }
}

/// <summary>
/// Holds the results of an <see cref="SvgToIconSynchronizer.Synchronize"/> run.
/// </summary>
public class SyncResult
{
    /// <summary>Gets or sets the number of SVG files discovered in the source tree.</summary>
    public int TotalSvgFiles { get; set; }

    /// <summary>Gets or sets the number of ICO files created (did not previously exist).</summary>
    public int CreatedCount { get; set; }

    /// <summary>Gets or sets the number of ICO files regenerated because the SVG was newer.</summary>
    public int UpdatedCount { get; set; }

    /// <summary>Gets or sets the number of ICO files skipped because they were already up-to-date.</summary>
    public int SkippedCount { get; set; }

    /// <summary>Gets or sets the number of stale ICO files deleted from the target root.</summary>
    public int DeletedCount { get; set; }

    /// <summary>Gets or sets the number of now-empty directories removed from the target root.</summary>
    public int RemovedDirectoryCount { get; set; }
}
