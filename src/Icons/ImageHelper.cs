/*
 * Returns a new bitmap the same size as the input, drawn with its alpha scaled by a given factor.
 * The caller owns and must dispose the result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Belveza.Development.Icons
{
    public static class ImageHelper
    {
        public static Image SetImageOpacity(Image image, float opacity)
        {
            try
            {
                // The Bitmap(width, height) constructor creates a 32bppArgb image, so the reduced
                // alpha is kept.
                Bitmap bmp = new Bitmap(image.Width, image.Height);

                using (Graphics gfx = Graphics.FromImage(bmp))
                {
                    ColorMatrix matrix = new ColorMatrix();
                    // Matrix33 scales alpha and the rest of the matrix stays identity, so opacity
                    // 0.5 turns alpha 255 into about 128 and leaves the colours unchanged.
                    matrix.Matrix33 = opacity;

                    ImageAttributes attributes = new ImageAttributes();
                    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    gfx.DrawImage(image, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
                }

                return bmp;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
