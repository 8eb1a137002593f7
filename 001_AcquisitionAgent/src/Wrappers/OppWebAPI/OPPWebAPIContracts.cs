/*
 * Defines the JSON envelopes exchanged with the service and the factory methods that build each
 * request. Every request pairs a Header with version "1.0" and a message naming a contract and
 * operation, with context sent as the literal string "{ }" rather than a nested object. Property
 * names are lowercase because Json.NET writes and reads them as declared, so they must match the
 * wire format exactly. Responses come in one class per operation so the specific payload fields
 * deserialize alongside the shared return code.
 */
namespace Acquisition_Agent.Wrappers.OppWebAPI
{
    public static class OPPWebAPIContracts
    {
        /// <summary>
        /// The challenge and connect requests differ only in operation name; both use the connect
        /// contract.
        /// </summary>
        public static Request GetChallengeRequest()
        {
            Request request = new Request()
            {
                header = new Header() { version = "1.0" },
                message = new RequestMessage() { contract = "connect", operation = "challenge.request", context = "{ }" }
            };
                        
            return request;
        }

        public static Request GetConnectRequest()
        {
            Request request = new Request()
            {
                header = new Header() { version = "1.0" },
                message = new RequestMessage() { contract = "connect", operation = "connect.request", context = "{ }" }
            };

            return request;
        }

		/// <summary>
		/// Copies the six patient fields into a new DTXPatient so later changes to the caller's
		/// object do not alter the request. silent is sent as "YES" or "NO", and patientId on the
		/// message is left unset.
		/// </summary>
		public static Request GetUpdatePatientRequest(DTXPatient patient, bool silent)
		{
			Request request = new Request()
			{
				header = new Header() { version = "1.0" },
				message = new UpdatePatientRequestMessage() { contract = "patient", operation = "update.request", context = "{ }", patient = new DTXPatient() { firstName = patient.firstName, middleName = patient.middleName, lastName =  patient.lastName, id = patient.id, birthdate = patient.birthdate, gender = patient.gender }, silent = silent ? "YES" : "NO" }
			};

			return request;
		}

		public static Request GetAcquireRequest(string patientGuid)
		{
			Request request = new Request()
			{
				header = new Header() { version = "1.0" },
				message = new PatientRequestMessage() { contract = "patient", operation = "acquire.request", context = "{ }", patientId = patientGuid }
			};

			return request;
		}

		/// <summary>
		/// Uses ImageRequestMessage, which carries both patientId and dataId, e.g. patientId "p1"
		/// and dataId "i7" serialize as sibling fields of contract and operation.
		/// </summary>
		public static Request GetViewDataRequest(string patientGuid, string imageGuid)
        {
            Request request = new Request()
            {
                header = new Header() { version = "1.0" },
                message = new ImageRequestMessage() { contract = "patient", operation = "viewData.request", context = "{ }", patientId = patientGuid, dataId = imageGuid }
            };

            return request;
        }

		public static Request GetImagesRequest(string patientGuid)
		{
			Request request = new Request()
			{
				header = new Header() { version = "1.0" },
				message = new PatientRequestMessage() { contract = "patient", operation = "images.request", context = "{ }", patientId = patientGuid }
			};

			return request;
		}

		public static Request GetCTDataRequest(string patientGuid)
		{
			Request request = new Request()
			{
				header = new Header() { version = "1.0" },
				message = new PatientRequestMessage() { contract = "patient", operation = "ctdata.request", context = "{ }", patientId = patientGuid }
			};

			return request;
		}

		/// <summary>
		/// Operation names are sent exactly as written, e.g. "3dsurfaces.request" and
		/// "ctdata.request" are lowercase while "viewData.request" is mixed case.
		/// </summary>
		public static Request GetThreeDeeSurfacesRequest(string patientGuid)
		{
			Request request = new Request()
			{
				header = new Header() { version = "1.0" },
				message = new PatientRequestMessage() { contract = "patient", operation = "3dsurfaces.request", context = "{ }", patientId = patientGuid }
			};

			return request;
		}

		#region Request message classes

		public class Header
        {
            public string version { get; set; }
        }

		public class RequestMessage
        {
            public string contract { get; set; }
            public string operation { get; set; }
            public string context { get; set; }
        }

