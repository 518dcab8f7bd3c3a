/*
 * Plain result of PEAnalyzer.Analyze, filled once by it; TargetFramework and both versions may be
 * null.
 */
namespace Belveza.Development.PE;

public class PEInfo
{
	public string FilePath { get; set; }

	public bool IsManaged { get; set; }

	public string Machine { get; set; }

	public string Bitness { get; set; }

	public string? FileVersion { get; set; }

	public string? ProductVersion { get; set; }

	public string? TargetFramework { get; set; }
}
