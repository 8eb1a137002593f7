using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Acquisition_Agent.Wrappers.Shadewave
{
    /// <summary>
    /// Blocking client for the Shadewave web API at AgentSettings.ShadewaveURL.
    /// </summary>
    public static class ShadewaveWrapper
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Opens a capture session for the patient; the reply holds the page to open and the
        /// session token.
        /// </summary>
        public static ShadewaveContracts.CreateSessionResponse CreateSession(string patientId, string firstName, string lastName, CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(new { patientId, firstName, lastName });
            return Send<ShadewaveContracts.CreateSessionResponse>(new HttpRequestMessage(HttpMethod.Post, AgentSettings.ShadewaveURL + "/api/session")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            }, cancellationToken);
        }

        public static ShadewaveContracts.GetImagesResponse GetImages(string token, CancellationToken cancellationToken)
        {
            return Send<ShadewaveContracts.GetImagesResponse>(new HttpRequestMessage(HttpMethod.Get, AgentSettings.ShadewaveURL + "/api/session/images?token=" + Uri.EscapeDataString(token)), cancellationToken);
        }

        private static T Send<T>(HttpRequestMessage requestMessage, CancellationToken cancellationToken)
        {
            using (requestMessage)
            using (var responseMessage = HttpClient.SendAsync(requestMessage, cancellationToken).GetAwaiter().GetResult())
            {
                cancellationToken.ThrowIfCancellationRequested();

                var json = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!responseMessage.IsSuccessStatusCode)
                    throw new Exception(json);

                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
