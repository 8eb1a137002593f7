/*
 * Decides whether the running agent needs an update. It downloads an INI-style Version.txt from a
 * base URL and compares the assembly version with the file's Minimum or Current entry. The base
 * URL arrives as base64 text with an RSA signature, and VerifyAndDecodeUrl checks that signature
 * before decoding, returning an empty string on failure. The minimum check treats unavailable
 * version data as "no update", while the current check throws.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Agent.Common.Models;

namespace Agent.Common
{
    public static class AutoUpdate
    {
        public static string CoreVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string VerifyAndDecodeUrl(AutoUpdateUrl url)
        {
            // The signature covers the UTF-8 bytes of the still-encoded base64 text, not the
            // decoded URL, so the signer must sign the encoded form.
            if (!VerifySignature(url.BaseUrl, url.Signature))
            {
                MessageBroker.Logger.LogWarning("Unable to verify auto update url with signature!");
                return string.Empty;
            }

            return DecodeBase64(url.BaseUrl);
        }

        public static bool PerformMinimumAutoUpdateCheck(string baseUrl)
        {
            // Null means the download or the INI parse failed; this check reports that as "no
            // update needed".
            var iniData = GetVersionData(baseUrl);
            if (iniData == null)
                return false;

            // Any unreadable version value also yields false here, so malformed data never
            // triggers an update.
            if (!IsOlderThanMinimum(iniData, CoreVersion))
            {
                MessageBroker.Logger.LogInfo("Agent is not older than minimum version.");

                return false;
            }

            MessageBroker.Logger.LogInfo("Agent is older than minimum version. Beginning update process.");
            return true;
        }

        public static bool PerformCurrentAutoUpdateCheck(string baseUrl)
        {
            var iniData = GetVersionData(baseUrl);
            // Unlike the minimum check, missing data is an error here. An unparsable version still
            // returns false.
            if (iniData == null)
                throw new Exception("Could not retrieve version data.");

            if (!IsOlderThanCurrent(iniData, CoreVersion))
            {
                MessageBroker.Logger.LogInfo("Agent is not older than current version.");

                return false;
            }

            MessageBroker.Logger.LogInfo("Agent is older than current version. Beginning update process.");
            return true;
        }

        private static IniData GetVersionData(string baseUrl)
        {
            IniData iniData = null;
            using (var webClient = new WebClient())
            {
                try
                {
                    // The file name is appended with its own slash, so a base URL ending in "/"
                    // produces "//Version.txt".
                    var versionData = webClient.DownloadString(baseUrl + "/Version.txt");
                    var iniDataParser = new IniDataParser();
                    // A usable file needs a [Version] section with Minimum and Current keys.
                    iniData = iniDataParser.Parse(versionData);
                }
                catch (Exception e)
                {
                    MessageBroker.Logger.LogError("Unable to download and parse version information from url:" + baseUrl);
                    MessageBroker.Logger.LogError(e);
                }
            }

            return iniData;
        }

        private static bool IsOlderThanMinimum(IniData iniData, string appVersionString)
        {
            var isOlder = false;
            try
            {
                var appVersion = new Version(appVersionString);
                // A missing section, a missing key or text that Version cannot parse lands in the
                // catch, and the method returns false.
                var minimumVersion = new Version(iniData["Version"]["Minimum"]);

                MessageBroker.Logger.LogInfo($"Comparing application versions. Runtime: {appVersion} Minimum: {minimumVersion}");

                isOlder = appVersion < minimumVersion;
            }
            catch (Exception e)
            {
                MessageBroker.Logger.LogError("Could not read minimum version or application version.");
                MessageBroker.Logger.LogError(e);
            }

            return isOlder;
        }

        private static bool IsOlderThanCurrent(IniData iniData, string appVersionString)
        {
            var isOlder = false;
            try
            {
                var appVersion = new Version(appVersionString);
                // The same failure rules as the minimum comparison apply, but the Current key is
                // read.
                var currentVersion = new Version(iniData["Version"]["Current"]);

                MessageBroker.Logger.LogInfo($"Comparing application versions. Runtime: {appVersion} Current: {currentVersion}");

                isOlder = appVersion < currentVersion;
            }
            catch (Exception e)
            {
                MessageBroker.Logger.LogError("Could not read current version or application version.");
                MessageBroker.Logger.LogError(e);
            }

            return isOlder;
        }

        private static bool VerifySignature(string data, string signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Only modulus and exponent are loaded, so this key object can verify signatures
                // but not create them.
                rsa.FromXmlString("<RSAKeyValue><Modulus>rXypbGafupSTcltOgekhCFO+dMvMj4wqtunOZt4BozPcYycXFPXpQcd28+n3XN6qckd60/B5S2qF6BcQsC8bUh7YmQ2ChYBr2iUgnZyTuRpx7Htti18pPpFW+RoyInrn2ev7yDo7K4yG00p8LwPOPCaFPw7pLofYeswIWhmgkto5Qpruz/JXkIMA+KMcD405Eg7M4324wB084vgHNl43R1HU0RC6qv8qXvwUzmqjTBu8nT1lHADfr1S74QBbIGYMcHXZ+c8qoKL5vrIpVED8lwYfdgeP6DLaIdLboH4KsWGzSN9ex7y9syeh892/w/0q9WyW5ddLZGE7hHUlI8/icQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                var dataBytes = Encoding.UTF8.GetBytes(data);

                // Uses SHA-256 with the PKCS#1 v1.5 padding of RSACryptoServiceProvider. Signature
                // text that is not valid base64 throws FormatException, which is not caught here.
                return rsa.VerifyData(dataBytes, "SHA256", Convert.FromBase64String(signature));
            }
        }

        private static string DecodeBase64(string encoded)
        {
            var bytes = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
