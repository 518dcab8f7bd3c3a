/*
 * Immutable record of one provider's cache export: the cache root that was read, the zip file or
 * folder that was written, and how many files were copied or skipped because of access errors.
 */
namespace Belveza.Development.AI;

public class AICacheExportResult
{
	public AICodingProvider Provider { get; }

	public string SourcePath { get; }

	public string DestinationPath { get; }

	public int CopiedFileCount { get; }

	public int SkippedFileCount { get; }

	public AICacheExportResult(AICodingProvider provider, string sourcePath, string destinationPath, int copiedFileCount, int skippedFileCount)
	{
		Provider = provider;
		SourcePath = sourcePath;
		DestinationPath = destinationPath;
		CopiedFileCount = copiedFileCount;
		SkippedFileCount = skippedFileCount;
	}
}
