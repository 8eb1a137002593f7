/*
 * Talks to a local JSON service over HTTP PUT. Connect runs a two-step handshake on the /connect
 * path: a challenge request whose reply is hashed into a bearer token, then a connect request,
 * sent with that token, whose reply supplies the message URL. Put serializes every later request,
 * sends it to that URL with the token in the shared HttpClient's default Authorization header, and
 * hands the reply back for deserialization into the operation's response type.
 * CheckResponseMessage then throws on a non-zero return code. Connect must therefore run first;
 * Disconnect only clears the token, URL and flag locally.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SixLabors.ImageSharp;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;

namespace Acquisition_Agent.Wrappers.OppWebAPI
{
	public class OPPWebAPIClient : IDisposable
	{
		private readonly HttpClient _httpClient = new HttpClient();
		public HttpStatusCode LastHttpStatusCode { get; private set; }

		private bool Connected { get; set; }
		private string Endpoint { get; }
		private string AuthorizationToken { get; set; }
		private string MessageUrl { get; set; }

		public OPPWebAPIClient()
		{
			Endpoint = @"http://localhost:4435";
		}

		public async Task Connect()
		{
			// Repeated calls do nothing while connected; after Disconnect the full handshake runs
			// again.
			if (Connected)
				return;

			try
			{
				// Put skips setting the Authorization header here, since AuthorizationToken is
				// empty.
				string challengeResponse = await Put($@"{Endpoint}/connect", OPPWebAPIContracts.GetChallengeRequest(), CancellationToken.None).ConfigureAwait(false);
				var challengeResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.ChallengeResponse>(challengeResponse);

				CheckResponseMessage(challengeResponseMessage.message);
				// The token must be set before the second request so that Put attaches it to the
				// connect request.
				AuthorizationToken = ComputeToken(challengeResponseMessage.message.challenge);

				string connectResponse = await Put($@"{Endpoint}/connect", OPPWebAPIContracts.GetConnectRequest(), CancellationToken.None);
				var connectResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.ConnectResponse>(connectResponse);

				CheckResponseMessage(connectResponseMessage.message);
				MessageUrl = connectResponseMessage.message.messageURL;
				Connected = true;
			}
			catch (HttpRequestException ex)
			{
				// Only transport failures are wrapped; JSON errors and non-zero return codes from
				// CheckResponseMessage propagate unchanged.
				throw new Exception($"Could not connect to the DTX Studio service. Error: {ex.Message}", ex);
			}
		}

		public void Disconnect()
		{
			AuthorizationToken = string.Empty;
			MessageUrl = string.Empty;
			Connected = false;
		}

		/// <summary>
		/// Each request method follows the same pattern: PUT to MessageUrl, deserialize into the
		/// operation-specific response so extra fields such as images are filled, then check the
		/// return code.
		/// </summary>
		public async Task<OPPWebAPIContracts.ImageResponseMessage> RequestImages(string patientGuid, System.Threading.CancellationToken cancellationToken)
		{
			string imageResponse = await Put(MessageUrl, OPPWebAPIContracts.GetImagesRequest(patientGuid), cancellationToken);
			var imageResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.ImageResponse>(imageResponse);

			CheckResponseMessage(imageResponseMessage.message);
			return imageResponseMessage.message;
		}

		public async Task<OPPWebAPIContracts.CTDataResponseMessage> RequestCTData(string patientGuid, System.Threading.CancellationToken cancellationToken)
		{
			string ctDataResponse = await Put(MessageUrl, OPPWebAPIContracts.GetCTDataRequest(patientGuid), cancellationToken);
			var ctDataResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.CTDataResponse>(ctDataResponse);

			CheckResponseMessage(ctDataResponseMessage.message);
			return ctDataResponseMessage.message;
		}

		public async Task<OPPWebAPIContracts.ThreeDeeSurfacesResponseMessage> RequestThreeDeeSurfaces(string patientGuid, System.Threading.CancellationToken cancellationToken)
		{
			string surfacesResponse = await Put(MessageUrl, OPPWebAPIContracts.GetThreeDeeSurfacesRequest(patientGuid), cancellationToken);
			var surfacesResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.ThreeDeeSurfaceResponse>(surfacesResponse);

			CheckResponseMessage(surfacesResponseMessage.message);
			return surfacesResponseMessage.message;
		}

		/// <summary>
		/// Fetches a URL with the current token and decodes the bytes with ImageSharp; a
		/// non-success status throws before decoding, and the caller owns and should dispose the
		/// returned Image.
		/// </summary>
		public async Task<Image> GetImage(string url, System.Threading.CancellationToken cancellationToken)
		{
			_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthorizationToken);
			using (HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken))
			{
				response.EnsureSuccessStatusCode();
				return Image.Load(await response.Content.ReadAsByteArrayAsync());
			}
		}

		public async Task ViewImage(string patientGuid, string imageGuid)
		{
			string viewDataResponse = await Put(MessageUrl, OPPWebAPIContracts.GetViewDataRequest(patientGuid, imageGuid), CancellationToken.None).ConfigureAwait(false);
			var viewDataResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(viewDataResponse);
			CheckResponseMessage(viewDataResponseMessage.message);
		}

		public async Task UpdatePatient(OPPWebAPIContracts.DTXPatient patient, bool silent)
		{
			string updateResponse = await Put(MessageUrl, OPPWebAPIContracts.GetUpdatePatientRequest(patient, silent), CancellationToken.None).ConfigureAwait(false);
			var updateResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(updateResponse);
			CheckResponseMessage(updateResponseMessage.message);
		}

		public async Task Acquire(string guid)
		{
			string acquireResponse = await Put(MessageUrl, OPPWebAPIContracts.GetAcquireRequest(guid), CancellationToken.None).ConfigureAwait(false);
			var acquireResponseMessage = JsonConvert.DeserializeObject<OPPWebAPIContracts.Response>(acquireResponse);
			CheckResponseMessage(acquireResponseMessage.message);
		}

		private async Task<string> Put(string endPoint, OPPWebAPIContracts.Request request, System.Threading.CancellationToken cancellationToken)
		{
			string requestJson = JsonConvert.SerializeObject(request);
			
			// The header is set on the shared client, so it stays in place for later calls until
			// replaced.
			if (!string.IsNullOrEmpty(AuthorizationToken))
				_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthorizationToken);

			using (StringContent content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
			using (HttpResponseMessage response = await _httpClient.PutAsync(endPoint, content, cancellationToken).ConfigureAwait(false))
			{
				// The status is recorded before EnsureSuccessStatusCode so callers can read
				// LastHttpStatusCode even when the call throws.
				LastHttpStatusCode = response.StatusCode;
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// A missing returnCode deserializes to 0 and counts as success. The text combines
		/// contract, operation, code and message, e.g. "patient operation images.request returned
		/// 5:..." is thrown for code 5.
		/// </summary>
		private void CheckResponseMessage(OPPWebAPIContracts.ResponseMessage responseMessage)
		{
			string exceptionMessage = $"{responseMessage.contract} operation {responseMessage.operation} returned {responseMessage.returnCode}:{responseMessage.returnMessage}";
			if (responseMessage.returnCode != 0)
				throw new Exception(exceptionMessage);
		}

		/// <summary>
		/// Hashes the fixed prefix followed by the challenge as ASCII with MD5 and renders the 16
		/// digest bytes as 32 lowercase hex digits, e.g. a byte 0x0A becomes "0a". Non-ASCII
		/// characters in the challenge become '?' before hashing.
		/// </summary>
		private static string ComputeToken(string challenge)
		{
			string hashString = $"YOUR_APP_ID{challenge}";
			byte[] data;

			using (MD5 md5 = MD5.Create())
			{
				data = md5.ComputeHash(Encoding.ASCII.GetBytes(hashString));
			}

			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte value in data)
			{
				stringBuilder.Append(value.ToString("x2"));
			}

			return stringBuilder.ToString();
		}

		public void Dispose()
		{
			_httpClient?.Dispose();
		}
	}
}
