/*
 * Key prefix for user-library preferences; stripping it leaves the library name.
 */
namespace Belveza.Development.Xml.Eclipse;

public class EclipseConstants
{
	public const string USER_LIBRAY_LINE = "org.eclipse.jdt.core.userLibrary.";
}
