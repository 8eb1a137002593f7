/*
 * Contract for getting an access token string asynchronously, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.AspNet.Services
{
    public interface ITokenService
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    }
}
