/*
 * Builds Ant build-file elements. Each builder creates its element through newTargetElement and
 * returns it, so calls can be chained by passing one result as the next parent.
 */
namespace Belveza.Development.Xml.Ant;

public class AntXmlBuilder
{
	/// <summary>
	/// Without a parent, the element becomes the root of a new, separate XmlDocument; with one, it
	/// is appended as the parent's last child in the parent's document.
	/// </summary>
	private static System.Xml.XmlElement? newTargetElement(string eleName, System.Xml.XmlElement? parentElement = null)
	{
		System.Xml.XmlElement? newElement = null;
		if (parentElement == null)
		{
			var xlDoc = new System.Xml.XmlDocument();
			newElement = xlDoc.AppendChild( xlDoc.CreateElement(eleName)) as System.Xml.XmlElement;
		}
		else
		{
			newElement = parentElement.AppendChild(parentElement.OwnerDocument.CreateElement(eleName)) as System.Xml.XmlElement;
		}
		return newElement;
	}

	public static System.Xml.XmlElement? BuildProperty(string name, string value, System.Xml.XmlElement? parentElement = null)
	{
		var target = newTargetElement("property", parentElement);
		target.SetAttribute("name", name);
		target.SetAttribute("value", value);
		return target;
	}

	public static System.Xml.XmlElement? BuildExecElement(string exeName, List<string>? args = null, System.Xml.XmlElement? parentElement = null)
	{
		var target = newTargetElement("exec", parentElement);
		target.SetAttribute("executable", exeName);
		if(args != null)
		{
			foreach (string arg in args)
			{
				// One arg child per list entry, in list order; an empty list leaves the exec
				// element without children.
				var eleArg = target.AppendChild(target.OwnerDocument.CreateElement("arg")) as System.Xml.XmlElement;
				eleArg.SetAttribute("value", arg);
			}
		}
		return target;
	}
}
