using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using PatientPageData = GalneZo.Common.Models.PatientPageData;

namespace GalneZo.AspNet;

/// <summary>
///     Provides server-side logic for retrieving and managing patient, provider, and organizational data for use in
///     page models.
/// </summary>
/// <remarks>ParentPageModel centralizes data access and session management for application pages, encapsulating
///     logic for retrieving internal patient records, page data, patient and provider lists, and session setup.
///     Methods are designed to be called from derived page models or page handlers. All data access methods use
///     session variables to determine the current organization, and support both external and internal ID systems as
///     configured by the application's deployment settings. JSON-friendly data models are returned for use in client
///     scripting.</remarks>
public class ParentPageModel : PageModel
{
    /// <summary>
    ///     Gets or sets the deployment mode used by the application.
    /// </summary>
    public static DeployMode DeployMode { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether external authentication is enabled for the application.
    /// </summary>
    private static bool IsUsingExternalAuth { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether external identifiers are used instead of internal ones.
    /// </summary>
    private static bool IsUsingExternalIds { get; set; }

    /// <summary>
    ///     Gets or sets the country code associated with the current context.
    /// </summary>
    private static string CountryCode { get; set; }

    /// <summary>
    ///     Gets or sets the brand name associated with the current context.
    /// </summary>
    private static string Brand { get; set; }

    /// <summary>
    /// Set only through Initialize. GetPageData copies these two values to the page data only when
    /// they are non-blank or non-null.
    /// </summary>
    private static string SmartImageSerialNumber { get; set; }
    private static bool? EnableImageVerify { get; set; }

    /// <summary>
    ///     Initializes a new instance of the ParentPageModel class using the specified logger, configuration, and session
    ///     variables.
    /// </summary>
    /// <param name="logger">The logger instance used to record diagnostic and operational messages for this page model. Cannot be null.</param>
    /// <param name="configuration">The application configuration settings to be used by the page model. Cannot be null.</param>
    /// <param name="sessionVariables">The session variables associated with the current user session. Cannot be null.</param>
    protected ParentPageModel(ILogger<ParentPageModel> logger, IConfiguration configuration,
        SessionVariables sessionVariables)
    {
        // Logger, Configuration and SessionVariables are per instance, while the deploy settings
        // are static and shared by every page model.
        Logger = logger;
        Configuration = configuration;
        SessionVariables = sessionVariables;
    }

    /// <summary>
    ///     Gets the logger used to record diagnostic and operational messages for this instance.
    /// </summary>
    protected readonly ILogger<ParentPageModel> Logger;

    /// <summary>
    ///     Gets the application configuration settings used to configure runtime behavior.
    /// </summary>
    protected readonly IConfiguration Configuration;

    /// <summary>
    ///     Gets the collection of variables that are scoped to the current session and persist data between requests.
    /// </summary>
    protected readonly SessionVariables SessionVariables;

    /// <summary>
    ///     Sets up necessary information on the page model.
    /// </summary>
    /// <param name="deployMode">Deploy mode for the page model.</param>
    /// <param name="isUsingExternalAuth">Value indicating if external authentication is enabled.</param>
    /// <param name="isUsingExternalIds">Value indicating if external ids are required.</param>
    /// <param name="countryCode">Country code for the page model.</param>
    /// <param name="brand">Brand name for the page model.</param>
    /// <param name="smartImageSerialNumber">
    ///     Value indicating the smart image serial number, which supersedes physical toothbrush serial number.
    /// </param>
    /// <param name="enableImageVerify">Value indicating if image verify should be enabled.</param>
    public static void Initialize(DeployMode deployMode, bool isUsingExternalAuth, bool isUsingExternalIds,
        string countryCode,
        string brand, string smartImageSerialNumber, bool? enableImageVerify)
    {
        // Static state shared by all requests. Call this once at startup before any handler runs;
        // handlers read these values without locking.
        DeployMode = deployMode;
        IsUsingExternalAuth = isUsingExternalAuth;
        IsUsingExternalIds = isUsingExternalIds;
        CountryCode = countryCode;
        Brand = brand;
        SmartImageSerialNumber = smartImageSerialNumber;
        EnableImageVerify = enableImageVerify;
    }

    /// <summary>
    ///     Handles the default HTTP POST action and returns a NotFound result.
    /// </summary>
    /// <remarks>ParentPageModel is meant to be inherited.</remarks>
    /// <returns>An IActionResult that represents the HTTP 404 Not Found response.</returns>
    public IActionResult OnPost()
    {
        // The bare POST handler always returns 404, so only named handlers such as
        // OnPostGetPatientData do any work.
        return new NotFoundResult();
    }

    /// <summary>
    ///     Handles HTTP POST requests to retrieve internal patient data by patient ID.
    /// </summary>
    /// <param name="patientId">The internal ID of the patient whose data is to be retrieved.</param>
    /// <returns>A <see cref="JsonResult"/> containing the patient's page data if found.</returns>
    protected IActionResult OnPostGetInternalPatientData(long patientId)
    {
        Logger.LogDebug("GetInternalPatientData called.");

        // Handlers refuse to run before OnPostSetPageData has stored an organization in the
        // session.
        if (!SessionVariables.OrganizationId.HasValue) throw new NullReferenceException();

        // Cross-organization access returns a null JSON body rather than an error status, so the
        // client cannot tell "forbidden" from "not found".
        if (Patient.GetOrganizationIdForPatient(patientId) != SessionVariables.OrganizationId)
        {
            Logger.LogWarning(
                $"Session does not have permission to view patient. OnlineUserId: {SessionVariables.OnlineUserId} PatientId: {patientId}");
            return new JsonResult(null);
        }

        return new JsonResult(new PatientPageData(patientId, IsUsingExternalIds)
        {
            PrimaryProviderId = GetPrimaryProviderId(SessionVariables.OrganizationId.Value)
        });
    }

    /// <summary>
    ///     Handles an HTTP POST request to retrieve page data based on the specified parameters.
    /// </summary>
    /// <param name="methodParams">Parameters specifying the criteria for retrieving page data. Cannot be null.</param>
    /// <returns>A JSON result containing the requested page data.</returns>
    protected IActionResult OnPostGetPageData(GetPageDataParams methodParams)
    {
        Logger.LogDebug("GetPageData called.");
        return new JsonResult(GetPageData(methodParams));
    }

    /// <summary>
    ///     Handles the HTTP POST request to retrieve patient data based on the supplied patient ID.
    /// </summary>
    /// <remarks>The method requires the session to be associated with a valid organization. If the
    ///     organization is not set, an exception is thrown.</remarks>
    /// <param name="patientId">The identifier of the patient for whom to retrieve data. Must be a valid patient ID associated with the current
    ///     organization.</param>
    /// <returns>A JsonResult containing the patient data if found; otherwise, a JsonResult containing null if the patient does
    ///     not exist.</returns>
    protected IActionResult OnPostGetPatientData(string patientId)
    {
        Logger.LogDebug("GetPatientData called.");

        if (!SessionVariables.OrganizationId.HasValue) throw new NullReferenceException();

        // Throws FormatException on non-numeric input when internal IDs are in use. -1 is the "not
        // found" value from the external lookup.
        long patientInternalId = GetInternalPatientId(patientId);

        if (patientInternalId == -1)
        {
            return new JsonResult(null);
        }

        if (Patient.GetOrganizationIdForPatient(patientInternalId) != SessionVariables.OrganizationId)
        {
            Logger.LogWarning(
                $"Session does not have permission to view patient. OnlineUserId: {SessionVariables.OnlineUserId} PatientId: {patientId}");
            return new JsonResult(null);
        }

        return new JsonResult(new PatientPageData(patientInternalId, IsUsingExternalIds)
        {
            PrimaryProviderId = GetPrimaryProviderId(SessionVariables.OrganizationId.Value)
        });
    }

    /// <summary>
    ///     Returns patient data matching the specified first and last name for the current organization.
    /// </summary>
    /// <param name="methodParams">The parameters used to identify patients, including first and last name.</param>
    /// <returns>A JSON result containing a collection of patient data objects that match the specified names for the
    ///     current organization. The result will be empty if no matching patients are found.</returns>
    protected IActionResult OnPostGetPatientsByFirstLast(GetPatientsByFirstLastParams methodParams)
    {
        Logger.LogDebug("GetPatientsByFirstLast called.");

        if (!SessionVariables.OrganizationId.HasValue) throw new NullReferenceException();

        // The primary provider is looked up once per organization and copied to every result,
        // because all results share the same organization.
        PatientPageData[] patients = Patient.GetPatientsForOrganizationByFirstLast(SessionVariables.OrganizationId!.Value,
                methodParams.FirstName!, methodParams.LastName!)
            .ToArray()
            .Select(id => new PatientPageData(id, IsUsingExternalIds))
            .ToArray();

        // Add primary provider
        string primaryProviderId = GetPrimaryProviderId(SessionVariables.OrganizationId.Value);

        foreach (PatientPageData patientPageData in patients)
        {
            patientPageData.PrimaryProviderId = primaryProviderId;
        }

        return new JsonResult(patients);
    }

    /// <summary>
    ///     Returns all patients associated with the current organization that match the specified search query.
    /// </summary>
    /// <param name="query">The search string used to filter patients. This can include the last name, or a combination of patient's name and
    ///     date of birth. The search is case-insensitive and may match partial names.</param>
    /// <returns>An IActionResult containing a collection of patient data objects that match the search query and are associated
    ///     with the current organization. The result is returned as JSON.</returns>
    protected IActionResult OnPostGetPatientsByQuery(string query)
    {
        Logger.LogDebug("GetPatientsByQuery called.");

        if (!SessionVariables.OrganizationId.HasValue) throw new NullReferenceException();

        PatientPageData[] patients = Patient.GetPatientsForOrganizationByQuery(SessionVariables.OrganizationId.Value, query)
            .ToArray()
            .Select(id => new PatientPageData(id, IsUsingExternalIds))
            .ToArray();

        // Add primary provider
        string primaryProviderId = GetPrimaryProviderId(SessionVariables.OrganizationId.Value);

        foreach (PatientPageData patientPageData in patients)
        {
            patientPageData.PrimaryProviderId = primaryProviderId;
        }

        return new JsonResult(patients);
    }

    /// <summary>
    ///     Retrieves a collection of provider data associated with the current organization.
    /// </summary>
    /// <remarks>The returned JSON result contains all providers for the organization associated with the
    ///     current session. If no providers are found, the result will contain an empty array.</remarks>
    /// <returns>A JsonResult containing an array of ProviderPageData objects for the current organization. Each provider is
    ///     represented with its identifier and related details.</returns>
    protected IActionResult OnPostGetProviders()
    {
        Logger.LogDebug("GetProviders called.");

        if (!SessionVariables.OrganizationId.HasValue) throw new NullReferenceException();

        // Provider IDs are converted to external form per entry whenever external IDs are enabled.
        return new JsonResult(Provider.GetAllProvidersForOrganization(SessionVariables.OrganizationId!.Value)
            .ToArray()
            .Select(id => new ProviderPageData(id, IsUsingExternalIds))
            .ToArray());
    }

    /// <summary>
    ///     Sets initial page data including org info, user info, and session variables, then returns parent data to the
    ///     client side script.
    /// </summary>
    /// <returns>A JsonResult containing the page data with onlineUserId and countryCode.</returns>
    protected IActionResult OnPostSetPageData()
    {
        Logger.LogDebug("SetPageData called.");

        // "0" means no patient, so GetPageData skips the patient permission check that would
        // otherwise run before the session is set.
        PageData pageData = GetPageData(new GetPageDataParams { PatientId = "0" });
        // The session always holds internal IDs. External IDs coming back from the page data are
        // converted here, and internal ones are parsed, which throws on non-numeric values.
        if (IsUsingExternalIds)
        {
            SessionVariables.OrganizationId =
                ExternalOrganization.GetInternalId(pageData.Organization.OrganizationId);
            SessionVariables.LocationId = ExternalLocation.GetInternalId(pageData.Location.LocationId);
            SessionVariables.OnlineUserId = ExternalOnlineUser.GetInternalId(pageData.OnlineUser.OnlineUserId);
        }
        else
        {
            SessionVariables.OrganizationId = int.Parse(pageData.Organization.OrganizationId);
            SessionVariables.LocationId = long.Parse(pageData.Location.LocationId);
            SessionVariables.OnlineUserId = long.Parse(pageData.OnlineUser.OnlineUserId);
        }

        SessionVariables.Timezone = pageData.Location.Timezone;

        // The version is assumed non-null here through the "!" operator, unlike GetPageData, which
        // falls back to "UnknownVersion".
        Version? version = Assembly.GetExecutingAssembly().GetName().Version;

        bool isQuaroroVision = BasePageModel.IsQuaroroVision(Brand);

        return new JsonResult(new ParentData
        {
            OnlineUserId = pageData.OnlineUser.OnlineUserId,
            CountryCode = CountryCode,
            Udi = isQuaroroVision
                ? $"(01)00864058000395(10)1.{version!.Major.ToString()}.{version!.Minor.ToString()}"
                : $"(01)00864058000302(10)1.{version!.Major.ToString()}.{version!.Minor.ToString()}",
            Brand = Brand
        });
    }

    /// <summary>
    ///     Gets the internal identifier for a patient based on the provided patient ID.
    /// </summary>
    /// <remarks>If the application is configured to use internal identifiers, the provided patient ID is
    ///     parsed and returned directly. Otherwise, the method attempts to resolve the internal ID using the external
    ///     patient ID via the patient data access layer.</remarks>
    /// <param name="patientId">The patient ID to resolve. The format of this value depends on whether internal or external IDs are used.</param>
    /// <returns>The internal identifier corresponding to the specified patient ID. Returns -1 if the patient does not exist.</returns>
    private long GetInternalPatientId(string patientId)
    {
        Logger.LogDebug("GetInternalPatientId called.");

        if (!IsUsingExternalIds) return long.Parse(patientId);

        return ExternalPatient.GetInternalId(patientId);
    }

    /// <summary>
    ///     Retrieves the patient page data based on the specified method parameters, applying organization and deploy mode
    ///     constraints.
    /// </summary>
    /// <remarks>External authentication and deploy mode are validated before retrieving the page data.
    ///     The returned data includes organization, location, and user information. The patient element will only be
    ///     included if the specified patient id is within the organization specified by the passed in session variables.
    ///     The timezone is set based on deploy mode and configuration.</remarks>
    /// <param name="methodParams">Parameters specifying the patient and page data to retrieve. Cannot be null.</param>
    /// <returns>A PageData object containing the requested patient and organizational information. If the requested patient is
    ///     not found or is not within the organization specified by the passed in session variables, the Patient property
    ///     will be null.</returns>
    /// <exception cref="Exception">Thrown if external authentication is enabled when calling this method.</exception>
    private PageData GetPageData(GetPageDataParams methodParams)
    {
        // This parent implementation serves only non-external-auth deployments. With external auth
        // enabled it throws.
        if (IsUsingExternalAuth) throw new Exception("Parent GetPageData called with external auth enabled!");

        // Sample deploys read from organization 1000 and all others from organization 0. If that
        // organization is absent, the first existing organization is used instead.
        int patientInformationSampleOrgId =
            DeployMode.Equals(DeployMode.Sample) ? 1000 : 0;

        if (!Common.DataAccess.Organization.DoesOrganizationExist(patientInformationSampleOrgId))
        {
            Logger.LogWarning(
                $"Sample or Desktop/Offline organization did not exist. Org ID: {patientInformationSampleOrgId}");
            patientInformationSampleOrgId = Common.DataAccess.Organization.GetFirstOrganization();
        }

        PageData pageData = new()
        {
            Organization =
                new OrganizationPageData(patientInformationSampleOrgId, IsUsingExternalIds),
            Location =
                new LocationPageData(
                    Common.DataAccess.Location.GetFirstLocation(patientInformationSampleOrgId),
                    IsUsingExternalIds),
            OnlineUser =
                new OnlineUserPageData(
                    Common.DataAccess.OnlineUser.GetFirstOnlineUser(patientInformationSampleOrgId),
                    IsUsingExternalIds)
        };

        // Only the Cloud and Desktop modes take the timezone from configuration. In any other
        // mode, Location.Timezone is whatever LocationPageData set.
        switch (DeployMode)
        {
            case DeployMode.Imaging:
            case DeployMode.Desktop:
                pageData.Location.Timezone = Configuration.GetValue<string>("Timezone");
                break;
        }

        // A pre-resolved InternalPatientId skips the external ID lookup.
        if (!methodParams.PatientId.Equals("0"))
        {
            long internalPatientId = methodParams.InternalPatientId ?? GetInternalPatientId(methodParams.PatientId);
            // The check is against the session organization, but the primary provider below comes
            // from the sample organization. When the two differ, the patient is silently left
            // null.
            if (Patient.GetOrganizationIdForPatient(internalPatientId) != SessionVariables.OrganizationId)
            {
                Logger.LogWarning(
                    $"Session does not have permission to view patient. OnlineUserId: {pageData.OnlineUser.OnlineUserId} PatientId: {methodParams.PatientId}");
            }
            else
            {
                pageData.Patient = new PatientPageData(internalPatientId, IsUsingExternalIds)
                {
                    PrimaryProviderId = GetPrimaryProviderId(patientInformationSampleOrgId)
                };
            }
        }

        Version? version = Assembly.GetExecutingAssembly().GetName().Version;
        // Unlike the SetPageData UDI, this uses the full four-part version and always the 0302
        // prefix, whatever the brand.
        pageData.Version = version != null ? $"(01)00864058000302(10){version}" : "UnknownVersion";

        if (!string.IsNullOrWhiteSpace(SmartImageSerialNumber))
        {
            pageData.SmartImageSerialNumber = SmartImageSerialNumber;
        }

        if (EnableImageVerify.HasValue)
        {
            pageData.EnableImageVerify = EnableImageVerify.Value;
        }

        return pageData;
    }

    /// <summary>
    ///     Returns the identifier of the primary provider for the specified organization. Return type is string since this
    /// value
    ///     needs to go to the front-end.
    /// </summary>
    /// <param name="organizationId">
    ///     Organization ID for which the primary provider information is obtained.
    /// </param>
    /// <returns>The identifier of the primary provider for the organization.</returns>
    private string GetPrimaryProviderId(int organizationId)
    {
        // The organization's first provider is treated as its primary provider.
        long primaryProvider = Provider.GetFirstProvider(organizationId);
        // Returned as a string so internal numbers and external IDs reach the client in one form.
        // InvariantCulture keeps digits free of locale formatting.
        return !IsUsingExternalIds
            ? primaryProvider.ToString(CultureInfo.InvariantCulture)
            : ExternalProvider.GetExternalId(primaryProvider);
    }
}
