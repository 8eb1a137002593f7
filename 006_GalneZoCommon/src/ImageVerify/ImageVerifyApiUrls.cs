/*
 * Builds Image Verify endpoint URLs from a configured base, adding an extra proxy path when the
 * base names the clinical gateway.
 */
namespace GalneZo.Common.ImageVerify
{
    using System;

    public static class ImageVerifyApiUrls
    {
        public static string BuildSubmitUrl(string baseUrl)
        {
            string normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
            return normalizedBaseUrl + GetProxyPathSegment(normalizedBaseUrl) + "/v2/analysis/async";
        }

        public static string BuildGetResultUrl(string baseUrl, string analysisId)
        {
            string normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
            // The analysis id is escaped so characters like '/' or '?' stay inside one path
            // segment; a null id leaves the segment empty.
            string escapedAnalysisId = Uri.EscapeDataString(analysisId ?? "");
            return normalizedBaseUrl + GetProxyPathSegment(normalizedBaseUrl) + "/v2/analysis/" + escapedAnalysisId + "?overlay_image=false&tooth_parts=true";
        }

        private static string GetProxyPathSegment(string baseUrl)
        {
            return (baseUrl ?? "").IndexOf("clinical-gateway", StringComparison.OrdinalIgnoreCase) >= 0
                ? "/image-review-proxy"
                : "";
        }

        private static string NormalizeBaseUrl(string baseUrl)
        {
            // Strips trailing slashes so 'base/' and 'base' both join to '/v2/...' with one slash;
            // null becomes empty.
            return (baseUrl ?? "").TrimEnd('/');
        }
    }
}
