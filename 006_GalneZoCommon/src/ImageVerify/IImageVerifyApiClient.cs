using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.Common.ImageVerify
{
    /// <summary>
    /// The Image Verify API as the pages call it through dependency injection.
    /// </summary>
    public interface IImageVerifyApiClient
    {
        Task<string> SubmitForImageVerifyAsync(string requestJson, CancellationToken cancellationToken = default);
        Task<string> GetImageVerifyResultAsync(string analysisId, CancellationToken cancellationToken = default);
    }
}
