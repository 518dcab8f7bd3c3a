/*
 * Reads a file's PE headers to report whether it is a managed assembly, its machine type and
 * bitness, its Win32 file and product versions, and the framework it targets. Analyze opens the
 * file once, takes the COFF machine type and the CLI header, and then tries three framework
 * sources in turn, stopping at the first non-empty one: the assembly's TargetFrameworkAttribute, a
 * sibling runtimeconfig.json, and, for unmanaged files only, a same-named .dll beside it. The
 * private methods serve those steps and turn the machine type into a bitness label.
 */
using System.Diagnostics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;

namespace Belveza.Development.PE;

public static class PEAnalyzer
{
	public static PEInfo Analyze(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
			throw new ArgumentException("File path must be specified.", nameof(filePath));

		string fullPath = Path.GetFullPath(filePath);
		if (!File.Exists(fullPath))
			throw new FileNotFoundException("File was not found.", fullPath);

		using FileStream stream = File.OpenRead(fullPath);
		using PEReader peReader = new(stream);

		Machine machine = peReader.PEHeaders.CoffHeader.Machine;
		CorHeader? corHeader = peReader.PEHeaders.CorHeader;
		// A CLI header exists only in managed images, so its presence is the managed test used by
		// every step below.
		bool isManaged = corHeader != null;

		// 1) preferred: compiler-generated TargetFrameworkAttribute
		string? targetFramework = isManaged ? ReadTargetFrameworkFromMetadata(peReader) : null;

		// 2) modern .NET Core/.NET apps may have it in runtimeconfig.json
		if (string.IsNullOrEmpty(targetFramework))
			targetFramework = ReadTargetFrameworkFromRuntimeConfig(fullPath);

		// 3) If the file is only the app host (apphost/comhost), try it in the associated assembly
		if (string.IsNullOrEmpty(targetFramework) && !isManaged)
			targetFramework = ReadTargetFrameworkFromCompanionAssembly(fullPath);

		string? fileVersion = null;
		string? productVersion = null;

		// Only FileNotFoundException is caught; other errors from reading the version resource
		// reach the caller, and both version strings stay null when it is caught.
		try
		{
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fullPath);
			fileVersion = versionInfo.FileVersion;
			productVersion = versionInfo.ProductVersion;
		}
		catch (FileNotFoundException)
		{
			// the VersionInfo isn't accessible
		}

