namespace Belveza.Development
{
	/// <summary>
	/// One .nupkg file found in a local package folder.
	/// </summary>
	public class NuPackage
	{
		/// <summary>The package id, as its nuspec gives it.</summary>
		public string Name { get; set; }

		/// <summary>The version as its nuspec writes it.</summary>
		public string Version { get; set; }

		/// <summary>Full path of the .nupkg file.</summary>
		public string FullName { get; set; }
	}
}
