// Stand-in for SixLabors.ImageSharp.Drawing (served but paid): the two solid fills the agent makes for its sensor masks.
using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    /// <summary>
    /// Solid fills of a rectangle or polygon, for the sensor masks.
    /// </summary>
    public static class ImageFillExtensions
    {
        public static IImageProcessingContext Fill(this IImageProcessingContext context, Color color, RectangleF rectangle)
        {
            return context.FillPolygon(color,
                new PointF(rectangle.Left, rectangle.Top), new PointF(rectangle.Right, rectangle.Top),
                new PointF(rectangle.Right, rectangle.Bottom), new PointF(rectangle.Left, rectangle.Bottom));
        }

        /// <summary>
        /// Fills every pixel whose centre lies inside the polygon (even-odd rule).
        /// </summary>
        public static IImageProcessingContext FillPolygon(this IImageProcessingContext context, Color color, params PointF[] points)
        {
            var value = color.ToPixel<RgbaVector>().ToVector4();

            return context.ProcessPixelRowsAsVector4((row, start) =>
            {
                float y = start.Y + 0.5f;
                var crossings = new List<float>();
                for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                {
                    if ((points[i].Y > y) != (points[j].Y > y))
                        crossings.Add(points[i].X + (y - points[i].Y) * (points[j].X - points[i].X) / (points[j].Y - points[i].Y));
                }

                crossings.Sort();
                for (int k = 0; k + 1 < crossings.Count; k += 2)
                {
                    for (int x = Math.Max(start.X, (int)Math.Ceiling(crossings[k] - 0.5f)); x < start.X + row.Length && x + 0.5f < crossings[k + 1]; x++)
                        row[x - start.X] = value;
                }
            });
        }
    }
}
