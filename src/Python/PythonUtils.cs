/*
 * Finds Python installations by scanning the top level of C:\ and both Program Files folders. It
 * keeps subfolders whose name contains "python" in any letter case and that hold python.exe
 * directly, and returns their full paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Belveza.Development.Python
{
    public class PythonUtils
    {
        public const string PYTHON_EXE_NAME = "python.exe";
        public const string PYTHON_LIB_NAME = "python3.dll";

        public static string[] GetPythonPaths()
        {
            List<string> paths = new List<string>();

            // Suche im Root-Verzeichnis von C:
            List<string> scanPaths = new List<string>();
            scanPaths.Add(@"c:\");
            scanPaths.Add(@Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            scanPaths.Add(@Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            foreach (string scanPath in scanPaths)
            {
                DirectoryInfo rootDir = new DirectoryInfo(scanPath);
                // Only direct children of each scan path are checked, so a Python folder nested
                // inside another folder is not found.
                var subdirs = rootDir.GetDirectories().Where(i => i.Name.ToLower().Contains("python")).ToList();
                foreach (DirectoryInfo dir in subdirs)
                {
                    // A matching folder without python.exe at its top level is left out.
                    if (File.Exists(Path.Combine(dir.FullName, PYTHON_EXE_NAME)))
                        paths.Add(dir.FullName);
                }
            }

            return paths.ToArray();
        }
    }
}
