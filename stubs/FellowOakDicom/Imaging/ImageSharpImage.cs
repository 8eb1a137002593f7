// Stand-in for fo-dicom's image managers (FellowOakDicom.Imaging IImage, IImageManager) and the fo-dicom.Imaging.ImageSharp
// add-on (ImageSharpImageManager, AsSharpImage): a rendered frame as an ImageSharp Image<Bgra32>.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FellowOakDicom.Imaging
{
    public interface IImage
    {
    }

    public interface IImageManager
    {
        IImage CreateImage(int width, int height, byte[] bgra);
    }

    public sealed class ImageSharpImageManager : IImageManager
    {
        public IImage CreateImage(int width, int height, byte[] bgra) => new ImageSharpImage(Image.LoadPixelData<Bgra32>(bgra, width, height));
    }

    internal sealed class ImageSharpImage : IImage
    {
        public readonly Image<Bgra32> Image;

        public ImageSharpImage(Image<Bgra32> image)
        {
            Image = image;
        }
    }

    public static class ImageSharpImageExtensions
    {
        public static Image<Bgra32> AsSharpImage(this IImage image) => ((ImageSharpImage)image).Image;
    }
}
