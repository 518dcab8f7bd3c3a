/*
 * Finds installed IDEs by probing fixed folders and records each one as an IDEReference with a
 * type and executable path. It checks for eclipse\eclipse.exe at each drive root, numbered folders
 * under Microsoft Visual Studio in both Program Files folders, and Microsoft VS Code. IDEReference
 * then starts the recorded executable or command file with optional arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Belveza.Development
{
    public class IDELocator
    {
        public List<IDEReference> References
        {
            get
            {
                return m_references;
            }
        }

        public void Refresh()
        {
            // Any exception for one drive is ignored so the remaining drives are still probed.
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    string path = di.RootDirectory.FullName;
                    string ecl = Path.Combine(path, "eclipse", "eclipse.exe");
                    if (File.Exists(ecl))
                    {
                        m_references.Add(new IDEReference { ExeFileName = ecl, Type = IDEType.Eclipse });
                    }
                }
                catch (Exception) { }
            }

            List<string> pfs = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            foreach (string pf in pfs)
            {
                string vsPath = Path.Combine(pf, "Microsoft Visual Studio");
                string vsCode = Path.Combine(pf, "Microsoft VS Code");

                if (Directory.Exists(vsPath))
                {
                    DirectoryInfo di = new DirectoryInfo(vsPath);
                    var pfDirs = di.GetDirectories();
                    foreach (DirectoryInfo pfDi in pfDirs)
                    {
                        int ver;
                        // Only numerically named folders count, and that number becomes
                        // DisplayVersion. The first devenv.exe found in the recursive search is
                        // used; the search order is not defined.
                        if (int.TryParse(pfDi.Name, out ver))
                        {
                            // Exceptions from this recursive search, such as a denied subfolder,
                            // are not caught and leave Refresh.
                            var exe = pfDi.GetFiles("devenv.exe", SearchOption.AllDirectories);
                            if (exe.Length > 0)
                            {
                                FileInfo fi = exe[0];
                                m_references.Add(new IDEReference { ExeFileName = fi.FullName, CommandFileName = fi.FullName, Type = IDEType.VisualStudio, DisplayVersion = ver.ToString() });
                            }
                        }
                    }
                }
                if (Directory.Exists(vsCode))
                {
                    DirectoryInfo di = new DirectoryInfo(vsCode);
                    var files = di.GetFiles("code*.*", SearchOption.AllDirectories);
                    // SingleOrDefault throws if more than one match exists. Both code.exe and
                    // code.cmd must be present, or no entry is added.
                    var vsCodeExe = files.SingleOrDefault(i => string.Compare(i.Name, "code.exe", true) == 0);
                    var vsCodeCmd = files.SingleOrDefault(i => string.Compare(i.Name, "code.cmd", true) == 0);
                    if (vsCodeExe != null && vsCodeCmd != null)
                    {
                        m_references.Add(new IDEReference { ExeFileName = vsCodeExe.FullName, CommandFileName = vsCodeCmd.FullName, Type = IDEType.VisualStudioCode });
                    }
                }
            }
        }

        private List<IDEReference> m_references = new List<IDEReference>();
    }

    public class IDEReference
    {
        private string m_version;
        private string m_displayVersion;
        private string m_exeFileName;
        private string m_commandFileName;
        private IDEType m_type;

        public string CommandFileName
        {
            get { return m_commandFileName; }
            set { m_commandFileName = value; }
        }

        public string DisplayVersion
        {
            get { return m_displayVersion; }
            set { m_displayVersion = value; }
        }

        /// <summary>
        /// Setting this reads the file's version resource and overwrites Version when the file
        /// exists. Set Version after ExeFileName to override it. A failed read leaves Version
        /// unchanged.
        /// </summary>
        public string ExeFileName
        {
            get { return m_exeFileName; }
            set 
            { 
                m_exeFileName = value;
                if (!string.IsNullOrEmpty(m_exeFileName))
                {
                    if (File.Exists(m_exeFileName))
                    {
                        try
                        {
                            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(m_exeFileName);
                            m_version = fvi.FileVersion.ToString();
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        public IDEType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// Starts CommandFileName, for example VS Code's code.cmd, instead of the executable.
        /// </summary>
        public void StartCommand(string args = null)
        {
            Start(args, true);
        }

        /// <summary>
        /// Does nothing when the chosen path is empty or the file is missing. UseShellExecute false
        /// starts the file directly rather than through the shell.
        /// </summary>
        public void Start(string args = null, bool useCommandFile = false)
        {
            string fileName = useCommandFile ? m_commandFileName : m_exeFileName;
            if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(fileName);
                    psi.UseShellExecute = false;
                    if (!string.IsNullOrEmpty(args))
                        psi.Arguments = args;
                    Process.Start(psi);
                }
            }
        }

        public override string ToString()
        {
            return m_type.ToString() + " (" + m_exeFileName + ", " + m_version + ")";
        }
    }
}
