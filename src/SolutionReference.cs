using System;

namespace Belveza.Development
{
	public static class SolutionTypeExtensions
	{
		/// <summary>
		/// The text to display (to the user) for a solution type.
		/// </summary>
		public static string ToDisplayString(this SolutionType type)
		{
			// Only VSCodeGradle has its own text; every other type shows its enum name.
			return type == SolutionType.VSCodeGradle ? "VSCode/Gradle" : type.ToString();
		}
	}

	/// <summary>
	/// Reference to a found solution (Visual Studio .sln/.slnx, Eclipse workspace, VSCode (Gradle) workspace, ...).
	/// </summary>
	public class SolutionReference
	{
		public string FullName { get; set; }

		public string Name { get; set; }

		public string RootDirectory { get; set; }

		public DateTime LastWriteTimeUtc { get; set; }

		public int ProjectCount { get; set; }

		public SolutionType Type { get; set; } = SolutionType.VisualStudio;

		/// <summary>
		/// the type of the solution as it should be displayed to the user
		/// </summary>
		public string DisplayType { get; set; }

		public override string ToString()
		{
			return this.Name + " (" + this.FullName + ")";
		}
	}
}
