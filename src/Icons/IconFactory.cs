using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Belveza.Development.Icons
{
    /// <summary>
    /// Saves bitmaps as one multi-size icon file with embedded PNG images.
    /// </summary>
    public static class IconFactory
    {
        /// <summary>
        /// Each bitmap becomes one image of the icon, sized by its width.
        /// </summary>
        public static void SavePngsAsIcon(List<Bitmap> bitmaps, string icoPath)
        {
            var payloads = bitmaps.Select(bitmap =>
            {
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }).ToList();

            SvgToIconSynchronizer.WriteIcon(icoPath, bitmaps.Select(b => b.Width).ToList(), payloads);
        }
    }
}
