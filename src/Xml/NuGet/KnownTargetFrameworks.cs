/*
 * Target framework identifiers, in the long .NETFramework/.NETCoreApp form and in the short netX.Y
 * form.
 */
namespace Belveza.Development.Xml.NuGet;

public class KnownTargetFrameworks
{
	public const string NETFRAMEWORK45 = ".NETFramework4.5";
	public const string NETFRAMEWORK46 = ".NETFramework4.6";
	public const string NETFRAMEWORK47 = ".NETFramework4.7";
	public const string NETFRAMEWORK48 = ".NETFramework4.8";
	public const string NETCORE30 = ".NETCoreApp3.0";
	public const string NETCORE31 = ".NETCoreApp3.1";
	public const string NET60 = "net6.0";
	public const string NET70 = "net7.0";
}
