/*
 * Exposes the acquire-setup page's POST handlers by redeclaring each inherited handler with `new`
 * and forwarding the bound argument unchanged to the `BasePageModel` method of the same name. No
 * state is kept here, and no handler adds a check, a transform or a side effect of its own. Every
 * result comes from the base class. Arguments are bound from the JSON request body where
 * `[FromBody]` is present. Handlers without parameters read nothing from the body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using GalneZo.AspNet.MethodParams;
using GalneZo.AspNet;
using GalneZo.Common.Models;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace GalneZo.Core.Pages
{
    public class AcquireSetupModel : BasePageModel
    {
        /// <summary>
        /// Hands the logger, configuration and session variables straight to the base constructor.
        /// Nothing is stored on this class, so any request state the handlers use lives in the base
        /// class and the injected `SessionVariables`.
        /// </summary>
        public AcquireSetupModel(ILogger<AcquireSetupModel> logger, IConfiguration configuration, SessionVariables sessionVariables) : base(logger, configuration, sessionVariables)
        {
        }

        #region Post Methods

        public new IActionResult OnPostAddCustomTemplateToDatabase([FromBody] AddCustomTemplateToDatabaseParams methodParams)
        {
            return base.OnPostAddCustomTemplateToDatabase(methodParams);
        }

        public new IActionResult OnPostAddCustomTemplateOrderToDatabase([FromBody] AddCustomTemplateOrderToDatabaseParams methodParams)
        {
            return base.OnPostAddCustomTemplateOrderToDatabase(methodParams);
        }

        public new IActionResult OnPostAddExamToDatabase([FromBody] AddExamToDatabaseParams methodParams)
        {
            return base.OnPostAddExamToDatabase(methodParams);
        }

        public new IActionResult OnPostAddFavoriteProceduresToDatabase([FromBody] AddFavoriteProceduresToDatabaseParams methodParams)
        {
            return base.OnPostAddFavoriteProceduresToDatabase(methodParams);
        }

        public new IActionResult OnPostAddFavoriteProcedureToDatabase([FromBody] AddFavoriteProcedureToDatabaseParams methodParams)
        {
            return base.OnPostAddFavoriteProcedureToDatabase(methodParams);
        }

        public new IActionResult OnPostAddSingleImageToDatabase([FromBody] AddSingleImageToDatabaseParams methodParams)
        {
            return base.OnPostAddSingleImageToDatabase(methodParams);
        }

        public new IActionResult OnPostAddTemplateImageToDatabase([FromBody] AddTemplateImageToDatabaseParams methodParams)
        {
            return base.OnPostAddTemplateImageToDatabase(methodParams);
        }

        /// <summary>
        /// The body must be a bare JSON number such as `42`, not an object, because the parameter
        /// is a primitive `long` bound with `[FromBody]`.
        /// </summary>
        public new IActionResult OnPostDeleteCustomTemplateOrderFromDatabase([FromBody] long customTemplateOrderId)
        {
            return base.OnPostDeleteCustomTemplateOrderFromDatabase(customTemplateOrderId);
        }

        /// <summary>
        /// Like the custom-template-order delete, the body is a bare JSON number naming the row to
        /// remove.
        /// </summary>
        public new IActionResult OnPostDeleteFavoriteProcedureFromDatabase([FromBody] long favoriteProcedureId)
        {
            return base.OnPostDeleteFavoriteProcedureFromDatabase(favoriteProcedureId);
        }

        /// <summary>
        /// Takes no body and no parameters, so whatever it returns depends only on base-class and
        /// session state.
        /// </summary>
        public new IActionResult OnPostGetAllCustomTemplates()
        {
            return base.OnPostGetAllCustomTemplates();
        }

        public new IActionResult OnPostGetAllFeatureFlags()
        {
            return base.OnPostGetAllFeatureFlags();
        }

        public new IActionResult OnPostGetAllSettings()
        {
            return base.OnPostGetAllSettings();
        }

        /// <summary>
        /// With `[FromBody] string`, the body must itself be a JSON string literal. The settings
        /// object therefore arrives as quoted, escaped text, e.g. `"{\"a\":1}"`, and it is passed
        /// on as raw text without being parsed here.
        /// </summary>
        public new IActionResult OnPostSetLocationSettings([FromBody] string settingsJson)
        {
            return base.OnPostSetLocationSettings(settingsJson);
        }

        public new IActionResult OnPostGetCustomTemplateOrders([FromBody] GetCustomTemplateOrdersParams methodParams)
        {
            return base.OnPostGetCustomTemplateOrders(methodParams);
        }

        public new IActionResult OnPostGetDatabaseRevision()
        {
            return base.OnPostGetDatabaseRevision();
        }

        public new IActionResult OnPostGetFavoriteProcedures()
        {
            return base.OnPostGetFavoriteProcedures();
        }

        public new IActionResult OnPostGetFileUploadParameters([FromBody] GetFileUploadParametersParams methodParams)
        {
            return base.OnPostGetFileUploadParameters(methodParams);
        }

        /// <summary>
        /// Expects a JSON array of string ids, e.g. `["A1","B2"]`. The next handler takes numeric
        /// internal ids instead, so a client must pick the handler matching the kind of id it
        /// holds.
        /// </summary>
        public new IActionResult OnPostGetPatientsNonHiddenExamCount([FromBody] string[] patientIds)
        {
            return base.OnPostGetPatientsNonHiddenExamCount(patientIds);
        }

        /// <summary>
        /// Expects a JSON array of numbers, e.g. `[101,102]`. A string element makes model binding
        /// fail before the base method runs.
        /// </summary>
        public new IActionResult OnPostGetPatientsNonHiddenExamCountByInternalId([FromBody] long[] internalPatientIds)
        {
            return base.OnPostGetPatientsNonHiddenExamCountByInternalId(internalPatientIds);
        }

        public new IActionResult OnPostSetCustomTemplateIsHidden([FromBody] SetCustomTemplateIsHiddenParams methodParams)
        {
            return base.OnPostSetCustomTemplateIsHidden(methodParams);
        }

        public new IActionResult OnPostSetExamImageCustomFilterLevel([FromBody] SetExamImageCustomFilterLevelParams methodParams)
        {
            return base.OnPostSetExamImageCustomFilterLevel(methodParams);
        }

        public new IActionResult OnPostSetExamIsDeleted([FromBody] SetExamIsDeletedParams methodParams)
        {
            return base.OnPostSetExamIsDeleted(methodParams);
        }

        public new IActionResult OnPostSetImageIsDeleted([FromBody] SetImageIsDeletedParams methodParams)
        {
            return base.OnPostSetImageIsDeleted(methodParams);
        }

        public new IActionResult OnPostSetImageIsHidden([FromBody] SetImageIsHiddenParams methodParams)
        {
            return base.OnPostSetImageIsHidden(methodParams);
        }

        public new IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            return base.OnPostSetPageData(methodParams);
        }

        public new IActionResult OnPostUpdateCustomTemplate([FromBody] UpdateCustomTemplateParams methodParams)
        {
            return base.OnPostUpdateCustomTemplate(methodParams);
        }

        /// <summary>
        /// Binds the body directly to `PatientPageData` rather than to a dedicated parameter class,
        /// so the JSON shape must match that model.
        /// </summary>
        public new IActionResult OnPostUpdatePatient([FromBody] PatientPageData patientData)
        {
            return base.OnPostUpdatePatient(patientData);
        }

        /// <summary>
        /// Same pattern as the patient update: the body binds straight to `ProviderPageData`.
        /// </summary>
        public new IActionResult OnPostUpdateProvider([FromBody] ProviderPageData provider)
        {
            return base.OnPostUpdateProvider(provider);
        }

        public new IActionResult OnPostAddVolumeWorkupToDatabase([FromBody] AddVolumeWorkupToDatabaseParams methodParams)
        {
            return base.OnPostAddVolumeWorkupToDatabase(methodParams);
        }

        #endregion
    }
}
