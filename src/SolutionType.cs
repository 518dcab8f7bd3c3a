/*
 * Solution kinds with explicit values 0 through 4, so each kind's number stays fixed if members
 * are reordered.
 */
namespace Belveza.Development
{
	//------------------------------------------------------------------------

	public enum SolutionType
	{
		VisualStudio = 0,
		Eclipse      = 1,
		VSCodeGradle = 2,
		Web          = 3,
		Work         = 4
	}

	//------------------------------------------------------------------------

}