		return new PEInfo
		{
			FilePath = fullPath,
			IsManaged = isManaged,
			Machine = machine.ToString(),
			Bitness = DetermineBitness(machine, corHeader),
			FileVersion = fileVersion,
			ProductVersion = productVersion,
			TargetFramework = targetFramework
		};
	}

	/// <summary>
	/// Maps the machine type to a label. For I386 images with a CLI header the CorFlags decide:
	/// with neither 32-bit flag the result is AnyCPU, and Prefers32Bit wins even when Requires32Bit
	/// is also set. Unlisted machine types fall back to the enum name.
	/// </summary>
	private static string DetermineBitness(Machine machine, CorHeader? corHeader)
	{
		switch (machine)
		{
			case Machine.Amd64:
				return "x64";

			case Machine.Arm64:
				return "ARM64";

			case Machine.Arm:
			case Machine.ArmThumb2:
				return "ARM";

			case Machine.IA64:
				return "IA64";

			case Machine.I386:
				if (corHeader != null)
				{
					bool requires32Bit = (corHeader.Flags & CorFlags.Requires32Bit) != 0;
					bool prefers32Bit = (corHeader.Flags & CorFlags.Prefers32Bit) != 0;

					if (prefers32Bit)
						return "AnyCPU (32-bit preferred)";

					return requires32Bit ? "x86" : "AnyCPU";
				}

				return "x86";

			default:
				return machine.ToString();
		}
	}

	/// <summary>
	/// Returns the first TargetFrameworkAttribute on the assembly definition, shortened where
	/// possible, e.g. ".NETCoreApp,Version=v6.0" becomes "net6.0"; a string the converter does not
	/// recognize is returned unchanged.
	/// </summary>
	private static string? ReadTargetFrameworkFromMetadata(PEReader peReader)
	{
		if (!peReader.HasMetadata)
			return null;

		MetadataReader mdReader = peReader.GetMetadataReader();

		foreach (CustomAttributeHandle attributeHandle in mdReader.GetAssemblyDefinition().GetCustomAttributes())
		{
			CustomAttribute attribute = mdReader.GetCustomAttribute(attributeHandle);

			if (!IsTargetFrameworkAttribute(mdReader, attribute))
				continue;

			BlobReader valueReader = mdReader.GetBlobReader(attribute.Value);

			// custom attribute blob: prolog (UInt16) followed by the constructor args
			valueReader.ReadUInt16();

			// The first constructor argument is the framework name; any further arguments and
			// named properties are not read.
			string raw = valueReader.ReadSerializedString();
			return ConvertToShortFrameworkName(raw) ?? raw;
		}

		return null;
	}

	/// <summary>
	/// Resolves the constructor to its declaring type, through a member reference's parent or a
	/// method definition's owner, then compares name and namespace exactly; any other handle kind
	/// counts as no match.
	/// </summary>
	private static bool IsTargetFrameworkAttribute(MetadataReader mdReader, CustomAttribute attribute)
	{
		EntityHandle declaringType;

		switch (attribute.Constructor.Kind)
		{
			case HandleKind.MemberReference:
				declaringType = mdReader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
				break;

			case HandleKind.MethodDefinition:
				declaringType = mdReader
					.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor)
					.GetDeclaringType();
				break;

			default:
				return false;
		}

		string typeName;
		string typeNamespace;

		switch (declaringType.Kind)
		{
			case HandleKind.TypeReference:
				TypeReference typeRef = mdReader.GetTypeReference((TypeReferenceHandle)declaringType);
				typeName = mdReader.GetString(typeRef.Name);
				typeNamespace = mdReader.GetString(typeRef.Namespace);
				break;

			case HandleKind.TypeDefinition:
				TypeDefinition typeDef = mdReader.GetTypeDefinition((TypeDefinitionHandle)declaringType);
				typeName = mdReader.GetString(typeDef.Name);
				typeNamespace = mdReader.GetString(typeDef.Namespace);
				break;

			default:
				return false;
		}

		return typeName == "TargetFrameworkAttribute"
			&& typeNamespace == "System.Runtime.Versioning";
	}

	/// <summary>
	/// Looks for name.runtimeconfig.json beside the file, e.g. app.exe gives
	/// app.runtimeconfig.json, and returns the first "tfm" string value found by a text match, not
	/// a JSON parse.
	/// </summary>
	private static string? ReadTargetFrameworkFromRuntimeConfig(string exePath)
	{
		string? folder = Path.GetDirectoryName(exePath);
		string baseName = Path.GetFileNameWithoutExtension(exePath);
		string? runtimeConfigPath = Path.Combine(folder, baseName + ".runtimeconfig.json");

		if (!File.Exists(runtimeConfigPath))
			return null;

		string json = File.ReadAllText(runtimeConfigPath);
		Match match = Regex.Match(json, "\"tfm\"\\s*:\\s*\"([^\"]+)\"");

		return match.Success ? match.Groups[1].Value : null;
	}

	/// <summary>
	/// Reads the framework from the same-named .dll beside the file, e.g. app.exe gives app.dll; a
	/// missing, unmanaged or malformed companion yields null.
	/// </summary>
	private static string? ReadTargetFrameworkFromCompanionAssembly(string exePath)
	{
		string? folder = Path.GetDirectoryName(exePath);
		string baseName = Path.GetFileNameWithoutExtension(exePath);
		string? companionDll = Path.Combine(folder, baseName + ".dll");

		if (!File.Exists(companionDll))
			return null;

		try
		{
			using FileStream stream = File.OpenRead(companionDll);
			using PEReader peReader = new(stream);

			if (peReader.PEHeaders.CorHeader == null)
				return null;

			return ReadTargetFrameworkFromMetadata(peReader);
		}
		catch (BadImageFormatException)
		{
			return null;
		}
	}

	/// <summary>
	/// Accepts only the .NETFramework, .NETCoreApp and .NETStandard forms with a two- or three-part
	/// version. .NETFramework drops the dots, so v4.7.2 gives net472 and v4.8 gives net48, while
	/// the others keep major.minor, so a three-part version loses its third part.
	/// </summary>
	private static string? ConvertToShortFrameworkName(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return null;

		Match match = Regex.Match(
			raw,
			@"^\.(NETFramework|NETCoreApp|NETStandard),Version=v(\d+)\.(\d+)(?:\.(\d+))?$");

		if (!match.Success)
			return null;

		string id = match.Groups[1].Value;
		string major = match.Groups[2].Value;
		string minor = match.Groups[3].Value;
		string? revision = match.Groups[4].Success ? match.Groups[4].Value : null;

		switch (id)
		{
			case "NETCoreApp":
				return "net" + major + "." + minor;
			case "NETStandard":
				return "netstandard" + major + "." + minor;
			case "NETFramework":
				return revision == null
					? "net" + major + minor
					: "net" + major + minor + revision;
			default:
				return null;
		}
	}
}
