/*
 * Two ways an export can be written: packed into a single zip archive, or laid out as a plain
 * directory.
 */
using System.IO;
using System.IO.Compression;
using Belveza.Development.AI.Parsing;
using Microsoft.Data.Sqlite;

namespace Belveza.Development.AI
{
	//------------------------------------------------------------------------

	public enum AICacheExportFormat
	{
		Zip,
		Directory,
	}

	//------------------------------------------------------------------------
}
