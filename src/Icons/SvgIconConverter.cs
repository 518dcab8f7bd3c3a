/*
 * Renders SVG files to multi-size icons by running an external Inkscape executable that the
 * constructor locates. ConvertToIcons scans one folder for .svg files, creates Images and Icons
 * subfolders beside them, and converts each SVG whose .ico does not exist yet. ConvertSingleIcon
 * runs Inkscape once per size in IconSizes to make PNGs. It then loads those PNGs twice: once as
 * they are, and once at half opacity for a disabled variant. Each set is passed to
 * IconFactory.SavePngsAsIcon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Belveza.Development.Icons
{
    public class SvgIconConverter
    {
        /// <summary>
        /// The order of this list sets the order of the PNG files and bitmaps passed to
        /// IconFactory.SavePngsAsIcon.
        /// </summary>
        private List<int> m_iconSizes = new() { 16, 32, 48, 64, 128 };
        public List<int> IconSizes
        {
            get { return m_iconSizes; }
            // A replaced list takes effect on the next ConvertSingleIcon call. A null list makes
            // that call throw at its foreach.
            set { m_iconSizes = value; }
        }

        private string m_inkScapeExeFile = null;

        public SvgIconConverter()
        {
            m_inkScapeExeFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Inkscape\\bin\\inkscape.exe");

            if (!File.Exists(m_inkScapeExeFile))
            {
                // When ProgramFiles resolves to "Program Files (x86)", as it does in a 32-bit
                // process on 64-bit Windows, removing the suffix makes the second check look in
                // the 64-bit folder.
                m_inkScapeExeFile = m_inkScapeExeFile.Replace(" (x86)", "");
            }

            if (!File.Exists(m_inkScapeExeFile))
                throw new Exception(
                    $"Cannot find InkScape file at path {m_inkScapeExeFile}");
        }

        public void ConvertToIcons(string dir)
        {
            // GetFiles without a SearchOption searches only the top folder, so SVGs in subfolders
            // are not converted.
            var allFiles = Directory.GetFiles(dir, "*.svg");

            foreach (var f in allFiles)
            {
                var pngDir = Path.Combine(Path.GetDirectoryName(f), "Images");
                var iconDir = Path.Combine(Path.GetDirectoryName(f), "Icons");
                var iconPath = Path.Combine(Path.GetDirectoryName(f), "Icons", $"{Path.GetFileNameWithoutExtension(f)}.ico");
                var icoDisabledName = Path.Combine(Path.GetDirectoryName(f), "Icons", $"{Path.GetFileNameWithoutExtension(f)}_disabled.ico");

                if (!Directory.Exists(pngDir))
                    Directory.CreateDirectory(pngDir);

                if (!Directory.Exists(iconDir))
                    Directory.CreateDirectory(iconDir);

                // Only the normal .ico is checked. An existing icon is skipped even if its SVG has
                // changed since.
                if (!File.Exists(iconPath))
                {
                    ConvertSingleIcon(f, iconPath, pngDir, icoDisabledName);
                }
            }
        }

        public void ConvertSingleIcon(string svgFileName, string icoFileName,
            string pngFilePath, string icoDisabledName)
        {
            List<string> pngFiles = new();

            foreach (var size in m_iconSizes)
            {
                string pngFile = Path.Combine(
                    pngFilePath,
                    $"{Path.GetFileNameWithoutExtension(svgFileName)}_{size}.png");

                var pInfo = new ProcessStartInfo();
                pInfo.FileName = m_inkScapeExeFile;
                pInfo.ArgumentList.Add("-w");
                pInfo.ArgumentList.Add(size.ToString());
                pInfo.ArgumentList.Add("-h");
                pInfo.ArgumentList.Add(size.ToString());
                pInfo.ArgumentList.Add("-o");
                pInfo.ArgumentList.Add(pngFile);
                pInfo.ArgumentList.Add(svgFileName);
                pInfo.UseShellExecute = false;

                using (var p = Process.Start(pInfo))
                {
                    // Waiting makes sure Inkscape has finished writing before the File.Exists
                    // check. The exit code is not read, so the existence of the file is the only
                    // success test.
                    p.WaitForExit();
                }

                if (File.Exists(pngFile))
                {
                    pngFiles.Add(pngFile);
                }
                else
                    throw new Exception($"Cannot create PNG file for icon size {size}");
            }

            var icoFiles = new List<string> {icoFileName, icoDisabledName};

            // Index 0 builds the normal icon from the PNGs as they are. Index 1 builds the
            // disabled icon from half-opacity copies.
            for (int i = 0; i < icoFiles.Count; ++i)
            {
                List<Bitmap> bmps = new();

                try
                {
                    foreach(var f in pngFiles)
                    {
                        var img = Image.FromFile(f) as Bitmap;

                        if (i == 1)
                        {
                            // Set the opacity
                            var tmpFile = Path.GetTempFileName();

                            using (var disabledImage = ImageHelper.SetImageOpacity(img, 0.5f) as Bitmap)
                            {
                                disabledImage.Save(tmpFile, ImageFormat.Png);
                            }

                            img.Dispose();
                            img = Image.FromFile(tmpFile) as Bitmap;
                        }

                        bmps.Add(img);
                    }

                    IconFactory.SavePngsAsIcon(bmps, icoFiles[i]);
                }
                finally
                {
                    // The finally block disposes every loaded bitmap even when loading or saving
                    // throws. The null check is needed because the "as Bitmap" cast can return
                    // null.
                    foreach (var im in bmps)
                        im?.Dispose();
                }
            }
        }
    }
}