        public class Request
        {
            public Header header { get; set; }
            /// <summary>
            /// Declared as the base type but assigned derived messages; Json.NET serializes the
            /// runtime type, so fields such as patientId, dataId, patient and silent are included
            /// in the output.
            /// </summary>
            public RequestMessage message { get; set; }
        }

		#endregion

		#region Response message classes

		public class ResponseMessage
        {
            public string contract { get; set; }
            public string operation { get; set; }
            /// <summary>
            /// Zero means success to the client; a reply without this field also yields 0.
            /// </summary>
            public int returnCode { get; set; }
            public string returnMessage { get; set; }
        }

        /// <summary>
        /// Generic reply for operations whose only payload is the status fields; extra fields in
        /// the JSON are ignored on deserialization.
        /// </summary>
        public class Response
        {
            public Header header { get; set; }
            public ResponseMessage message { get; set; }
        }

        public class ChallengeMessage : ResponseMessage
        {
            public string challenge { get; set; }
        }

        /// <summary>
        /// Typed so that challenge is read from the first handshake reply.
        /// </summary>
        public class ChallengeResponse
        {
            public Header header { get; set; }
            public ChallengeMessage message { get; set; }
        }

        public class ConnectMessage : ResponseMessage
        {
            public string messageURL { get; set; }
        }

        /// <summary>
        /// Carries messageURL, the address the client sends all later requests to.
        /// </summary>
        public class ConnectResponse
        {
            public Header header { get; set; }
            public ConnectMessage message { get; set; }
        }
		#endregion

		#region Specialized message classes

		public class DTXPatient
		{
			public string id { get; set; }
			public string firstName { get; set; }
			public string lastName { get; set; }
			public string middleName { get; set; }
			public string birthdate { get; set; }
			public string gender { get; set; }
		}

		public class PatientRequestMessage : RequestMessage
		{
			public string patientId { get; set; }
		}

		public class UpdatePatientRequestMessage : PatientRequestMessage
		{
			/// <summary>
			/// A public field rather than a property; Json.NET still serializes it because it is
			/// public.
			/// </summary>
			public DTXPatient patient;
			public string silent { get; set; }
		}

		public class Size2D
        {
            public int width { get; set; }
            public int height { get; set; }
        }

        public class PixelSpacing2D
        {
            public double row { get; set; }
            public double column { get; set; }
        }

        public class Image2D
        {
            public string id { get; set; }
            public PixelSpacing2D pixelSpacing { get; set; }
            public string modality { get; set; }
            public string acquisitionDateTime { get; set; }
            /// <summary>
            /// Tooth numbers as integers; null when the JSON omits the field.
            /// </summary>
            public int[] toothNumbers { get; set; }
            public string URL { get; set; }
            public string previewURL { get; set; }
        }

        /// <summary>
        /// Declares its own patientId instead of deriving from PatientRequestMessage, so the two
        /// types share only RequestMessage.
        /// </summary>
        public class ImageRequestMessage : RequestMessage
        {
            public string patientId { get; set; }
            public string dataId { get; set; }
        }

        public class ImageResponseMessage : ResponseMessage
        {
            public Image2D[] images { get; set; }
        }

        public class ImageResponse
        {
            public Header header { get; set; }
            public ImageResponseMessage message { get; set; }
        }

		public class CTData
		{
			public string id { get; set; }
			public string acquisitionDateTime { get; set; }
			public int[] toothNumbers { get; set; }
			public string previewURL { get; set; }
		}

		/// <summary>
		/// Scan records live under scans, the same JSON name ThreeDeeSurfacesResponseMessage uses,
		/// but with a different element type.
		/// </summary>
		public class CTDataResponseMessage : ResponseMessage
        {
            public CTData[] scans { get; set; }
        }

        public class CTDataResponse
        {
            public Header header { get; set; }
            public CTDataResponseMessage message { get; set; }
        }

		public class ThreeDeeSurface
		{
			public string id { get; set; }
			public string acquisitionDateTime { get; set; }
			public string type { get; set; }
			public int[] toothNumbers { get; set; }			
			public string previewURL { get; set; }
		}

		public class ThreeDeeSurfacesResponseMessage : ResponseMessage
		{
			public ThreeDeeSurface[] scans { get; set; }
		}

		public class ThreeDeeSurfaceResponse
		{
			public Header header { get; set; }
			public ThreeDeeSurfacesResponseMessage message { get; set; }
		}

		#endregion
	}
}
