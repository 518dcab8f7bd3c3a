/*
 * Two choices for a .NET project step: build or publish, and SDK-style or legacy project format.
 */
using CliWrap;

namespace Belveza.Development.DotNet
{
	//------------------------------------------------------------------------

	public enum DotNetBuildMode
	{
		Build,
		Publish,
	}

	public enum DotNetProjectFormat
	{
		Sdk,
		Legacy,
	}

	//------------------------------------------------------------------------
}
