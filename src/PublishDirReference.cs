/*
 * Keeps a found publish directory together with its full name, name and last write time, all read
 * once in the constructor; the getters return those stored values, and ToString gives the full
 * name.
 */
using System;
using System.IO;

namespace Belveza.Development;

/// <summary>
/// Snapshots a found publish folder's name and time stamp when constructed.
/// </summary>
public class PublishDirReference
{
    private DirectoryInfo m_directoryInfo;
    private string m_fullName;
    private string m_name;
    private DateTime m_lastWriteTime;

    /// <summary>
    /// A null di fails on its first member access here.
    /// </summary>
    public PublishDirReference(DirectoryInfo di)
    {
        m_directoryInfo = di;
        m_fullName = di.FullName;
        m_name = di.Name;
        m_lastWriteTime = di.LastWriteTime;
    }

    public DirectoryInfo DirectoryInfo
    {
        get { return m_directoryInfo; }
    }

    public string FullName
    {
        get { return m_fullName; }
    }

    public string Name
    {
        get { return m_name; }
    }

    public DateTime LastWriteTime
    {
        get { return m_lastWriteTime; }
    }

    public override string ToString()
    {
        return FullName;
    }
}
