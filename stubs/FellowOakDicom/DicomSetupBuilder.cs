// Stand-in for fo-dicom's FellowOakDicom.DicomSetupBuilder and its service registrations (AddFellowOakDicom,
// AddTranscoderManager, AddImageManager) plus fo-dicom.Codecs' NativeTranscoderManager, which decodes nothing here.
using System;
using FellowOakDicom.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace FellowOakDicom
{
    public class DicomSetupBuilder
    {
        internal static IServiceProvider Services;

        private readonly IServiceCollection _services = new ServiceCollection();

        public DicomSetupBuilder RegisterServices(Action<IServiceCollection> registerServices)
        {
            registerServices(_services);
            return this;
        }

        public void Build()
        {
            Services = _services.BuildServiceProvider();
        }
    }

    public static class DicomServiceCollectionExtensions
    {
        public static IServiceCollection AddFellowOakDicom(this IServiceCollection services) => services;

        public static IServiceCollection AddTranscoderManager<T>(this IServiceCollection services) where T : class => services.AddSingleton<T>();

        public static IServiceCollection AddImageManager<T>(this IServiceCollection services) where T : class, IImageManager
            => services.AddSingleton<IImageManager, T>();
    }
}

namespace FellowOakDicom.Imaging.NativeCodec
{
    public sealed class NativeTranscoderManager
    {
    }
}
