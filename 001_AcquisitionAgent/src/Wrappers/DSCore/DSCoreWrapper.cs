/*
 * Calls a remote patient and digital-impression HTTP API to search patients by card ID, create a
 * patient, list a patient's impressions and download an impression's file. Each call targets the
 * configured base URL with the API key header, sends on a shared HttpClient and rechecks
 * cancellation once the response arrives. On a non-success status it throws with the response
 * body, or with the reason phrase for downloads. Otherwise it deserializes with
 * JavaScriptSerializer into the nested DTO classes, whose lowercase property names match the JSON
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Models;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.DSCore
{
    public class DSCoreWrapper
    {

        readonly JavaScriptSerializer _jss = new JavaScriptSerializer();
        /// <summary>
        /// Reused across every call on this instance.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public async Task<DSCoreWrapper.SearchPatientResponse> SearchPatients(string cardId, CancellationToken cancellationToken)
        {
            // The card ID is escaped, so spaces or characters such as & cannot break the query
            // string.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, AgentSettings.DSCoreApiURL + "/v1beta/fhir/Patient?cardIDs=" + Uri.EscapeDataString(cardId)))
            {
                requestMessage.Headers.Add("x-api-key", AgentSettings.DSCoreAPIKey);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    // Throws on cancellation even when a response has already been received.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The body is read before the status check so a failure throws with the
                    // server's own text.
                    var json = await responseMessage.Content.ReadAsStringAsync();

                    if (!responseMessage.IsSuccessStatusCode)
                        throw new Exception(json);

                    return _jss.Deserialize<DSCoreWrapper.SearchPatientResponse>(json);
                }
            }
        }

        /// <summary>
        /// Builds an anonymous FHIR-style patient marked inactive, with the family name and a
        /// single given name. PreferredPatientId is sent twice: once under system "CardID" and once
        /// with an empty system. The created record comes back as CreatePatientResponse.
        /// </summary>
        public async Task<DSCoreWrapper.CreatePatientResponse> CreatePatient(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            // Request model
            var request = new
            {
                active = false,
                name = new[]
                {
                    new
                    {
                        family = parameters.LastName,
                        given = new [] { parameters.FirstName },
                    }
                },
                birthDate = parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd") : string.Empty,
                gender = parameters.Gender.ToLower(),
                identifier = new[]
                {
                    new
                    {
                        system = "CardID",
                        value = parameters.PreferredPatientId
                    },
                    new
                    {
                        system = string.Empty,
                        value = parameters.PreferredPatientId
                    }
                }
            };

            var json = _jss.Serialize(request);

            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, AgentSettings.DSCoreApiURL + "/v1beta/fhir/Patient"))
            {
                requestMessage.Headers.Add("x-api-key", AgentSettings.DSCoreAPIKey);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var content = await responseMessage.Content.ReadAsStringAsync();

                    if (!responseMessage.IsSuccessStatusCode)
                        throw new Exception(content);

                    return _jss.Deserialize<DSCoreWrapper.CreatePatientResponse>(content);
                }
            }
        }

        public async Task<DSCoreWrapper.ListDigitalImpressionsResult> ListDigitalImpressions(string cardId, CancellationToken cancellationToken)
        {
            // Fetches only the first page, with up to 100 impressions; the returned nextPageToken
            // is not followed here.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, AgentSettings.DSCoreApiURL + "/v1beta/digitalImpressions?filter=patient.id=" + Uri.EscapeDataString(cardId) + "&pageSize=100"))
            {
                requestMessage.Headers.Add("x-api-key", AgentSettings.DSCoreAPIKey);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var json = await responseMessage.Content.ReadAsStringAsync();

                    if (!responseMessage.IsSuccessStatusCode)
                        throw new Exception(json);

                    return _jss.Deserialize<DSCoreWrapper.ListDigitalImpressionsResult>(json);
                }
            }
        }

        public async Task<byte[]> GetDigitalImpressionContent(string contentUri, string fileType, CancellationToken cancellationToken)
        {
            // contentUri and fileType are inserted without escaping; contentUri is treated as a
            // path relative to /v1beta/.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, AgentSettings.DSCoreApiURL + "/v1beta/" + contentUri + "?fileType=" + fileType))
            {
                requestMessage.Headers.Add("x-api-key", AgentSettings.DSCoreAPIKey);

                using (var responseMessage = await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The bytes are read before the status check and discarded on failure; the
                    // exception carries only the reason phrase.
                    var bytes = await responseMessage.Content.ReadAsByteArrayAsync();

                    if (!responseMessage.IsSuccessStatusCode)
                        throw new Exception(responseMessage.ReasonPhrase);

                    return bytes;
                }
            }
        }

        /// <summary>
        /// One item of a patient search result, pairing the request that produced it with the
        /// patient resource and its status.
        /// </summary>
        public class Entry
        {
            public DSCoreWrapper.Request request { get; set; }
            public DSCoreWrapper.Resource resource { get; set; }
            public DSCoreWrapper.Response response { get; set; }
        }

        public class GeneralPractitioner
        {
            public string display { get; set; }
            public DSCoreWrapper.Identifier identifier { get; set; }
            public string type { get; set; }
        }

        public class Identifier
        {
            public string system { get; set; }
            public string value { get; set; }
        }

        public class Link
        {
            public string relation { get; set; }
            public string url { get; set; }
        }

        public class Name
        {
            public string family { get; set; }
            public List<string> given { get; set; }
        }

        public class Request
        {
            public string method { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// Patient record as returned in a search entry; same shape as CreatePatientResponse.
        /// </summary>
        public class Resource
        {
            public string birthDate { get; set; }
            public string gender { get; set; }
            public List<DSCoreWrapper.GeneralPractitioner> generalPractitioner { get; set; }
            public string id { get; set; }
            public List<DSCoreWrapper.Identifier> identifier { get; set; }
            public List<DSCoreWrapper.Name> name { get; set; }
        }

        public class Response
        {
            public string status { get; set; }
        }

        public class Account
        {
            public string uri { get; set; }
        }

        /// <summary>
        /// One impression listed for a patient; contentUri and supportedFileTypes feed
        /// GetDigitalImpressionContent.
        /// </summary>
        public class DigitalImpression
        {
            public string name { get; set; }
            public string device { get; set; }
            public string deviceVersion { get; set; }
            public string software { get; set; }
            public string softwareVersion { get; set; }
            public string contentUri { get; set; }
            public List<DSCoreWrapper.Model> models { get; set; }
            public List<string> supportedFileTypes { get; set; }
            public DSCoreWrapper.Patient patient { get; set; }
            /// <summary>
            /// Converted to DateTime by JavaScriptSerializer during deserialization.
            /// </summary>
            public DateTime createTime { get; set; }
            public string thumbnailContentUri { get; set; }
            public DSCoreWrapper.ExternalSourceId externalSourceId { get; set; }
            public DSCoreWrapper.User user { get; set; }
            public DSCoreWrapper.Account account { get; set; }
        }

        public class ExternalSourceId
        {
            public string partner { get; set; }
            public string system { get; set; }
            public string value { get; set; }
        }

        public class Model
        {
            public string displayName { get; set; }
            public string type { get; set; }
            public List<string> textureFileNames { get; set; }
        }

        public class Patient
        {
            public string uri { get; set; }
            public string id { get; set; }
            public string familyName { get; set; }
            public string givenName { get; set; }
            public string birthday { get; set; }
            public DSCoreWrapper.ExternalSourceId externalSourceId { get; set; }
        }

        public class User
        {
            public string uri { get; set; }
        }

        /// <summary>
        /// Search result bundle; total is the server-reported match count.
        /// </summary>
        public class SearchPatientResponse
        {
            public List<DSCoreWrapper.Entry> entry { get; set; }
            public List<DSCoreWrapper.Link> link { get; set; }
            public int total { get; set; }
            public string type { get; set; }
        }

        public class CreatePatientResponse
        {
            public string birthDate { get; set; }
            public string gender { get; set; }
            public List<DSCoreWrapper.GeneralPractitioner> generalPractitioner { get; set; }
            public string id { get; set; }
            public List<DSCoreWrapper.Identifier> identifier { get; set; }
            public List<DSCoreWrapper.Name> name { get; set; }
        }

        /// <summary>
        /// One page of impressions; nextPageToken identifies the following page and totalSize the
        /// full count.
        /// </summary>
        public class ListDigitalImpressionsResult
        {
            public List<DSCoreWrapper.DigitalImpression> digitalImpressions { get; set; }
            public string nextPageToken { get; set; }
            public int totalSize { get; set; }
        }
    }
}
