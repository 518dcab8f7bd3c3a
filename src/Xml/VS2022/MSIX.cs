using System.IO.Compression;
using Microsoft.Win32;
using Svg;
using System.Drawing.Imaging;
using System.Xml;

namespace Belveza.Development.Xml.VS2022;


/// <summary>
/// Defines the output type of a project
/// </summary>
public enum OutputTypes
{
    /// <summary>
    /// A console app
    /// </summary>
    Exe,

    /// <summary>
    /// A desktop app
    /// </summary>
    WinExe,

    /// <summary>
    /// A library
    /// </summary>
    Library
}

/// <summary>
/// Defines target framework(s) that are supported by a project
/// </summary>
public enum TargetFrameworks
{
    /// <summary>
    /// .Net 4.8
    /// </summary>
    Net48,

    /// <summary>
    /// .Net 6.0
    /// </summary>
    Net60,

    /// <summary>
    /// .Net 7.0
    /// </summary>
    Net70,
}
