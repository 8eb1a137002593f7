/*
 * Holds the organization, location and source values that must be stamped into an Image Verify
 * submit body. ForImaging and ForDesktop are the only ways to create one and each throws
 * InvalidOperationException when a required id is missing; ApplyTo then writes the values into a
 * JSON request and returns the new text.
 */
namespace GalneZo.Common.ImageVerify
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using GalneZo.Common.DataAccess;

    public sealed class ImageVerifyAttribution
    {
        private const string MissingCloudOrganizationMessage =
            "Image Verify org_id is required for cloud submissions.";
        private const string MissingCloudLocationMessage =
            "Image Verify location_id is required for cloud submissions.";
        private const string MissingDesktopSerialMessage =
            "Image Verify location_id (DTX serial number) is required for desktop submissions.";

        private ImageVerifyAttribution(string organizationId, string locationId, string source)
        {
            OrganizationId = organizationId;
            LocationId = locationId;
            Source = source;
        }

        private string OrganizationId { get; }
        private string LocationId { get; }
        private string Source { get; }

        /// <summary>
        /// The organization id comes from ResolveOrganizationId and the location id from
        /// ExternalLocation; both must be non-blank.
        /// </summary>
        public static ImageVerifyAttribution ForImaging(string externalOrganizationId,
            int? organizationId, long? locationId)
        {
            string resolvedOrganizationId = ResolveOrganizationId(externalOrganizationId, organizationId);
            if (string.IsNullOrWhiteSpace(resolvedOrganizationId))
                throw new InvalidOperationException(MissingCloudOrganizationMessage);

            string externalLocationId = locationId.HasValue
                ? ExternalLocation.GetExternalId(locationId.Value)
                : null;
            if (string.IsNullOrWhiteSpace(externalLocationId))
                throw new InvalidOperationException(MissingCloudLocationMessage);

            return new ImageVerifyAttribution(resolvedOrganizationId, externalLocationId, "ascend");
        }

        public static ImageVerifyAttribution ForDesktop(string serialNumber)
        {
            if (!HasConfiguredDesktopSerial(serialNumber))
                throw new InvalidOperationException(MissingDesktopSerialMessage);

            // Desktop attribution carries no organization, so ApplyTo removes any org_id from the
            // body.
            return new ImageVerifyAttribution(null, serialNumber.Trim(), "dentrix");
        }

        public static bool HasConfiguredDesktopSerial(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                return false;

            // After trimming, '-1' counts as not configured, the same as blank; ' 123 ' is
            // accepted and ForDesktop stores it as '123'.
            return !string.Equals(serialNumber.Trim(), "-1", StringComparison.Ordinal);
        }

        public string ApplyTo(string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson))
                throw new ArgumentException("Request body is required.", nameof(requestJson));

            // JsonNode.Parse throws on malformed text, and a body like an array or the literal
            // null fails the JsonObject test.
            JsonNode node = JsonNode.Parse(requestJson);
            if (!(node is JsonObject jsonObject))
                throw new InvalidOperationException("Image Verify submit body must be a JSON object.");

            // Existing org_id, location_id and source keys are overwritten, and org_id is dropped
            // when this instance has none.
            if (string.IsNullOrWhiteSpace(OrganizationId))
                jsonObject.Remove("org_id");
            else
                jsonObject["org_id"] = OrganizationId;
            jsonObject["location_id"] = LocationId;
            jsonObject["source"] = Source;
            return jsonObject.ToJsonString();
        }

        private static string ResolveOrganizationId(string externalOrganizationId, int? organizationId)
        {
            // A non-blank external id wins; otherwise the internal organization id is looked up,
            // and a missing one gives null.
            if (!string.IsNullOrWhiteSpace(externalOrganizationId))
                return externalOrganizationId;

            if (!organizationId.HasValue)
                return null;

            return ExternalOrganization.GetExternalId(organizationId.Value);
        }
    }
}
