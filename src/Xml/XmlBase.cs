/*
 * Generic base for the XML file models. T names the concrete model, so the static loaders return
 * it typed and XmlSerializer maps the right root element. Of the four loaders only FromFile
 * records the path, and Save() with no name then writes back to that path. The path field is
 * protected so subclasses can resolve paths relative to the loaded file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Belveza.Development.Xml;

[Serializable]
public class XmlBase<T>: IFileName
{
    protected string m_fileName = null;

    [XmlIgnore]
    public string FileName { 
        get
        {
            return m_fileName;
        }
        set
        {
            m_fileName = value;
        } 
    }

    public static T FromFile(string fileName)
    {
        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            var result = XmlBase<T>.FromStream(fs);

            // True for any model deriving from XmlBase<T>, since the base implements IFileName.
            if (result is IFileName)
                ((IFileName)result).FileName = fileName;

            return result;
        }
    }

    public static T FromString(string str)
    {
        using (var sr = new StringReader(str))
        {
            return XmlBase<T>.FromReader(sr);
        }
    }

    public static T FromReader(TextReader reader)
    {
        // A new serializer is built on every call.
        XmlSerializer ser = new XmlSerializer(typeof(T));
        return (T)ser.Deserialize(reader);
    }

    public static T FromStream(System.IO.Stream stm)
    {
        XmlSerializer ser = new XmlSerializer(typeof(T));
        return (T)ser.Deserialize(stm);
    }

    public void Save(System.IO.Stream stm)
    {
        XmlSerializer ser = new XmlSerializer(typeof(T));
        ser.Serialize(stm, this);
    }

    /// <summary>
    /// Writes the model to the given file, or to <see cref="FileName"/> when none is given.
    /// </summary>
    public void Save(string fileName=null)
    {
        // FileMode.Create truncates an existing file. If both fileName and FileName are null, the
        // FileStream constructor throws.
        using (var fs = new FileStream(fileName ?? FileName, FileMode.Create, FileAccess.Write))
            Save(fs);
    }
}
