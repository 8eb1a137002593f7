using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Acquisition_Agent
{
    /// <summary>
    /// Stateless helpers; callers own the Graphics and Bitmap.
    /// </summary>
    public static class PaintUtility
    {
        /// <summary>
        /// Sets bicubic interpolation so the scaled bitmap drawn below resamples smoothly rather
        /// than blocky.
        /// </summary>
        public static void SetHighQualityPaint(Graphics g)
        {
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        }
        /// <summary>
        /// Picks the width ratio only when the scaled height still fits, so the result never
        /// overflows either side; 400x200 into 100x100 gives 0.25. A zero bitmap dimension divides
        /// to infinity or NaN.
        /// </summary>
        public static float CalculateZoomToFitRatio(Size bitmapSize, SizeF destSize)
        {
            // Zoom to fit is the smaller of the width & height ratios
            if (((destSize.Width / bitmapSize.Width) * bitmapSize.Height) <= destSize.Height)
                return (destSize.Width / bitmapSize.Width);
            else
                return (destSize.Height / bitmapSize.Height);
        }
        public static void DrawBitmapInsideRectangle(Graphics g, Bitmap bitmap, RectangleF rectangle, bool allowUpsizing)
        {
            // The source is the whole bitmap, in floating point coordinates 
            RectangleF srcRect = new RectangleF(0, 0, bitmap.Width, bitmap.Height);

            // The destination rectangle is the passed in rectangle.
            RectangleF destRect = rectangle;

            // grab the ratio
            float zoomToFitRatio = CalculateZoomToFitRatio(bitmap.Size, destRect.Size);

            // If the zoom to fit ratio is greater than 1, and we don't want to allow upsizing, set ratio to just 1
            if (!allowUpsizing && zoomToFitRatio > 1.0f)
                zoomToFitRatio = 1.0f;

            // Scale the bitmap by the ratio and center it inside the destination rectangle
            float width = bitmap.Width * zoomToFitRatio;
            float height = bitmap.Height * zoomToFitRatio;
            // Offsets are half the leftover space, so letterboxing is split evenly: a 200x100
            // bitmap at ratio 1 in a 300x300 area lands at x+50, y+100.
            float x = destRect.X + (destRect.Width - bitmap.Width * zoomToFitRatio) / 2;
            float y = destRect.Y + (destRect.Height - bitmap.Height * zoomToFitRatio) / 2;
            destRect = new RectangleF(x, y, width, height);

            // Draw the image upsized or downsized
            g.DrawImage(bitmap, destRect, srcRect, GraphicsUnit.Pixel);
        }
    }
}
