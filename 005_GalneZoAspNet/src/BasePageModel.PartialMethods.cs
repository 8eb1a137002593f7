/*
 * Handles the page script's partial postbacks for patients, exams, exam images, custom templates,
 * favorite procedures, providers, volume workups and settings. Each OnPost handler takes an id or
 * a parameter object, checks that the session holds its organization and user ids, and checks that
 * each referenced record's organization id matches the session's; a failed check returns
 * ForbidResult. It then calls the static data-access classes and answers with JsonResult or
 * OkResult, and many writes that touch patient data also add an Audit row. SetPageData resolves
 * the organization, location, user and optional patient and stores their ids in SessionVariables,
 * which later handlers read. Image and thumbnail locations come from GetImageSrc and
 * GetThumbnailSrc: pre-signed S3 URLs when UsingAwsStorage is true, local handler paths otherwise.
 */
using System.Data.SqlTypes;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GalneZo.AspNet.MethodParams;
using GalneZo.AspNet.Middleware;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using GalneZo.Common.ImageVerify;
using GalneZo.Common.Models;
using GalneZo.Common.VideaLicense;
using Acquisition_Agent.Models;
using GalneZo.AspNet.Services.ImageVerify;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Filter = GalneZo.Common.DataAccess.Filter;

namespace GalneZo.AspNet;

/// <summary>
/// This class contains all of the methods called during partial postbacks. The name of each Postback methods
/// must correspond with the name of the method passed by the calling JavaScript file.
/// </summary>
public partial class BasePageModel
{
    #region Postback methods

    /// <summary>
    /// Writes an audit entry that the page script supplies. It checks the four session values
    /// itself instead of calling VerifySession, and throws NullReferenceException when any id is
    /// missing or the timezone is null or empty. A parse failure of Action or a failing insert is
    /// caught and logged, so the caller gets 200 OK even when no row was written.
    /// </summary>
    protected IActionResult OnPostAddAudit(AddAuditParams methodParams)
    {
        Logger.LogDebug("AddAudit called.");
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.LocationId.HasValue || !SessionVariables.OnlineUserId.HasValue || string.IsNullOrEmpty(SessionVariables.Timezone))
        {
            throw new NullReferenceException();
        }

        try
        {
            // Enum.Parse with this overload is case-sensitive and throws ArgumentException for a
            // name that is not an AuditAction member; the catch below logs that exception. A
            // numeric string such as "3" is also accepted by Enum.Parse.
            AuditAction auditAction = (AuditAction)Enum.Parse(typeof(AuditAction), methodParams.Action);
            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, methodParams.PatientId, auditAction, SessionVariables.Timezone, methodParams.Description);
        }
        catch (Exception e)
        {
            Logger.LogError($"Error adding audit: {e}");
        }

        return new OkResult();
    }

    /// <summary>
    /// Creates a custom template for the session's organization, location and user and returns the
    /// new id as JSON. An unknown Category name makes Enum.Parse throw before anything is written.
    /// </summary>
    protected IActionResult OnPostAddCustomTemplateToDatabase(AddCustomTemplateToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddCustomTemplateToDatabase called.");

        SessionVariables.VerifySession();

        ExamCategory examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

        // The ! operators rely on VerifySession having confirmed the session ids; if one were
        // null, Nullable.Value would throw InvalidOperationException here.
        long customtemplateId = CustomTemplate.AddCustomTemplate(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, examCategory,
            methodParams.Name, methodParams.ProcedureCode, methodParams.ProcedureOptions, methodParams.Template);
        
        return new JsonResult(customtemplateId);
    }

    /// <summary>
    /// Stores a named custom order either for one custom template or for a built-in Template value
    /// and returns the new order id. The nullable permission overload returns true for a null
    /// CustomTemplateId, so a request for a built-in template passes without a template id.
    /// </summary>
    protected IActionResult OnPostAddCustomTemplateOrderToDatabase(AddCustomTemplateOrderToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddCustomTemplateOrderToDatabase called.");

        SessionVariables.VerifySession();

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);

        long templateOrderId;
        // For Template.Custom the order belongs to a specific custom template, so that id must be
        // present; any other Template member goes to the overload that takes the enum value
        // instead of an id.
        if (template == Template.Custom)
        {
            if (!methodParams.CustomTemplateId.HasValue)
            {
                throw new NullReferenceException();
            }

            templateOrderId = CustomTemplateOrder.AddCustomTemplateOrder(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.CustomTemplateId.Value,
                methodParams.Name, methodParams.CustomOrder);
        }
        else
        {
            templateOrderId = CustomTemplateOrder.AddCustomTemplateOrder(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, template,
                methodParams.Name, methodParams.CustomOrder);
        }
        
        return new JsonResult(templateOrderId);
    }

    /// <summary>
    /// Creates an exam and records an ExamAdded audit entry, returning the new exam id. The enum
    /// names and the date are converted before the permission checks, so malformed input throws
    /// before any ownership lookup. The patient, the provider and, when one is given, the custom
    /// template must each belong to the session's organization; the first failing check returns 403
    /// and nothing is written.
    /// </summary>
    protected IActionResult OnPostAddExamToDatabase(AddExamToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddExamToDatabase called.");

        SessionVariables.VerifySession();

        ExamCategory examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);
        Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);
        // The client sends the exam date as an epoch-millisecond value, turned into a DateTime by
        // the ToDateTimeFromEpochMilliseconds extension.
        DateTime? examDate = methodParams.ExamDate.ToDateTimeFromEpochMilliseconds();

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (!CheckProviderPermission(methodParams.ProviderId))
        {
            return new ForbidResult();
        }

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        long examId = Exam.AddExam(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.ProviderId,
            methodParams.PatientId, examCategory, methodParams.ProcedureCode, methodParams.CustomTemplateId, template, methodParams.ExamName, examDate, SessionVariables.Timezone);

        // The audit row is tied to the patient, and its description carries the new exam id so the
        // entry can be matched to the exam later.
        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamAdded,
            SessionVariables.Timezone, $"Exam added. ExamID: {examId}");

        return new JsonResult(examId);
    }

    /// <summary>
    /// Links an AI analysis id to an exam image for one provider and returns 200 with no body.
    /// There is no VerifySession call; CheckExamImagePermission throws NullReferenceException when
    /// the session lacks an organization or user.
    /// </summary>
    protected IActionResult OnPostAddExamImageAIAnalysis(AddExamImageAIAnalysisParams methodParams)
    {
        Logger.LogDebug("AddExamImageAIAnalysis called.");


        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        // TryParse lets the error message name the rejected string. This generic overload is
        // case-sensitive and also accepts numeric strings.
        if (!Enum.TryParse<AIProvider>(methodParams.Provider, out var provider))
        {
            throw new ArgumentException("Invalid AI provider value: " + methodParams.Provider);
        }

        ExamImageAIAnalysis.AddExamImageAIAnalysis(methodParams.ImageId, provider, methodParams.AnalysisId);

        return new OkResult();
    }

    /// <summary>
    /// Inserts a custom filter level row for an image and returns its id. It calls the add method
    /// without looking for an existing row; OnPostSetExamImageCustomFilterLevel is the handler that
    /// updates an existing row instead.
    /// </summary>
    protected IActionResult OnPostAddExamImageCustomFilterLevel(AddExamImageCustomFilterLevelParams methodParams)
    {
        Logger.LogDebug("AddExamImageCustomFilterLevel called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        long examImageCustomFilterLevelId = ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value,
            methodParams.ExamImageId, methodParams.FilterLevel);

        return new JsonResult(examImageCustomFilterLevelId);
    }

    /// <summary>
    /// Adds a grade row for an image and returns its id. Unlike OnPostSetExamImageGrade, it does
    /// not look for an existing grade, gives the value "U" no special meaning, and writes no audit
    /// entry; an unknown grade name makes Enum.Parse throw.
    /// </summary>
    protected IActionResult OnPostAddExamImageGrade(AddExamImageGradeParams methodParams)
    {
        Logger.LogDebug("AddExamImageGrade called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        Grade grade = (Grade)Enum.Parse(typeof(Grade), methodParams.Grade);

        long examImageGradeId = ExamImageGrade.AddExamImageGrade(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.ExamImageId, grade, methodParams.Comment);

        return new JsonResult(examImageGradeId);
    }

    /// <summary>
    /// Adds a justification row for an image and returns its id, without checking for an existing
    /// justification and without an audit entry; OnPostSetExamImageJustification handles the add,
    /// update and delete cases.
    /// </summary>
    protected IActionResult OnPostAddExamImageJustification(AddExamImageJustificationParams methodParams)
    {
        Logger.LogDebug("AddExamImageJustification called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        long examImageJustificationId = ExamImageJustification.AddExamImageJustification(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.ExamImageId, 
            methodParams.Justification);

        return new JsonResult(examImageJustificationId);
    }

    /// <summary>
    /// Adds several favorite procedures from three parallel arrays and returns their new ids in the
    /// same order. Every custom template id is checked before any insert, so one foreign template
    /// id yields 403 with nothing written.
    /// </summary>
    protected IActionResult OnPostAddFavoriteProceduresToDatabase(AddFavoriteProceduresToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddFavoriteProceduresToDatabase called.");

        SessionVariables.VerifySession();

        if (methodParams.CustomTemplateIds.Any(t => !CheckCustomTemplatePermission(t)))
        {
            return new ForbidResult();
        }

        // The loop length comes from Names; ProcedureCodes and CustomTemplateIds are read with the
        // same index, so they must be at least as long, or an IndexOutOfRangeException is thrown
        // after the earlier rows have been inserted.
        var favoriteProcedureIds = new long[methodParams.Names.Length];
        for (int i = 0; i < favoriteProcedureIds.Length; i++)
        {
            favoriteProcedureIds[i] = FavoriteProcedure.AddFavoriteProcedure(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.Names[i],
                methodParams.ProcedureCodes[i], methodParams.CustomTemplateIds[i]);
        }

        return new JsonResult(favoriteProcedureIds);
    }
    
    /// <summary>
    /// Single-item form of the handler above: checks the template (a null id passes), inserts one
    /// favorite procedure and returns its id.
    /// </summary>
    protected IActionResult OnPostAddFavoriteProcedureToDatabase(AddFavoriteProcedureToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddFavoriteProcedureToDatabase called.");

        SessionVariables.VerifySession();

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        long favoriteProcedureId = FavoriteProcedure.AddFavoriteProcedure(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.Name,
            methodParams.ProcedureCode, methodParams.CustomTemplateId);
        
        return new JsonResult(favoriteProcedureId);
    }

    /// <summary>
    /// Creates a patient in the session's organization from the submitted fields and writes a
    /// PatientAdded audit entry, returning the new id. There is no ownership check, because the new
    /// record is placed in the session's own organization.
    /// </summary>
    protected IActionResult OnPostAddPatientToDatabase(AddPatientToDatabaseMethodParams methodParams)
    {
        Logger.LogDebug("AddPatientToDatabase called.");

        SessionVariables.VerifySession();

        // The date of birth arrives as an epoch-millisecond number and is converted before the
        // insert.
        DateTime dateOfBirth = methodParams.DateOfBirth.ToDateTimeFromEpochMilliseconds();
        long patientId = Patient.AddPatient(SessionVariables.OrganizationId!.Value, methodParams.FirstName, methodParams.MiddleName, methodParams.LastName, methodParams.PreferredName,
            methodParams.Title, methodParams.NameSuffix, methodParams.Gender, dateOfBirth);

        // LocationId and OnlineUserId are read with .Value; after VerifySession they are expected
        // to be set, and a null one would throw InvalidOperationException.
        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.PatientAdded, SessionVariables.Timezone,
            "Patient Added");

        return new JsonResult(patientId);
    }

    /// <summary>
    /// Records an image the client has uploaded and then applies any viewer settings sent with it,
    /// returning the new image id. Guid, enum names and date are parsed first, then patient and
    /// exam ownership are checked. The relative storage paths are rebuilt here from the guid and
    /// content types. OnPostGetFileUploadParameters builds its upload destinations with the same
    /// FileUploadMiddleware call, so the stored paths point at the uploaded files only when the
    /// client sends back that guid and the same content types.
    /// </summary>
    protected IActionResult OnPostAddSingleImageToDatabase(AddSingleImageToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddSingleImageToDatabase called.");

        SessionVariables.VerifySession();

        // Guid.Parse throws FormatException for a malformed guid string, before any permission
        // check or write.
        Guid imageGuid = Guid.Parse(methodParams.ImageGuid);
        ImageCategory imageCategory = (ImageCategory)Enum.Parse(typeof(ImageCategory), methodParams.Category);
        AcquisitionDevice acquisitionDevice = (AcquisitionDevice)Enum.Parse(typeof(AcquisitionDevice), methodParams.Device);
        Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
        Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);
        DateTime? acquisitionDate = methodParams.AcquisitionDate.ToDateTimeFromEpochMilliseconds();
        
        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        // The content types become the stored Format values for the image and its thumbnail.
        Format imageFormat = methodParams.ImageContentType.FromContentTypeToFormat();
        Format thumbnailFormat = methodParams.ThumbContentType.FromContentTypeToFormat();

        string relativeImageDBPath, relativeThumbnailDBPath;
        // The cloud key is built from the organization id, while the local path is built from the
        // patient id, so the two storage modes lay files out differently.
        if (UsingAwsStorage)
        {
            FileUploadMiddleware.GetRelativeCloudPaths(SessionVariables.OrganizationId!.Value, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out relativeImageDBPath,
                out relativeThumbnailDBPath);
        }
        else
        {
            FileUploadMiddleware.GetRelativeFilePaths(methodParams.PatientId, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out relativeImageDBPath,
                out relativeThumbnailDBPath);
        }
        
        // The insert stores the base record only; flip, gamma, annotations, calibration and the
        // other optional tool values are written by separate setters afterwards, each followed by
        // its own audit entry.
        long imageId = ExamImage.AddSingleExamImage(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, methodParams.ExamId, imageCategory,
            acquisitionDevice, rotation, imageFormat, thumbnailFormat, filter, acquisitionDate, SessionVariables.Timezone, methodParams.Toothnumbers,
            methodParams.AcquisitionDeviceAttributes, relativeImageDBPath, methodParams.ImageWidth, methodParams.ImageHeight, methodParams.ImageHash, relativeThumbnailDBPath, methodParams.ThumbnailWidth,
            methodParams.ThumbnailHeight, methodParams.IsGrayscale);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageAdded,
            SessionVariables.Timezone, $"ExamImage added. ExamImageID: {imageId}");

        // The flip, mirror, rotation and invert update runs only when all four values were sent
        // and at least one differs from the neutral state (false, false, 0, false). For example
        // IsFlipped=false, IsMirrored=false, AdditionalRotation=90, IsInverted=false triggers the
        // update and its audit entry, while all-neutral values skip both.
        if (methodParams.IsFlipped.HasValue && methodParams.IsMirrored.HasValue && methodParams.AdditionalRotation.HasValue && methodParams.IsInverted.HasValue)
        {
            if (methodParams.IsFlipped.Value || methodParams.IsMirrored.Value || methodParams.AdditionalRotation != 0 || methodParams.IsInverted.Value)
            {
                ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(imageId, methodParams.IsFlipped.Value, methodParams.IsMirrored.Value, methodParams.AdditionalRotation.Value,
                    methodParams.IsInverted.Value);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId,
                    AuditAction.ExamImageToolsModified,
                    SessionVariables.Timezone, $"ExamImage modified to flip: {methodParams.IsFlipped}, mirror: {methodParams.IsMirrored}, additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {imageId}");
            }
        }

        if (methodParams.Gamma.HasValue && methodParams.Contrast.HasValue)
        {
            // Gamma and contrast are written only when gamma is not AlmostEquals 1 within the 0.01
            // tolerance or contrast is not zero. Gamma 1 with contrast 0 writes nothing; gamma 1.2
            // with contrast 0 writes both values.
            if (!methodParams.Gamma.Value.AlmostEquals(1, 0.01)|| methodParams.Contrast.Value != 0)
            {
                ExamImage.SetGammaContrastForExamImage(imageId, methodParams.Gamma.Value, methodParams.Contrast.Value);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId,
                    AuditAction.ExamImageToolsModified,
                    SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {imageId}");
            }
        }

        // A null or empty annotations string is skipped, and so is an empty measurements string
        // below, so nothing is written for them on this path.
        if (!String.IsNullOrEmpty(methodParams.Annotations))
        {
            ExamImage.SetAnnotationsForExamImage(imageId, methodParams.Annotations);

            // The audit description includes the full annotation text, so the audit row grows with
            // the annotation data.
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {imageId}");
        }

        if (!String.IsNullOrEmpty(methodParams.Measurements))
        {
            ExamImage.SetMeasurementsForExamImage(imageId, methodParams.Measurements);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {imageId}");
        }

        // Calibration is written only when the line string and both numbers are present; a partial
        // set is ignored without an error.
        if (!String.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue.HasValue && methodParams.CalibratedPixelSize.HasValue)
        {
            ExamImage.SetCalibrationForExamImage(imageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {imageId}");
        }
        
        // IsHidden is stored without an audit entry.
        if (methodParams.IsHidden.HasValue)
        {
            ExamImage.SetIsHiddenForExamImage(imageId, methodParams.IsHidden.Value);
        }

        // IsDeleted is audited as ExamImageDeleted whether the value sent is true or false.
        if (methodParams.IsDeleted.HasValue)
        {
            ExamImage.SetIsDeletedForExamImage(imageId, methodParams.IsDeleted.Value);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageDeleted,
                SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {imageId}");
        }

        return new JsonResult(imageId);
    }

    /// <summary>
    /// Same flow as OnPostAddSingleImageToDatabase, for an image placed in a template:
    /// TemplateIndex, IsMirrored and IsFlipped go into the insert itself, and the same optional
    /// tool setters follow.
    /// </summary>
    protected IActionResult OnPostAddTemplateImageToDatabase(AddTemplateImageToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddTemplateImageToDatabase called.");

        SessionVariables.VerifySession();

        Guid imageGuid = Guid.Parse(methodParams.ImageGuid);
        ImageCategory imageCategory = (ImageCategory)Enum.Parse(typeof(ImageCategory), methodParams.Category);
        AcquisitionDevice acquisitionDevice = (AcquisitionDevice)Enum.Parse(typeof(AcquisitionDevice), methodParams.Device);
        Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
        Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);
        DateTime? acquisitionDate = methodParams.AcquisitionDate.ToDateTimeFromEpochMilliseconds();

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        Format imageFormat = methodParams.ImageContentType.FromContentTypeToFormat();
        Format thumbnailFormat = methodParams.ThumbContentType.FromContentTypeToFormat();

        string relativeImageDBPath, relativeThumbnailDBPath;
        if (UsingAwsStorage)
        {
            FileUploadMiddleware.GetRelativeCloudPaths(SessionVariables.OrganizationId!.Value, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out relativeImageDBPath,
                out relativeThumbnailDBPath);
        }
        else
        {
            FileUploadMiddleware.GetRelativeFilePaths(methodParams.PatientId, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out relativeImageDBPath,
                out relativeThumbnailDBPath);
        }

        // IsMirrored and IsFlipped are passed here without unwrapping, so the insert stores them
        // directly rather than a later setter.
        long imageId = ExamImage.AddTemplateExamImage(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, 
            methodParams.ExamId, imageCategory, acquisitionDevice, rotation, methodParams.IsMirrored, methodParams.IsFlipped, imageFormat, thumbnailFormat, filter, acquisitionDate, SessionVariables.Timezone, methodParams.Toothnumbers, 
            methodParams.AcquisitionDeviceAttributes, relativeImageDBPath, methodParams.ImageWidth, methodParams.ImageHeight, methodParams.ImageHash, relativeThumbnailDBPath, methodParams.ThumbnailWidth,
            methodParams.ThumbnailHeight, methodParams.TemplateIndex, methodParams.IsGrayscale);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageAdded,
            SessionVariables.Timezone, $"ExamImage added. ExamImageID: {imageId}");

        // Because flip and mirror were stored by the insert, the follow-up update depends only on
        // inversion and extra rotation; it rewrites flip and mirror with the values already
        // stored. For example AdditionalRotation=0 with IsInverted=false skips it even when
        // IsMirrored is true.
        if (methodParams.AdditionalRotation.HasValue && methodParams.IsInverted.HasValue)
        {
            if (methodParams.IsInverted.Value || methodParams.AdditionalRotation != 0)
            {
                ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(imageId, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation.Value, methodParams.IsInverted.Value);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                    SessionVariables.Timezone, $"ExamImage modified to additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {imageId}");
            }
        }

        if (methodParams.Gamma.HasValue && methodParams.Contrast.HasValue)
        {
            // Same gamma and contrast rule as in the single-image handler: the values are written
            // only when gamma is not AlmostEquals 1 within 0.01 or contrast is not zero.
            if (!methodParams.Gamma.Value.AlmostEquals(1, 0.01) || methodParams.Contrast.Value != 0)
            {
                ExamImage.SetGammaContrastForExamImage(imageId, methodParams.Gamma.Value, methodParams.Contrast.Value);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId,
                    AuditAction.ExamImageToolsModified,
                    SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {imageId}");
            }
        }

        if (!String.IsNullOrEmpty(methodParams.Annotations))
        {
            ExamImage.SetAnnotationsForExamImage(imageId, methodParams.Annotations);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {imageId}");
        }

        if (!String.IsNullOrEmpty(methodParams.Measurements))
        {
            ExamImage.SetMeasurementsForExamImage(imageId, methodParams.Measurements);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {imageId}");
        }

        // A partial calibration set (missing line, value or pixel size) is ignored here too.
        if (!String.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue.HasValue && methodParams.CalibratedPixelSize.HasValue)
        {
            ExamImage.SetCalibrationForExamImage(imageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {imageId}");
        }

        if (methodParams.IsHidden.HasValue)
        {
            ExamImage.SetIsHiddenForExamImage(imageId, methodParams.IsHidden.Value);
        }

        // As in the single-image handler, IsHidden above has no audit entry, while IsDeleted is
        // audited for either value.
        if (methodParams.IsDeleted.HasValue)
        {
            ExamImage.SetIsDeletedForExamImage(imageId, methodParams.IsDeleted.Value);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageDeleted,
                SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {imageId}");
        }

        return new JsonResult(imageId);
    }

    /// <summary>
    /// Adds a named volume workup to an image the session's organization owns and returns its id.
    /// </summary>
    protected IActionResult OnPostAddVolumeWorkupToDatabase(AddVolumeWorkupToDatabaseParams methodParams)
    {
        Logger.LogDebug("AddVolumeWorkupToDatabase called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        long volumeWorkupId = VolumeWorkup.AddVolumeWorkup(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.ExamImageId, 
            methodParams.Name, methodParams.Workup);

        return new JsonResult(volumeWorkupId);
    }

    /// <summary>
    /// Deletes a template order after confirming its organization. There is no VerifySession call;
    /// the permission helper throws NullReferenceException when the session lacks an organization
    /// or user.
    /// </summary>
    protected IActionResult OnPostDeleteCustomTemplateOrderFromDatabase(long customTemplateOrderId)
    {
        Logger.LogDebug("DeleteCustomTemplateOrderFromDatabase called.");

        if (!CheckCustomTemplateOrderPermission(customTemplateOrderId))
        {
            return new ForbidResult();
        }

        CustomTemplateOrder.DeleteCustomTemplateOrder(customTemplateOrderId);

        return new OkResult();
    }

    /// <summary>
    /// Deletes one favorite procedure after the organization check; as with the handler above, the
    /// permission helper also serves as the session check.
    /// </summary>
    protected IActionResult OnPostDeleteFavoriteProcedureFromDatabase(long favoriteProcedureId)
    {
        Logger.LogDebug("DeleteFavoriteProcedureFromDatabase called.");

        if (!CheckFavoriteProcedurePermission(favoriteProcedureId))
        {
            return new ForbidResult();
        }

        FavoriteProcedure.DeleteFavoriteProcedure(favoriteProcedureId);

        return new OkResult();
    }

    /// <summary>
    /// Deletes a volume workup once the session is verified and the workup's organization matches
    /// the session's.
    /// </summary>
    protected IActionResult OnPostDeleteVolumeWorkupFromDatabase(long workupId)
    {
        Logger.LogDebug("DeleteVolumeWorkupFromDatabase called.");

        SessionVariables.VerifySession();

        if (!CheckVolumeWorkupPermission(workupId))
        {
            return new ForbidResult();
        }

        VolumeWorkup.DeleteVolumeWorkup(workupId);

        return new OkResult();
    }

    /// <summary>
    /// Returns the custom templates from GetNonHiddenCustomTemplatesByOrgId for the session's
    /// organization, each turned into CustomTemplateData by constructing it from its id.
    /// </summary>
    protected IActionResult OnPostGetAllCustomTemplates()
    {
        Logger.LogDebug("GetAllCustomTemplates called.");

        SessionVariables.VerifySession();

        long[] customtemplateIds = CustomTemplate.GetNonHiddenCustomTemplatesByOrgId(SessionVariables.OrganizationId!.Value).ToArray();
        CustomTemplateData[] customtemplateData = customtemplateIds.Select(id => new CustomTemplateData(id)).ToArray();
        
        return new JsonResult(customtemplateData);
    }

    /// <summary>
    /// Returns the exam's deleted images as ImageData. ImageData's constructor, in
    /// BasePageModel.cs, computes image and thumbnail URLs through this page model.
    /// </summary>
    protected IActionResult OnPostGetAllDeletedImages(long examId)
    {
        Logger.LogDebug("GetAllDeletedImages called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetDeletedExamImagesByExamId(examId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Returns every exam id the patient lookup yields, wrapped as ViewExamData; hidden exams are
    /// not filtered out here, unlike OnPostGetNonHiddenExamsForView.
    /// </summary>
    protected IActionResult OnPostGetAllExamsForView(long patientId)
    {
        Logger.LogDebug("GetAllExams called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetExamsByPatientId(patientId).ToArray();

        return new JsonResult(examIds.Select(id => new ViewExamData(id)).ToArray());
    }
    
    /// <summary>
    /// Returns the feature flags without a session or permission check.
    /// </summary>
    protected IActionResult OnPostGetAllFeatureFlags()
    {
        Logger.LogDebug("GetAllFeatureFlags called.");

        return new JsonResult(FeatureFlag.GetAllFeatureFlags().ToArray());
    }

    /// <summary>
    /// Maps an internal provider id to the id the page uses: the stored external id when external
    /// ids are on, otherwise the same number as a string, for example 42 becomes "42". There is no
    /// ownership check on providerId.
    /// </summary>
    protected IActionResult OnPostGetExternalProviderId(long providerId)
    {
        Logger.LogDebug("GetExternalProviderId called.");

        string externalProviderId = IsUsingExternalIds ? ExternalProvider.GetExternalId(providerId) : providerId.ToString();

        return new JsonResult(externalProviderId);
    }

    /// <summary>
    /// Changes one feature flag by name after VerifySession. Its parameters come from the JSON
    /// request body, and it returns no result object.
    /// </summary>
    protected void OnPostUpdateFeatureFlagToggleState([FromBody] UpdateFeatureFlagToggleStateParams methodParams)
    {
        Logger.LogDebug("UpdateFeatureFlagToggleState called.");

        SessionVariables.VerifySession();

        FeatureFlag.UpdateFeatureFlagToggleState(methodParams.FlagName, methodParams.ToggleState);
    }

    /// <summary>
    /// Returns the exam's hidden images as ImageData after the exam ownership check.
    /// </summary>
    protected IActionResult OnPostGetAllHiddenImages(long examId)
    {
        Logger.LogDebug("GetAllHiddenImages called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetHiddenExamImagesByExamId(examId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Returns all of the exam's images as ImageData; OnPostGetExamImages below returns the same
    /// data, built with a loop instead of Select.
    /// </summary>
    protected IActionResult OnPostGetAllImages(long examId)
    {
        Logger.LogDebug("GetAllImages called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Returns the patient's images for the given tooth numbers, as chosen by
    /// GetPeekExamImagesForPatient; only the patient's organization is checked.
    /// </summary>
    protected IActionResult OnPostGetAllImagesForPeek(GetAllImagesParams methodParams)
    {
        Logger.LogDebug("OnPostGetAllImagesForPeek called.");

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetPeekExamImagesForPatient(methodParams.ToothNumbers, methodParams.PatientId).ToArray();
        var imageData = new ImageData[imageIds.Length];
        for (int i = 0; i < imageIds.Length; i++)
        {
            imageData[i] = new ImageData(imageIds[i], this);
        }

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Builds a ServerSettingData from the session's organization, location and user ids and
    /// returns it in one response.
    /// </summary>
    protected IActionResult OnPostGetAllSettings()
    {
        Logger.LogDebug("GetAllSettings called.");

        SessionVariables.VerifySession();

        var serverSettingsData = new ServerSettingData(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value);

        return new JsonResult(serverSettingsData);
    }

    /// <summary>
    /// Returns the AI provider name and credential string held in the session. An empty provider is
    /// replaced by the AIProvider.None name so the client gets a member name instead of an empty
    /// string. If reading the session throws, the error is logged; if the object was never created,
    /// JSON null is returned.
    /// </summary>
    protected IActionResult OnPostGetAICredentials()
    {
        Logger.LogDebug("GetAICredentials called.");

        AICredentials? credentials = null;

        try
        {
            credentials = new AICredentials()
            {
                Provider = SessionVariables.AIProvider,
                Credentials = SessionVariables.AICredentials
            };

            if (string.IsNullOrEmpty(credentials.Provider))
            {
                credentials.Provider = AIProvider.None.ToString();
            }
        }
        catch (Exception e)
        {
            Logger.LogError($"Error retrieving AI credentials from session: {e}");
        }

        return new JsonResult(credentials);
    }

    /// <summary>
    /// Returns the templates from GetCustomTemplatesByOrganizationId, the organization-wide query,
    /// rather than the GetNonHiddenCustomTemplatesByOrgId query used by
    /// OnPostGetAllCustomTemplates. It throws NullReferenceException when the session has no
    /// organization or location.
    /// </summary>
    protected IActionResult OnPostGetCustomTemplates()
    {
        Logger.LogDebug("GetCustomTemplates called.");

        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.LocationId.HasValue)
        {
            throw new NullReferenceException();
        }

        long[] customtemplateIds = CustomTemplate.GetCustomTemplatesByOrganizationId(SessionVariables.OrganizationId.Value).ToArray();
        CustomTemplateData[] customtemplateData = customtemplateIds.Select(id => new CustomTemplateData(id)).ToArray();

        return new JsonResult(customtemplateData);
    }

    /// <summary>
    /// Returns one custom template after the session and ownership checks; a template in another
    /// organization yields 403.
    /// </summary>
    protected IActionResult OnPostGetCustomTemplate(long customTemplateId)
    {
        Logger.LogDebug("GetCustomTemplate called.");

        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.LocationId.HasValue)
        {
            throw new NullReferenceException();
        }

        if (!CheckCustomTemplatePermission(customTemplateId))
        {
            return new ForbidResult();
        }

        var customtemplateData = new CustomTemplateData(customTemplateId);

        return new JsonResult(customtemplateData);
    }

    /// <summary>
    /// Parameterless overload: returns the template orders found for the session's organization,
    /// without a permission check on individual orders.
    /// </summary>
    protected IActionResult OnPostGetCustomTemplateOrders()
    {
        Logger.LogDebug("GetCustomTemplateOrders called.");

        if (!SessionVariables.OrganizationId.HasValue)
        {
            throw new NullReferenceException();
        }

        long[] templateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByOrganizationId(SessionVariables.OrganizationId.Value).ToArray();
        CustomTemplateOrderData[] templateOrders = templateOrderIds.Select(id => new CustomTemplateOrderData(id)).ToArray();

        return new JsonResult(templateOrders);
    }

    /// <summary>
    /// Overload with parameters: returns the orders stored for the session's location, keyed either
    /// by a custom template id (Template.Custom) or by a built-in Template value, matching the two
    /// branches of OnPostAddCustomTemplateOrderToDatabase.
    /// </summary>
    protected IActionResult OnPostGetCustomTemplateOrders(GetCustomTemplateOrdersParams methodParams)
    {
        Logger.LogDebug("GetCustomTemplateOrders called.");

        SessionVariables.VerifySession();

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);

        long[] templateOrderIds;
        // Template.Custom requires a CustomTemplateId; a missing one throws NullReferenceException
        // even though the permission check above passed for null.
        if (template == Template.Custom)
        {
            if (!methodParams.CustomTemplateId.HasValue)
            {
                throw new NullReferenceException();
            }

            templateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(SessionVariables.LocationId!.Value, methodParams.CustomTemplateId.Value).ToArray();
        }
        else
        {
            templateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(SessionVariables.LocationId!.Value, template).ToArray();
        }

        CustomTemplateOrderData[] templateOrders = templateOrderIds.Select(id => new CustomTemplateOrderData(id)).ToArray();

        return new JsonResult(templateOrders);
    }
    
    /// <summary>
    /// Returns the number of converted exam images for a patient the session's organization owns.
    /// </summary>
    protected IActionResult OnPostGetConvertedExamImageCountForPatient(long patientId)
    {
        Logger.LogDebug("GetConvertedExamImageCountForPatient called.");

        SessionVariables.VerifySession();

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        int convertedExamImageCount = ConvertedExamImage.GetConvertedExamImageCountForPatient(patientId);

        return new JsonResult(convertedExamImageCount);
    }

    /// <summary>
    /// Returns a fixed revision number held in this method; it is not read from the database.
    /// </summary>
    protected IActionResult OnPostGetDatabaseRevision()
    {
        Logger.LogDebug("GetDatabaseRevision called.");

        const int revision = 37;

        return new JsonResult(revision);
    }

    /// <summary>
    /// Returns JSON null when the image has no custom filter level row, otherwise that row as
    /// ExamImageCustomFilterLevelData.
    /// </summary>
    protected IActionResult OnPostGetExamImageCustomFilterLevel(long examImageId)
    {
        Logger.LogDebug("GetExamImageCustomFilterLevel called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        if (!ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(examImageId, out long examImageCustomFilterLevelId))
        {
            return new JsonResult(null);
        }

        return new JsonResult(new ExamImageCustomFilterLevelData(examImageCustomFilterLevelId));
    }

    /// <summary>
    /// Returns the image's grade as ExamImageGradeData, or JSON null when no grade row exists.
    /// </summary>
    protected IActionResult OnPostGetExamImageGrade(long examImageId)
    {
        Logger.LogDebug("GetExamImageGrade called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        object? grade = null;
        if (ExamImageGrade.DoesExamImageGradeExist(examImageId, out long examImageGradeId))
        {
            grade = new ExamImageGradeData(examImageGradeId);
        }

        return new JsonResult(grade);
    }

    /// <summary>
    /// Returns only the justification text, or null when none exists; the existence check and the
    /// read are two separate data-access calls.
    /// </summary>
    protected IActionResult OnPostGetExamImageJustification(long examImageId)
    {
        Logger.LogDebug("GetExamImageJustification called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        string? justification = null;
        if (ExamImageJustification.DoesExamImageJustificationExist(examImageId))
        {
            justification = ExamImageJustification.GetExamImageJustification(examImageId);
        }

        return new JsonResult(justification);
    }

    /// <summary>
    /// Looks up the analysis id stored for an image and provider. An unknown provider name throws
    /// ArgumentException rather than returning 403.
    /// </summary>
    protected IActionResult OnPostGetExamImageAIAnalysisId(GetExamImageAIAnalysisParams methodParams)
    {
        Logger.LogDebug("GetExamImageAIAnalysisId called.");

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        if (!Enum.TryParse<AIProvider>(methodParams.AIProvider, out var provider))
        {
            throw new ArgumentException("Invalid AI provider value: " + methodParams.AIProvider);
        }

        var analysisId = ExamImageAIAnalysis.GetAIAnalysisIdForExamImage(methodParams.ExamImageId, provider);  

        return new JsonResult(analysisId);
    }

    /// <summary>
    /// Returns the full-size image URL for one image: a pre-signed S3 URL, or Image.ashx?Id=
    /// followed by the image id, as chosen by GetImageSrc.
    /// </summary>
    protected IActionResult OnPostGetExamImageSrc(long examImageId)
    {
        Logger.LogDebug("GetExamImageSrc called.");

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        var imagePath = ExamImage.GetExamImagePathByExamImageId(examImageId);

        return new JsonResult(GetImageSrc(examImageId, imagePath));
    }

    /// <summary>
    /// Returns all of the exam's images as ImageData.
    /// </summary>
    protected IActionResult OnPostGetExamImages(long examId)
    {
        Logger.LogDebug("GetExamImages called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
        var imageData = new ImageData[imageIds.Length];
        for (int i = 0; i < imageIds.Length; i++)
        {
            imageData[i] = new ImageData(imageIds[i], this);
        }

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Returns the whole justification record as ExamImageJustificationData, or null, instead of
    /// the text alone. It logs the same debug message as OnPostGetExamImageJustification.
    /// </summary>
    protected IActionResult OnPostGetExtractExamImageJustification(long examImageId)
    {
        Logger.LogDebug("GetExamImageJustification called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        ExamImageJustificationData? examImageJustification = null;
        if (ExamImageJustification.DoesExamImageJustificationExist(examImageId, out long examImageJustificationId))
        {
            examImageJustification = new ExamImageJustificationData(examImageJustificationId);
        }

        return new JsonResult(examImageJustification);
    }

    /// <summary>
    /// Loads each of the patient's exams and copies its fields into a flat ExtractExamData. Enum
    /// values become their names and the exam date becomes epoch milliseconds, the same formats the
    /// add handlers accept.
    /// </summary>
    protected IActionResult OnPostGetExtractExams(long patientId)
    {
        Logger.LogDebug("GetExtractExams called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetExamsByPatientId(patientId).ToArray();
        var examInfo = new ExtractExamData[examIds.Length];
        for (int i = 0; i < examIds.Length; i++)
        {
            // Each Exam is constructed from its id, so n exams mean n separate loads.
            Exam exam = new Exam(examIds[i]);

            ExtractExamData examData = new ExtractExamData()
            {
                ExamId = exam.ExamId,
                OrganizationId = exam.OrganizationId,
                OnlineUserId = exam.OnlineUserId,
                ProviderId = exam.ProviderId,
                PatientId = exam.PatientId,
                CustomTemplateId = exam.CustomTemplateId,
                Category = exam.ExamCategory.ToString(),
                ProcedureCode = exam.ProcedureCode,
                Template = exam.Template.ToString(),
                Name = exam.Name,
                ExamDate = exam.ExamDate.ToEpochMilliseconds(),
                IsDeleted = exam.IsDeleted
            };
            examInfo[i] = examData;
        }

        return new JsonResult(examInfo);
    }

    /// <summary>
    /// Returns favorite procedures for the session's location.
    /// </summary>
    protected IActionResult OnPostGetFavoriteProcedures()
    {
        Logger.LogDebug("GetFavoriteProcedures called.");

        SessionVariables.VerifySession();

        long[] procedureIds = FavoriteProcedure.GetFavoriteProceduresByLocationId(SessionVariables.LocationId!.Value).ToArray();
        FavoriteProcedureData[] procedureData = procedureIds.Select(id => new FavoriteProcedureData(id)).ToArray();

        return new JsonResult(procedureData);
    }
    
    /// <summary>
    /// Returns favorite procedures for the whole organization instead of one location, and checks
    /// only the session organization, not the location.
    /// </summary>
    protected IActionResult OnPostGetFavoriteProceduresExtract()
    {
        Logger.LogDebug("GetFavoriteProcedures called.");

        if (!SessionVariables.OrganizationId.HasValue)
        {
            throw new NullReferenceException();
        }

        long[] procedureIds = FavoriteProcedure.GetFavoriteProceduresByOrganizationId(SessionVariables.OrganizationId.Value).ToArray();
        FavoriteProcedureData[] procedureData = procedureIds.Select(id => new FavoriteProcedureData(id)).ToArray();

        return new JsonResult(procedureData);
    }

    /// <summary>
    /// Gives the client a new image guid and where to upload the image and its thumbnail. With S3
    /// storage it returns two pre-signed PUT URLs whose keys are the relative cloud paths for that
    /// guid and those content types. Otherwise it returns one POST URL to FileUpload.ashx that
    /// carries the same values in its query string. The client then passes the guid and content
    /// types to one of the add-image handlers, which rebuild the same paths.
    /// </summary>
    protected IActionResult OnPostGetFileUploadParameters(GetFileUploadParametersParams methodParams)
    {
        Logger.LogDebug("GetFileUploadParameters called.");

        // The organization id is needed for the cloud path; CheckPatientPermission would also
        // throw if it were missing.
        if (!SessionVariables.OrganizationId.HasValue)
        {
            throw new NullReferenceException();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        // A fresh guid per request keeps each upload's storage key distinct.
        Guid imageGuid = Guid.NewGuid();

        var responseObj = new FileUploadParameters
        {
            Guid = imageGuid.ToString()
        };

        IConfigurationSection awsSection = Configuration.GetSection("AWS");
        if (UsingAwsStorage)
        {
            using (IAmazonS3 client = Configuration.GetAWSOptions().CreateServiceClient<IAmazonS3>())
            {
                var region = awsSection.GetValue<string>("Region");
                var bucket = awsSection.GetValue<string>("Bucket");
                // The expiry is read in minutes. A missing key reads as 0, which makes the URL
                // expire at signing time.
                var preSignedURLExpiration = awsSection.GetValue<int>("PreSignedUrlExpiration");

                FileUploadMiddleware.GetRelativeCloudPaths(SessionVariables.OrganizationId!.Value, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out var relativeImageDBPath,
                    out var relativeThumbnailDBPath);

                // The content type is included in the signed request, so the client's upload needs
                // to send the same Content-Type header.
                var imagePreSignedURLRequest = new GetPreSignedUrlRequest
                {
                    BucketName = bucket,
                    Key = relativeImageDBPath,
                    Verb = HttpVerb.PUT,
                    Expires = DateTime.Now.AddMinutes(preSignedURLExpiration),
                    ContentType = methodParams.ImageContentType
                };

                var thumbnailPreSignedURLRequest = new GetPreSignedUrlRequest
                {
                    BucketName = bucket,
                    Key = relativeThumbnailDBPath,
                    Verb = HttpVerb.PUT,
                    Expires = DateTime.Now.AddMinutes(preSignedURLExpiration),
                    ContentType = methodParams.ThumbContentType
                };

                var uploadImageURL = client.GetPreSignedURL(imagePreSignedURLRequest);
                var uploadThumbnailURL = client.GetPreSignedURL(thumbnailPreSignedURLRequest);

                // The pre-signed url rewrite is necessary on the server because if there is no region inserted into the url, the SendAsync method will fail.
                var enableAWSRegionRewrite = awsSection.GetValue<bool>("EnableAWSRegionRewrite");
                // For example, with bucket "b" and region "us-east-1", "b.s3.amazonaws.com"
                // becomes "b.s3.us-east-1.amazonaws.com". A URL that already holds a region is
                // left as it is, because the search text does not occur in it.
                if (enableAWSRegionRewrite)
                {
                    uploadImageURL = uploadImageURL.Replace($"{bucket}.s3.amazonaws.com", $"{bucket}.s3.{region}.amazonaws.com");
                    uploadThumbnailURL = uploadThumbnailURL.Replace($"{bucket}.s3.amazonaws.com", $"{bucket}.s3.{region}.amazonaws.com");
                }

                // Index 0 is the image URL and index 1 the thumbnail URL; the client has to keep
                // that order.
                responseObj.Urls = new[] { uploadImageURL, uploadThumbnailURL };
                responseObj.Method = "PUT";
            }
        }
        else
        {
            // The local upload is addressed by patient id rather than organization, matching the
            // local branch of GetRelativeFilePaths used when the record is added.
            responseObj.Urls = [$"FileUpload.ashx?PatientId={methodParams.PatientId}&Guid={imageGuid}&ImageContentType={methodParams.ImageContentType}&ThumbContentType={methodParams.ThumbContentType}"];
            responseObj.Method = "POST";
        }
        
        return new JsonResult(responseObj);
    }

    /// <summary>
    /// Returns the first exam of the given category for the patient as OverviewExamData. If
    /// Category is not an ExamCategory name, the lookup is skipped and an ExamData holding only the
    /// category is returned, the same as for a patient with no exams in that category.
    /// </summary>
    protected IActionResult OnPostGetFirstExam(GetFirstExamParams methodParams)
    {
        Logger.LogDebug("GetFirstExam called.");

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Array.Empty<long>();
        if (Enum.TryParse(methodParams.Category, out ExamCategory examCategory))
        {
            examIds = Exam.GetExamsByPatientId(methodParams.PatientId, examCategory).ToArray();
        }

        if (examIds.Length == 0)
        {
            var examData = new ExamData
            {
                Category = methodParams.Category
            };

            return new JsonResult(examData);
        }
        else
        {
            // Index 0 is treated as the newest exam, as in the next and previous handlers, so
            // HasNewerExams is false and HasOlderExams is true when at least two exams exist.
            OverviewExamData overviewExamData = new OverviewExamData(examIds[0])
            {
                HasOlderExams = examIds.Length > 1,
                HasNewerExams = false
            };

            return new JsonResult(overviewExamData);
        }
    }
    
    /// <summary>
    /// Fetches an image verify result by analysis id. The API client is resolved from the request
    /// services on each call; a missing registration or a null id throws InvalidOperationException.
    /// The call uses CancellationToken.None, so an aborted request does not cancel it. No session
    /// or image permission check is made here.
    /// </summary>
    protected async Task<IActionResult> OnPostGetImageVerifyResultAsync(string analysisId)
    {
        Logger.LogDebug("GetImageVerifyResultAsync called.");

        var apiClient = HttpContext.RequestServices.GetService<IImageVerifyApiClient>();
        if (apiClient == null || analysisId == null)
        {
            throw new InvalidOperationException("Image Verify API is not configured or request is invalid.");
        }

        return new JsonResult(await apiClient.GetImageVerifyResultAsync(analysisId, CancellationToken.None));
    }

    /// <summary>
    /// Builds ImageData for the given ids in order, checking each image before loading it. The
    /// first id outside the session's organization returns 403, and the data built so far is
    /// discarded. An empty array returns an empty JSON array.
    /// </summary>
    protected IActionResult OnPostGetImagesByImagesId(long[] imageIds)
    {
        Logger.LogDebug("GetImagesByImageId called.");

        var imageData = new ImageData[imageIds.Length];
        for (int i = 0; i < imageIds.Length; i++)
        {
            if (!CheckExamImagePermission(imageIds[i]))
            {
                return new ForbidResult();
            }

            imageData[i] = new ImageData(imageIds[i], this);
        }

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Returns every image id the patient lookup yields as ImageData, with no deleted or hidden
    /// filtering in this handler.
    /// </summary>
    protected IActionResult OnPostGetImagesByPatientId(long patientId)
    {
        Logger.LogDebug("GetImagesByPatientId called.");
        
        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetImagesByPatientId(patientId).ToArray();
        var imageData = imageIds.Select(id => new ImageData(id, this)).ToArray();

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Returns the patient's images whose exam has the given category. An unknown category name
    /// makes Enum.Parse throw after the permission check.
    /// </summary>
    protected IActionResult OnPostGetImagesByPatientIdByCategory(GetImagesByPatientIdByCategoryParams methodParams)
    {
        Logger.LogDebug("GetImagesByPatientIdByCategory called.");
        
        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        var examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.ExamCategory);
        long[] imageIds = ExamImage.GetImageIdsByPatientIdAndExamCategory(methodParams.PatientId, examCategory).ToArray();
        var imageData = new ImageData[imageIds.Length];
        for (int i = 0; i < imageIds.Length; i++)
        {
            imageData[i] = new ImageData(imageIds[i], this);
        }

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Chooses between one query for all of a patient's images and a union of narrower queries.
    /// When mouth and teeth are both requested and exactly 52 tooth numbers are sent, the single
    /// all-images query is used. Otherwise today's images are included, and mouth-related and
    /// tooth-related images are added as requested.
    /// </summary>
    protected IActionResult OnPostGetImagesForDashboard(GetImagesForDashboardParams methodParams)
    {
        Logger.LogDebug("GetImagesForDashboard called.");

        // A teeth request with an empty tooth list is turned off, so the teeth query never runs
        // with nothing to match, and the request cannot qualify for the all-images branch.
        if (methodParams.IncludeTeeth && methodParams.ToothNumbers.Length == 0)
        {
            Logger.LogWarning("Dashboard images retrieval set to include teeth but no teeth passed.");
            methodParams.IncludeTeeth = false;
        }

        long[] imageIds;
        var retrieveExpensiveQuery = methodParams.ToothNumbers.Length == 52; // This number should correspond with the total number of teeth
        var retrieveAll = methodParams.IncludeMouth && methodParams.IncludeTeeth && retrieveExpensiveQuery;

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (retrieveAll)
        {
            imageIds = ExamImage.GetDashboardAllImagesForPatient(methodParams.PatientId).ToArray();
        }
        else
        {
            long[] todayImageIds = ExamImage.GetDashboardTodayImagesForPatient(methodParams.PatientId).ToArray();
            long[] mouthImageIds = methodParams.IncludeMouth ? ExamImage.GetDashboardMouthRelatedImagesForPatient(methodParams.PatientId).ToArray() : Array.Empty<long>();
            long[] teethImageIds = methodParams.IncludeTeeth ? ExamImage.GetDashboardTeethRelatedImagesForPatient(methodParams.PatientId, methodParams.ToothNumbers).ToArray() : Array.Empty<long>();

            // Union removes duplicates and keeps first-seen order: today's ids, then new mouth
            // ids, then new teeth ids. For example {5,7}, {7,9} and {9,11} give {5,7,9,11}.
            imageIds = todayImageIds.Union(mouthImageIds).Union(teethImageIds).ToArray();
        }
        
        var imageData = new ImageData[imageIds.Length];
        for (int i = 0; i < imageIds.Length; i++)
        {
            imageData[i] = new ImageData(imageIds[i], this);
        }

        return new JsonResult(imageData);
    }

    /// <summary>
    /// Translates a page patient id to the internal id and returns it only when that patient
    /// belongs to the session's organization.
    /// </summary>
    protected IActionResult OnPostGetInternalPatientId(string externalId)
    {
        Logger.LogDebug("GetInternalPatientId called.");

        SessionVariables.VerifySession();

        // In internal-id mode this is long.Parse, so a non-numeric string throws FormatException.
        long patientId = GetInternalPatientId(externalId);
        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        return new JsonResult(patientId);
    }

    /// <summary>
    /// Maps a page provider id to the internal id through ExternalProvider, or parses it when
    /// external ids are off, where a non-numeric string throws FormatException. There is no
    /// ownership check.
    /// </summary>
    protected IActionResult OnPostGetInternalProviderId(string providerId)
    {
        Logger.LogDebug("GetInternalProviderId called.");

        long internalProviderId = IsUsingExternalIds ? ExternalProvider.GetInternalId(providerId) : long.Parse(providerId);

        return new JsonResult(internalProviderId);
    }

    /// <summary>
    /// Moves one step toward older exams in the category list and wraps to the newest after the
    /// oldest; the flags treat index 0 as newest. With ids [30, 20, 10], current 20 (index 1) gives
    /// 10 (index 2: HasOlderExams false, HasNewerExams true), and current 10 wraps to 30.
    /// </summary>
    protected IActionResult OnPostGetNextExam(GetExamParams methodParams)
    {
        Logger.LogDebug("GetNextExam called.");

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        var examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

        long[] examIds = Exam.GetExamsByPatientId(methodParams.PatientId, examCategory).ToArray();

        if (examIds.Length == 0)
        {
            var examData = new ExamData
            {
                Category = methodParams.Category
            };

            return new JsonResult(examData);
        }
        else
        {
            // An ExamId missing from the list gives -1, which the increment turns into 0, so the
            // newest exam is returned.
            int examIndex = Array.IndexOf(examIds, methodParams.ExamId);
            if (examIndex < examIds.Length - 1)
            {
                examIndex++;
            }
            else
            {
                examIndex = 0;
            }

            OverviewExamData overviewExamData = new OverviewExamData(examIds[examIndex])
            {
                HasOlderExams = examIndex < examIds.Length - 1,
                HasNewerExams = examIndex > 0
            };

            return new JsonResult(overviewExamData);
        }
    }

    /// <summary>
    /// Returns the exam's non-deleted images as ImageData; hidden images are included.
    /// </summary>
    protected IActionResult OnPostGetNonDeletedImagesForExam(long examId)
    {
        Logger.LogDebug("GetNonDeletedImagesForExam called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetNonDeletedExamImagesByExamId(examId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Returns the exams GetAttachableExamsByPatientId yields, as ExamData, for a patient in the
    /// session's organization.
    /// </summary>
    protected IActionResult OnPostGetNonHiddenExamsForClaimAttachment(long patientId)
    {
        Logger.LogDebug("GetNonHiddenExams called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetAttachableExamsByPatientId(patientId).ToArray();

        return new JsonResult(examIds.Select(id => new ExamData(id)).ToArray());
    }
    
    /// <summary>
    /// Returns the patient's non-hidden exams as ViewExamData.
    /// </summary>
    protected IActionResult OnPostGetNonHiddenExamsForView(long patientId)
    {
        Logger.LogDebug("GetNonHiddenExams called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetNonHiddenExamsByPatientId(patientId).ToArray();

        return new JsonResult(examIds.Select(id => new ViewExamData(id)).ToArray());
    }
    
    /// <summary>
    /// Returns the patient's non-hidden exams as ChartExamData, loading each Exam first because
    /// ChartExamData is built from the loaded object rather than from an id.
    /// </summary>
    protected IActionResult OnPostGetNonHiddenExamsForPeek(long patientId)
    {
        Logger.LogDebug("OnPostGetNonHiddenExamsForPeek called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetNonHiddenExamsByPatientId(patientId).ToArray();

        ChartExamData[] examData = new ChartExamData[examIds.Length];
        for (int i = 0; i < examIds.Length; i++)
        {
            Exam exam = new Exam(examIds[i]);

            examData[i] = new ChartExamData(exam);
        }

        return new JsonResult(examData);
    }

    /// <summary>
    /// Returns images that are neither hidden nor deleted for an exam the session's organization
    /// owns.
    /// </summary>
    protected IActionResult OnPostGetNonHiddenNonDeletedImagesForExam(long examId)
    {
        Logger.LogDebug("GetNonHiddenNonDeletedImagesForExam called.");

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetNonHiddenNonDeletedExamImagesByExamId(examId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Checks that the patient exists before the permission check, so an unknown id answers 404
    /// rather than going through the organization lookup. PatientData receives IsUsingExternalIds
    /// along with the id.
    /// </summary>
    protected IActionResult OnPostGetPatient(long patientId)
    {
        Logger.LogDebug("GetPatient called.");

        if (!Patient.DoesPatientExist(patientId))
        {
            return new NotFoundResult();
        }

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        var patientData = new PatientData(patientId, IsUsingExternalIds);

        return new JsonResult(patientData);
    }

    /// <summary>
    /// Returns the patient's non-hidden exams as ExamData.
    /// </summary>
    protected IActionResult OnPostGetPatientExams(long patientId)
    {
        Logger.LogDebug("GetPatientExams called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] examIds = Exam.GetNonHiddenExamsByPatientId(patientId).ToArray();

        return new JsonResult(examIds.Select(id => new ExamData(id)).ToArray());
    }

    /// <summary>
    /// Returns the patient's non-deleted images as ImageData.
    /// </summary>
    protected IActionResult OnPostGetPatientImages(long patientId)
    {
        Logger.LogDebug("GetPatientImages called.");

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        long[] imageIds = ExamImage.GetNonDeletedExamImagesByPatientId(patientId).ToArray();

        return new JsonResult(imageIds.Select(id => new ImageData(id, this)).ToArray());
    }

    /// <summary>
    /// Returns only the patient ids of the session's organization, not their details; it throws
    /// NullReferenceException when the session has no organization.
    /// </summary>
    protected IActionResult OnPostGetPatients()
    {
        Logger.LogDebug("GetPatients called.");

        if (!SessionVariables.OrganizationId.HasValue)
        {
            throw new NullReferenceException();
        }

        long[] patientIds = Patient.GetPatientsByOrganizationId(SessionVariables.OrganizationId.Value).ToArray();

        return new JsonResult(patientIds);
    }

    /// <summary>
    /// Returns one array of exam ids for each page patient id, in input order. An id that maps to
    /// -1 gets an empty array; a mapped patient outside the session's organization aborts the whole
    /// request with 403. For example ["7", "x"] with "x" mapping to -1 gives [[exams of 7], []].
    /// </summary>
    protected IActionResult OnPostGetPatientsExamIds(string[] patientIds)
    {
        Logger.LogDebug("GetPatientsExamIds called.");

        var examIds = new long[patientIds.Length][];

        for (int i = 0; i < patientIds.Length; i++)
        {
            long patientId = GetInternalPatientId(patientIds[i]);

            if (patientId == -1)
            {
                examIds[i] = Array.Empty<long>();
            }
            else
            {
                if (!CheckPatientPermission(patientId))
                {
                    return new ForbidResult();
                }

                examIds[i] = Exam.GetExamsByPatientId(patientId).ToArray();
            }
        }

        return new JsonResult(examIds);
    }

    /// <summary>
    /// Internal-id form of the handler above. Each id is checked as given, with no -1 special case,
    /// so every id has to pass the permission check.
    /// </summary>
    protected IActionResult OnPostGetPatientsExamIdsByInternalId(long[] internalPatientIds)
    {
        Logger.LogDebug("GetPatientsExamIdsByInternalId called.");

        var examIds = new long[internalPatientIds.Length][];

        for (int i = 0; i < internalPatientIds.Length; i++)
        {
            if (!CheckPatientPermission(internalPatientIds[i]))
            {
                return new ForbidResult();
            }

            examIds[i] = Exam.GetExamsByPatientId(internalPatientIds[i]).ToArray();
        }

        return new JsonResult(examIds);
    }

    /// <summary>
    /// Returns one count of non-hidden exams for each page patient id, in input order; an id that
    /// maps to -1 counts as 0 without a permission check.
    /// </summary>
    protected IActionResult OnPostGetPatientsNonHiddenExamCount(string[] patientIds)
    {
        Logger.LogDebug("GetPatientsNonHiddenExamCount called.");

        var examCounts = new int[patientIds.Length];

        for (int i = 0; i < patientIds.Length; i++)
        {
            long patientId = GetInternalPatientId(patientIds[i]);

            if (patientId == -1)
            {
                examCounts[i] = 0;
            }
            else
            {
                if (!CheckPatientPermission(patientId))
                {
                    return new ForbidResult();
                }

                examCounts[i] = Exam.GetNonHiddenExamsByPatientId(patientId).Count();
            }
        }

        return new JsonResult(examCounts);
    }

    /// <summary>
    /// Internal-id form: any negative id, not only -1, counts as 0 and skips the permission check.
    /// </summary>
    protected IActionResult OnPostGetPatientsNonHiddenExamCountByInternalId(long[] internalPatientIds)
    {
        Logger.LogDebug("GetPatientsNonHiddenExamCountByInternalId called.");

        var examCounts = new int[internalPatientIds.Length];

        for (int i = 0; i < internalPatientIds.Length; i++)
        {
            long patientId = internalPatientIds[i];

            if (patientId < 0)
            {
                examCounts[i] = 0;
            }
            else
            {
                if (!CheckPatientPermission(patientId))
                {
                    return new ForbidResult();
                }

                examCounts[i] = Exam.GetNonHiddenExamsByPatientId(patientId).Count();
            }
        }

        return new JsonResult(examCounts);
    }

    /// <summary>
    /// Moves one step toward newer exams and wraps from the newest (index 0) to the oldest. With
    /// [30, 20, 10], current 20 gives 30, and current 30 wraps to 10 (HasOlderExams false,
    /// HasNewerExams true).
    /// </summary>
    protected IActionResult OnPostGetPreviousExam(GetExamParams methodParams)
    {
        Logger.LogDebug("GetPreviousExam called.");

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        var examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

        long[] examIds = Exam.GetExamsByPatientId(methodParams.PatientId, examCategory).ToArray();

        if (examIds.Length == 0)
        {
            var examData = new ExamData
            {
                Category = methodParams.Category
            };

            return new JsonResult(examData);
        }
        else
        {
            // An ExamId missing from the list gives -1, which takes the else branch, so the oldest
            // exam is returned.
            int examIndex = Array.IndexOf(examIds, methodParams.ExamId);
            if (examIndex > 0)
            {
                examIndex--;
            }
            else
            {
                examIndex = examIds.Length - 1;
            }

            OverviewExamData overviewExamData = new OverviewExamData(examIds[examIndex])
            {
                HasOlderExams = examIndex < examIds.Length - 1,
                HasNewerExams = examIndex > 0
            };

            return new JsonResult(overviewExamData);
        }
    }

    /// <summary>
    /// Loads each workup of the image and copies id, name and workup data into VolumeWorkupData,
    /// one load per workup.
    /// </summary>
    protected IActionResult OnPostGetVolumeWorkups(long examImageId)
    {
        Logger.LogDebug("GetVolumeWorkups called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(examImageId))
        {
            return new ForbidResult();
        }

        long[] volumeWorkupIds = VolumeWorkup.GetVolumeWorkupsByExamImageId(examImageId).ToArray();
        VolumeWorkupData[] volumeWorkupData = new VolumeWorkupData[volumeWorkupIds.Length];

        for (int i = 0; i < volumeWorkupIds.Length; i++)
        {
            VolumeWorkup volumeWorkup = new VolumeWorkup(volumeWorkupIds[i]);
            volumeWorkupData[i] = new VolumeWorkupData()
            {
                VolumeWorkupId = volumeWorkup.VolumeWorkupId,
                Name = volumeWorkup.Name,
                Workup = volumeWorkup.Workup
            };
        }

        return new JsonResult(volumeWorkupData);
    }

    /// <summary>
    /// Sets the template's hidden flag. Hiding it also deletes the favorite procedures returned for
    /// that template, and showing it again does not restore them. There is no VerifySession call;
    /// the permission helper serves as the session check.
    /// </summary>
    protected IActionResult OnPostSetCustomTemplateIsHidden(SetCustomTemplateIsHiddenParams methodParams)
    {
        Logger.LogDebug("SetCustomTemplateIsHidden called.");

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        CustomTemplate.SetIsHiddenForCustomTemplate(methodParams.CustomTemplateId, methodParams.IsHidden);

        if (methodParams.IsHidden)
        {
            // Delete all favorite procedures that relate to this template
            long[] favoriteProcedureIds = FavoriteProcedure.GetFavoriteProceduresByCustomTemplateId(methodParams.CustomTemplateId).ToArray();
            foreach (long favoriteProcedureId in favoriteProcedureIds)
            {
                FavoriteProcedure.DeleteFavoriteProcedure(favoriteProcedureId);
            }
        }

        return new OkResult();
    }

    /// <summary>
    /// Changes the exam date and copies the same date onto the acquisition date of each image in
    /// the exam, with one audit entry for the exam and one for each image.
    /// </summary>
    protected IActionResult OnPostSetExamDate(SetExamDateParams methodParams)
    {
        Logger.LogDebug("SetExamDate called.");

        SessionVariables.VerifySession();
        
        // The conversion runs before the permission checks, so an unconvertible value fails before
        // any ownership lookup.
        DateTime examDate = methodParams.ExamDate.ToDateTimeFromEpochMilliseconds();

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }
        
        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        Exam.SetExamDate(methodParams.ExamId, examDate);
        // The audit text records the raw epoch-millisecond value from the request, not the
        // converted DateTime.
        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamModified,
            SessionVariables.Timezone, $"Exam date is modified. ExamID: {methodParams.ExamId} New ExamDate {methodParams.ExamDate}");

        // Update the acquisition date for each image in the exam
        long[] examImageIds = ExamImage.GetExamImagesByExamId(methodParams.ExamId).ToArray();
        foreach (long examImageId in examImageIds)
        {
            ExamImage.SetAcquisitionDate(examImageId, examDate);
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage acquisition date is modified. ExamImageID: {examImageId} New AcquisitionDate {methodParams.ExamDate}");
        }

        return new OkResult();
    }

    /// <summary>
    /// Inserts or replaces the analysis id for an image and provider through
    /// UpsertExamImageAIAnalysis.
    /// </summary>
    protected IActionResult OnPostSetExamImageAnalysisId(SetExamImageAnalysisIdParams methodParams)
    {
        Logger.LogDebug("SetImageAnalysisId called.");

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        if (!Enum.TryParse<AIProvider>(methodParams.AIProvider, out var provider))
        {
            throw new ArgumentException("Invalid AI provider value: " + methodParams.AIProvider);
        }

        ExamImageAIAnalysis.UpsertExamImageAIAnalysis(methodParams.ExamImageId, provider, methodParams.AnalysisId);

        return new OkResult();
    }
    
    /// <summary>
    /// Updates the image's existing custom filter level row or adds one, and audits either case as
    /// ExamImageToolsModified against the patient id from the request.
    /// </summary>
    protected IActionResult OnPostSetExamImageCustomFilterLevel(SetExamImageCustomFilterLevelParams methodParams)
    {
        Logger.LogDebug("SetExamImageCustomFilterLevel called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(methodParams.ExamImageId, out long examImageCustomFilterLevelId))
        {
            ExamImageCustomFilterLevel.UpdateExamImageCustomFilterLevel(examImageCustomFilterLevelId, methodParams.FilterLevel);
        }
        else
        {
            ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.ExamImageId, methodParams.FilterLevel);
        }

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"Exam image modified to custom filter level: {methodParams.FilterLevel}. ExamImageID: {methodParams.ExamImageId}");

        return new OkResult();
    }

    /// <summary>
    /// The outcome depends on whether a justification row exists and on the text sent. An existing
    /// row with null text is deleted; an existing row with any other text, including an empty
    /// string, is updated; with no row, non-empty text is added; with no row and null or empty
    /// text, nothing happens. The audit patient id is read from the image record, not the request.
    /// </summary>
    protected IActionResult OnPostSetExamImageJustification(SetExamImageJustificationParams methodParams)
    {
        Logger.LogDebug("SetExamImageJustification called.");

        SessionVariables.VerifySession();

        if (!SessionVariables.OrganizationId.HasValue  || !SessionVariables.LocationId.HasValue)
        {
            throw new NullReferenceException();
        }

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        var patientId = ExamImage.GetExamImagePatientIdByExamImageId(methodParams.ExamImageId);

        if (ExamImageJustification.DoesExamImageJustificationExist(methodParams.ExamImageId))
        {
            if (methodParams.Justification == null)
            {
                ExamImageJustification.DeleteExamImageJustification(methodParams.ExamImageId);

                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageJustificationDeleted,
                    SessionVariables.Timezone, $"ExamImage Justification deleted. ExamImageID: {methodParams.ExamImageId}");
            }
            else
            {
                ExamImageJustification.UpdateExamImageJustification(methodParams.ExamImageId, methodParams.Justification);

                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageJustificationModified,
                    SessionVariables.Timezone, $"ExamImage Justification modified. Justification: {methodParams.Justification} ExamImageID: {methodParams.ExamImageId}");
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(methodParams.Justification))
            {
                ExamImageJustification.AddExamImageJustification(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.Justification);

                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageJustificationAdded,
                    SessionVariables.Timezone, $"ExamImage Justification added. Justification: {methodParams.Justification} ExamImageID: {methodParams.ExamImageId}");
            }
        }

        return new OkResult();
    }

    /// <summary>
    /// Sets or clears an image's grade. The value "U" deletes any existing grade instead of being
    /// parsed; other values must be Grade member names. An existing grade is updated, otherwise one
    /// is added, and each case writes its own audit action. The audit patient id is read from the
    /// image record.
    /// </summary>
    protected IActionResult OnPostSetExamImageGrade(SetExamImageGradeParams methodParams)
    {
        Logger.LogDebug("SetExamImageGrade called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ExamImageId))
        {
            return new ForbidResult();
        }

        var patientId = ExamImage.GetExamImagePatientIdByExamImageId(methodParams.ExamImageId);

        if (methodParams.Grade == "U")
        {
            if (ExamImageGrade.DoesExamImageGradeExist(methodParams.ExamImageId, out long examImageGradeId))
            {
                ExamImageGrade.DeleteExamImageGrade(examImageGradeId);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageGradeDeleted,
                    SessionVariables.Timezone, $"ExamImage Grade deleted. ExamImageID: {methodParams.ExamImageId}");
            }
        }
        else
        {
            Grade grade = (Grade)Enum.Parse(typeof(Grade), methodParams.Grade);

            if (ExamImageGrade.DoesExamImageGradeExist(methodParams.ExamImageId, out long examImageGradeId))
            {
                ExamImageGrade.UpdateExamImageGrade(examImageGradeId, grade, methodParams.Comment);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageGradeModified,
                    SessionVariables.Timezone, $"ExamImage modified to Grade: {grade} Comment: {methodParams.Comment}. ExamImageID: {methodParams.ExamImageId}");
            }
            else
            {
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.ExamImageGraded,
                    SessionVariables.Timezone, $"ExamImage grade added. Grade: {grade} Comment: {methodParams.Comment}. ExamImageID: {methodParams.ExamImageId}");

                ExamImageGrade.AddExamImageGrade(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, methodParams.ExamImageId, grade, methodParams.Comment);
            }
        }

        return new OkResult();
    }

    /// <summary>
    /// Sets the exam's deleted flag and audits it as ExamDeleted whether the flag is true or false;
    /// the exam's images are not changed here.
    /// </summary>
    protected IActionResult OnPostSetExamIsDeleted(SetExamIsDeletedParams methodParams)
    {
        Logger.LogDebug("SetExamIsDeleted called.");

        SessionVariables.VerifySession();

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        Exam.SetIsDeletedForExam(methodParams.ExamId, methodParams.IsDeleted);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamDeleted,
            SessionVariables.Timezone, $"Exam isDeleted modified to {methodParams.IsDeleted}. ExamID: {methodParams.ExamId}");

        return new OkResult();
    }

    /// <summary>
    /// Renames an exam after the exam and patient checks and writes an ExamModified audit entry.
    /// </summary>
    protected IActionResult OnPostSetExamName(SetExamNameParams methodParams)
    {
        Logger.LogDebug("SetExamName called.");

        SessionVariables.VerifySession();

        if (!CheckExamPermission(methodParams.ExamId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        Exam.SetExamName(methodParams.ExamId, methodParams.Name);
        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamModified,
            SessionVariables.Timezone, $"Exam name is modified to ExamID: {methodParams.ExamId} New Name {methodParams.Name}");

        return new OkResult();
    }

    /// <summary>
    /// Moves an exam, its images and any associated exams to a patient that is created or updated
    /// from PatientData. Every exam is checked before the patient is touched. A failed image update
    /// is logged, and the loop continues with the remaining images. Audit rows are filed under the
    /// patient each exam came from.
    /// </summary>
    protected IActionResult OnPostSetExamPatient(SetExamPatientParams methodParams)
    {
        Logger.LogDebug("SetExamPatient called.");

        SessionVariables.VerifySession();

        long examId = methodParams.ExamId;
        long[] associatedExamIds = methodParams.AssociatedExamIds;
        PatientPageData patientData = methodParams.PatientData;

        if (!CheckExamPermission(examId))
        {
            return new ForbidResult();
        }

        if (associatedExamIds.Any(associatedExamId => !CheckExamPermission(associatedExamId)))
        {
            return new ForbidResult();
        }

        // UpdatePatient returns the internal id and adds the patient when it does not exist. It
        // updates an existing patient only when that patient passes CheckPatientPermission, and
        // the check below decides the response for the resulting id.
        var patientId = UpdatePatient(patientData);

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        // The old patient id is read before the change, so the audit can name both patients and be
        // filed under the one the exam came from.
        long previousPatientId = Exam.GetPatientIdForExam(examId);
        Exam.SetPatientIdForExam(examId, patientId);
        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamReassigned,
            SessionVariables.Timezone, $"Exam re-assigned. ExamID: {examId} from PatientID: {previousPatientId} to PatientID: {patientId}");

        long[] examImageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
        foreach (long examImageId in examImageIds)
        {
            try
            {
                ExamImage.SetPatientIdForExamImage(examImageId, patientId);
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to reassign ExamImageID: {examImageId} for examId: {examId}. Error: {e}");
            }
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamImageReassigned,
                SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {examImageId} from PatientID: {previousPatientId} to PatientID: {patientId}");
        }

        // Associated exams are moved in the same way, each audited against its own previous
        // patient.
        foreach (long associatedExamId in associatedExamIds)
        {
            previousPatientId = Exam.GetPatientIdForExam(associatedExamId);
            Exam.SetPatientIdForExam(associatedExamId, patientId);
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamReassigned,
                SessionVariables.Timezone, $"Exam re-assigned. ExamID: {associatedExamId} from PatientID: {previousPatientId} to  PatientID: {patientId}");

            examImageIds = ExamImage.GetExamImagesByExamId(associatedExamId).ToArray();
            foreach (long examImageId in examImageIds)
            {
                try
                {
                    ExamImage.SetPatientIdForExamImage(examImageId, patientId);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Failed to reassign ExamImageID: {examImageId} for examId: {examId}. Error: {e}");
                }
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamImageReassigned,
                    SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {examImageId} from PatientID: {previousPatientId} to  PatientID: {patientId}");
            }
        }

        return new OkResult();
    }

    /// <summary>
    /// Corrects image patient ids from three parallel arrays: image id, target patient id, and exam
    /// id, which is used only in the audit text. An entry that fails either permission check is
    /// skipped rather than rejected, and an exception on one entry is logged before the loop moves
    /// on. The returned count is the number of images moved; for example three entries where the
    /// second fails a check return 2.
    /// </summary>
    protected IActionResult OnPostSetExamImagesPatientId(SetExamImagesPatientIdParams methodParams)
    {
        Logger.LogDebug("SetExamImagesPatientId called.");
        SessionVariables.VerifySession();

        long[] imageIds = methodParams.ImageIds;
        long[] patientIds = methodParams.PatientIds;
        long[] examIds = methodParams.ExamIds;

        int healCount = 0;
        // The patient and exam arrays are read with the image array's index; a shorter array
        // throws inside the try, so the remaining entries are logged as errors and not moved.
        for (int i = 0; i < imageIds.Length; i++)
        {
            try
            {
                long imageId = imageIds[i];
                long newPatientId = patientIds[i];
                long examId = examIds[i];

                // Verify permissions
                if (!CheckExamImagePermission(imageId) || !CheckPatientPermission(newPatientId))
                {
                    continue;
                }

                // Update the patient ID
                long oldPatientId = ExamImage.GetExamImagePatientIdByExamImageId(imageId);
                ExamImage.SetPatientIdForExamImage(imageId, newPatientId);

                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.ExamImageReassigned,
                    SessionVariables.Timezone, $"ExamImage PatientId auto-healed. ExamImageID: {imageId} ExamID: {examId} from PatientID: {oldPatientId} to PatientID: {newPatientId}");

                healCount++;
            }
            catch (Exception e)
            {
                Logger.LogError($"Error updating PatientId for image: {e}");
            }
        }

        if (healCount > 0)
        {
            Logger.LogInformation($"Updated PatientId for {healCount} images");
        }

        return new JsonResult(healCount);
    }

    /// <summary>
    /// Moves each listed exam and its images to one patient after the patient check. Exam
    /// permissions are checked inside the loop, so a 403 on the third exam leaves the first two
    /// already moved.
    /// </summary>
    protected IActionResult OnPostSetExamsPatient(SetExamsPatientParams methodParams)
    {
        Logger.LogDebug("SetExamsPatient called.");

        SessionVariables.VerifySession();

        long[] examIds = methodParams.ExamIds;

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        foreach (long examId in examIds)
        {
            if (!CheckExamPermission(examId))
            {
                return new ForbidResult();
            }

            long previousPatientId = Exam.GetPatientIdForExam(examId);
            Exam.SetPatientIdForExam(examId, methodParams.PatientId);
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamReassigned,
                SessionVariables.Timezone, $"Exam re-assigned. ExamID: {examId} from PatientID: {previousPatientId} to PatientID: {methodParams.PatientId}");

            long[] examImageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
            foreach (long examImageId in examImageIds)
            {
                ExamImage.SetPatientIdForExamImage(examImageId, methodParams.PatientId);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, previousPatientId, AuditAction.ExamImageReassigned,
                    SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {examImageId} from PatientID: {previousPatientId} to  PatientID: {methodParams.PatientId}");
            }
        }

        return new OkResult();
    }

    /// <summary>
    /// Applies the same optional tool values as the add-image handlers to an existing image. Flip,
    /// rotation, gamma and contrast are plain values here, and each group is written and audited
    /// only when it differs from the defaults: no flip, no mirror, rotation 0, not inverted; gamma
    /// AlmostEquals 1 within 0.01 and contrast 0. Non-empty annotations and measurements and a
    /// complete calibration set are written as in the add handlers.
    /// </summary>
    protected IActionResult OnPostSetImageAdditionalData(SetImageAdditionalDataParams methodParams)
    {
        Logger.LogDebug("SetImageAdditionalData called.");

        SessionVariables.VerifySession();

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (methodParams.IsFlipped || methodParams.IsMirrored || methodParams.AdditionalRotation != 0 || methodParams.IsInverted)
        {
            ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(methodParams.ImageId, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation, methodParams.IsInverted);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId,
                AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage modified to flip: {methodParams.IsFlipped}, mirror: {methodParams.IsMirrored}, additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {methodParams.ImageId}");
        }

        if (!methodParams.Gamma.AlmostEquals(1, 0.01) || methodParams.Contrast != 0)
        {
            ExamImage.SetGammaContrastForExamImage(methodParams.ImageId, methodParams.Gamma, methodParams.Contrast);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {methodParams.ImageId}");
        }

        if (!String.IsNullOrEmpty(methodParams.Annotations))
        {
            ExamImage.SetAnnotationsForExamImage(methodParams.ImageId, methodParams.Annotations);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {methodParams.ImageId}");
        }

        if (!String.IsNullOrEmpty(methodParams.Measurements))
        {
            ExamImage.SetMeasurementsForExamImage(methodParams.ImageId, methodParams.Measurements);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {methodParams.ImageId}");
        }

        if (!String.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue.HasValue && methodParams.CalibratedPixelSize.HasValue)
        {
            ExamImage.SetCalibrationForExamImage(methodParams.ImageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
                SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {methodParams.ImageId}");
        }

        return new OkResult();
    }

    /// <summary>
    /// Writes whatever annotation string is sent, including an empty one, unlike the add and
    /// additional-data handlers. The audit text leaves out the annotation content.
    /// </summary>
    protected IActionResult OnPostSetImageAnnotations(SetImageAnnotationsParams methodParams)
    {
        Logger.LogDebug("SetImageAnnotations called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetAnnotationsForExamImage(methodParams.ImageId, methodParams.Annotations);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage annotations modified. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Writes the calibration line, value and pixel size as sent, with no completeness check, and
    /// audits all three.
    /// </summary>
    protected IActionResult OnPostSetImageCalibration(SetImageCalibrationParams methodParams)
    {
        Logger.LogDebug("SetImageCalibration called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetCalibrationForExamImage(methodParams.ImageId, methodParams.CalibrationLine, methodParams.CalibrationValue, methodParams.CalibratedPixelSize);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Writes gamma and contrast as sent, without the default-value test used by the add handlers,
    /// so gamma 1 with contrast 0 is also stored and audited.
    /// </summary>
    protected IActionResult OnPostSetImageGammaContrast(SetImageGammaContrastParams methodParams)
    {
        Logger.LogDebug("SetImageGammaContrast called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetGammaContrastForExamImage(methodParams.ImageId, methodParams.Gamma, methodParams.Contrast);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Stores the black and white levels as sent and audits both values.
    /// </summary>
    protected IActionResult OnPostSetImageBlackWhiteLevels(SetImageBlackWhiteLevelsParams methodParams)
    {
        Logger.LogDebug("SetImageBlackWhiteLevels called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetBlackWhiteLevels(methodParams.ImageId, methodParams.BlackLevel, methodParams.WhiteLevel); 

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage modified to black: {methodParams.BlackLevel} and white: {methodParams.WhiteLevel} levels. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Sets an image's deleted flag and audits it as ExamImageDeleted whether the flag is true or
    /// false.
    /// </summary>
    protected IActionResult OnPostSetImageIsDeleted(SetImageIsDeletedParams methodParams)
    {
        Logger.LogDebug("SetImageIsDeleted called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetIsDeletedForExamImage(methodParams.ImageId, methodParams.IsDeleted);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageDeleted,
            SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Sets an image's hidden flag; no audit entry is written for this change.
    /// </summary>
    protected IActionResult OnPostSetImageIsHidden(SetImageIsHiddenParams methodParams)
    {
        Logger.LogDebug("SetImageIsHidden called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetIsHiddenForExamImage(methodParams.ImageId, methodParams.IsHidden); 

        return new OkResult();
    }

    /// <summary>
    /// Writes the measurement string as sent, including an empty one, and audits the full text.
    /// </summary>
    protected IActionResult OnPostSetImageMeasurements(SetImageMeasurementsParams methodParams)
    {
        Logger.LogDebug("SetImageMeasurements called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetMeasurementsForExamImage(methodParams.ImageId, methodParams.Measurements);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Parses the rotation and filter names, then stores the whole one-click state with one setter
    /// call and one audit entry that lists every value; an unknown name throws before anything is
    /// written.
    /// </summary>
    protected IActionResult OnPostSetImageOneClick(SetImageOneClickParams methodParams)
    {
        Logger.LogDebug("SetImageOneClick called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
        Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);

        ExamImage.SetOneClickForExamImage(methodParams.ImageId, rotation, filter, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation, methodParams.IsInverted,
            methodParams.Annotations, methodParams.Measurements, methodParams.CalibrationLine);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage one click tools modified to Rotation: {rotation} Filter: {filter} isFlipped: {methodParams.IsFlipped} isMirrored: {methodParams.IsMirrored} additionalRotation: {methodParams.AdditionalRotation} isInverted: {methodParams.IsInverted} annotations: {methodParams.Annotations} measurements: {methodParams.Measurements} calibrationLine: {methodParams.CalibrationLine}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Replaces the image's tooth numbers. The audit joins them with commas, so [3, 4, 5] gives
    /// "3,4,5".
    /// </summary>
    protected IActionResult OnPostSetImageTeeth(SetImageTeethParams methodParams)
    {
        Logger.LogDebug("SetImageTeeth called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetTeethForExamImage(methodParams.ImageId, methodParams.Toothnumbers);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage tooth numbers modified to {string.Join(",", methodParams.Toothnumbers)}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Sets the image's position index within its template and audits the new index.
    /// </summary>
    protected IActionResult OnPostSetImageTemplateIndex(SetImageTemplateIndexParams methodParams)
    {
        Logger.LogDebug("SetImageTemplateIndex called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        ExamImage.SetTemplateIndexForExamImage(methodParams.ImageId, methodParams.TemplateIndex);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage template index modified to {methodParams.TemplateIndex}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Sets template index, rotation, mirror, flip, annotations, measurements and calibration line
    /// in one call; the audit entry lists only index, rotation, mirror and flip.
    /// </summary>
    protected IActionResult OnPostSetImageTemplateIndexTransformation(SetImageTemplateIndexTransformParams methodParams)
    {
        Logger.LogDebug("SetImageTemplateIndexTransformation called.");

        SessionVariables.VerifySession();

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!CheckPatientPermission(methodParams.PatientId))
        {
            return new ForbidResult();
        }

        Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);

        ExamImage.SetTemplateIndexTransformation(methodParams.ImageId, methodParams.TemplateIndex, rotation, methodParams.IsMirrored, methodParams.IsFlipped, methodParams.Annotations, 
            methodParams.Measurements, methodParams.CalibrationLine);

        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, methodParams.PatientId, AuditAction.ExamImageToolsModified,
            SessionVariables.Timezone, $"ExamImage modified to templateIndex: {methodParams.TemplateIndex}, rotation: {methodParams.Rotation}, isMirrored: {methodParams.IsMirrored} or isFlipped: {methodParams.IsFlipped}. ExamImageID: {methodParams.ImageId}");

        return new OkResult();
    }

    /// <summary>
    /// Stores the settings JSON for the session's location, updating the existing row or adding
    /// one. The string is passed through without being parsed.
    /// </summary>
    protected IActionResult OnPostSetLocationSettings([FromBody] string settingsJson)
    {
        Logger.LogDebug("SetLocationSettings called.");

        SessionVariables.VerifySession();

        if (LocationSetting.DoesLocationSettingExist(SessionVariables.LocationId!.Value, out long locationSettingId))
        {
            LocationSetting.UpdateLocationSetting(locationSettingId, settingsJson);
        }
        else
        {
            LocationSetting.AddLocationSetting(SessionVariables.LocationId!.Value, settingsJson);
        }

        return new OkResult();
    }

    /// <summary>
    /// Same update-or-add pattern for the session user's settings JSON.
    /// </summary>
    protected IActionResult OnPostSetOnlineUserSettings([FromBody] string settingsJson)
    {
        Logger.LogDebug("SetOnlineUserSettings called.");

        SessionVariables.VerifySession();

        if (OnlineUserSetting.DoesOnlineUserSettingExist(SessionVariables.OnlineUserId!.Value, out long onlineUserSettingId))
        {
            OnlineUserSetting.UpdateOnlineUserSetting(onlineUserSettingId, settingsJson);
        }
        else
        {
            OnlineUserSetting.AddOnlineUserSetting(SessionVariables.OnlineUserId!.Value, settingsJson);
        }

        return new OkResult();
    }

    /// <summary>
    /// Same update-or-add pattern for the organization's settings JSON.
    /// </summary>
    protected IActionResult OnPostSetOrganizationSettings([FromBody] string settingsJson)
    {
        Logger.LogDebug("SetOrganizationSettings called.");

        SessionVariables.VerifySession();

        if (OrganizationSetting.DoesOrganizationSettingExist(SessionVariables.OrganizationId!.Value, out long organizationSettingId))
        {
            OrganizationSetting.UpdateOrganizationSetting(organizationSettingId, settingsJson);
        }
        else
        {
            OrganizationSetting.AddOrganizationSetting(SessionVariables.OrganizationId!.Value, settingsJson);
        }

        return new OkResult();
    }
    
    /// <summary>
    /// Page load entry point. It validates the organization when external auth is on, builds
    /// AppData with version, build time and brand fields, resolves the organization, location, user
    /// and optional patient through the external or internal path, which also stores the session
    /// ids, syncs desktop AI session values with stored credentials, and audits patient access.
    /// </summary>
    protected IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
    {
        Logger.LogDebug("SetPageData called.");

        // Validation runs before any record is written, so a mismatched organization signs the
        // user out and throws without touching the database.
        ValidateOrganization(methodParams.OrganizationData.OrganizationId);

        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        // Build counts days from the base date in the code and Revision counts two-second steps
        // from midnight. For example Build 10 and Revision 1800 give the base date plus 10 days
        // and 3600 seconds, which is one hour past midnight.
        var dateTime = new DateTime(2000, 1, 1) + new TimeSpan(
            864000000000 * version.Build +  // Days -> Ticks
            TimeSpan.TicksPerSecond * 2 * version.Revision // Revision are the 2 second increments that have passed since midnight
        );

        bool isQuaroroVision = IsQuaroroVision(Brand);

        // Udi picks one of two fixed identifier strings by brand and appends major.minor, so
        // version 4.7 ends in "(10)1.4.7".
        var appData = new AppData
        {
            Version = version.ToString(),
            Udi = isQuaroroVision
                ? $"(01)00864058000395(10)1.{version.Major}.{version.Minor}"
                : $"(01)00864058000302(10)1.{version.Major}.{version.Minor}",
            BuildDate = dateTime.ToShortDateString(),
            BuildTime = dateTime.ToShortTimeString(),
            CountryCode = CountryCode,
            ToothNotation = ToothNotation,
            Brand = Brand
        };

        // Both paths return internal ids and set the session ids; the external path maps page ids
        // through the External* tables, and the internal path parses them as numbers.
        if (IsUsingExternalIds)
        {
            SetPageDataExternal(methodParams, out int organizationId, out long locationId, out long onlineUserId, out long? patientId);
            
            appData.OrganizationId = organizationId;
            appData.LocationId = locationId;
            appData.OnlineUserId = onlineUserId;
            appData.PatientId = patientId;
        }
        else
        {
            SetPageDataInternal(methodParams, out int organizationId, out long locationId, out long onlineUserId, out long? patientId);
            
            appData.OrganizationId = organizationId;
            appData.LocationId = locationId;
            appData.OnlineUserId = onlineUserId;
            appData.PatientId = patientId;
        }
        
        // If running on the desktop ensure the AI related session variables
        // are consistent with the stored configuration
        if (DeployMode == DeployMode.Desktop)
        {
            VideaCredentials? videaCredentials = VideaLicense.GetVideaCredentials();
            // When no credentials are stored, the session's AI values are left unchanged.
            if (videaCredentials != null)
            {
                SessionVariables.AIProvider = AIProvider.Videa.ToString();
                SessionVariables.AICredentials = JsonSerializer.Serialize(videaCredentials);
            }
        }

        // The access audit is written only when the page sent patient data, a patient id resulted,
        // and the page has a display name. The description is the page path without its leading
        // slash, so "/Viewer" gives "Viewer page loaded.".
        if (methodParams.PatientData != null)
        {
            if (appData.PatientId != null)
            {
                if (PageContext.ActionDescriptor.DisplayName != null)
                {
                    SessionVariables.VerifySession();

                    string description = PageContext.ActionDescriptor.DisplayName.TrimStart('/') + " page loaded.";
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, appData.PatientId!.Value, AuditAction.AccessPatient,
                        SessionVariables.Timezone, description);
                }
            }
        }

        return new JsonResult(appData);
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison, so any letter case of the brand string matches; a null
    /// brand returns false.
    /// </summary>
    internal static bool IsQuaroroVision(string? brand)
    {
        return string.Equals(brand, "Quaroro Vision", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Changes a workup's name and data. The permission check runs before VerifySession; the helper
    /// throws on its own when the session lacks an organization or user.
    /// </summary>
    protected IActionResult OnPostSetVolumeWorkup(SetVolumeWorkupParams methodParams)
    {
        Logger.LogDebug("SetVolumeWorkup called.");

        if (!CheckVolumeWorkupPermission(methodParams.VolumeWorkupId))
        {
            return new ForbidResult();
        }

        SessionVariables.VerifySession();

        VolumeWorkup.SetVolumeWorkup(methodParams.VolumeWorkupId, methodParams.Name, methodParams.Workup);

        return new OkResult();
    }

    /// <summary>
    /// Sends a JSON request to the image verify API after adding attribution for the deploy mode. A
    /// missing client or a blank request throws InvalidOperationException. Exceptions are logged
    /// with their message only and rethrown with throw;, which keeps the original stack trace.
    /// </summary>
    protected async Task<IActionResult> OnPostSubmitImageVerifyAsync(string requestJson)
    {
        Logger.LogDebug("SubmitImageVerifyAsync called.");

        var apiClient = HttpContext.RequestServices.GetService<IImageVerifyApiClient>();
        if (apiClient == null || string.IsNullOrWhiteSpace(requestJson))
        {
            throw new InvalidOperationException("Image Verify API is not configured or request is invalid.");
        }

        try
        {
            // Attribution is resolved on each request because it depends on the deploy mode and,
            // outside desktop mode, on the session's organization and location.
            var attribution = ResolveImageVerifyAttribution();
            var attributedRequestJson = attribution.ApplyTo(requestJson);
            return new JsonResult(await apiClient.SubmitForImageVerifyAsync(attributedRequestJson, CancellationToken.None));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Outside desktop mode the caller is identified by the session's external organization id,
    /// organization id and location id; in desktop mode by the XTenantId option, which is null when
    /// the options are not registered.
    /// </summary>
    private ImageVerifyAttribution ResolveImageVerifyAttribution()
    {
        if (DeployMode != DeployMode.Desktop)
        {
            return ImageVerifyAttribution.ForImaging(
                SessionVariables.ExternalOrganizationId,
                SessionVariables.OrganizationId,
                SessionVariables.LocationId);
        }

        var opts = HttpContext.RequestServices.GetService<IOptions<ImageVerifyApiOptions>>()?.Value;
        return ImageVerifyAttribution.ForDesktop(opts?.XTenantId);
    }

    /// <summary>
    /// Updates a template's category, name, procedure data and template content. The permission
    /// check runs first and already requires organization and user, and the explicit check below
    /// also requires a location.
    /// </summary>
    protected IActionResult OnPostUpdateCustomTemplate(UpdateCustomTemplateParams methodParams)
    {
        Logger.LogDebug("UpdateCustomTemplate called.");

        if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
        {
            return new ForbidResult();
        }

        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue || !SessionVariables.LocationId.HasValue)
        {
            throw new NullReferenceException();
        }

        ExamCategory examCategory = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

        CustomTemplate.UpdateCustomTemplate(methodParams.CustomTemplateId, examCategory, methodParams.Name, methodParams.ProcedureCode, methodParams.ProcedureOptions,
            methodParams.Template);

        return new OkResult();
    }
    
    /// <summary>
    /// Takes the same parameter type as OnPostAddExamImageAIAnalysis but stores through
    /// UpsertExamImageAIAnalysis.
    /// </summary>
    protected IActionResult OnPostUpdateExamImageAIAnalysis(AddExamImageAIAnalysisParams methodParams)
    {
        Logger.LogDebug("UpdateExamImageAIAnalysis called.");

        if (!CheckExamImagePermission(methodParams.ImageId))
        {
            return new ForbidResult();
        }

        if (!Enum.TryParse<AIProvider>(methodParams.Provider, out var provider))
        {
            throw new ArgumentException("Invalid AI provider value: " + methodParams.Provider);
        }

        ExamImageAIAnalysis.UpsertExamImageAIAnalysis(methodParams.ImageId, provider, methodParams.AnalysisId);

        return new OkResult();
    }

    /// <summary>
    /// Creates or updates the patient through the helper and returns 403 when the resulting id is
    /// outside the session's organization; a newly created patient is placed in the session's
    /// organization.
    /// </summary>
    protected IActionResult OnPostUpdatePatient(PatientPageData patientData)
    {
        Logger.LogDebug("UpdatePatient called.");
        
        long patientId = UpdatePatient(patientData);

        if (!CheckPatientPermission(patientId))
        {
            return new ForbidResult();
        }

        return new JsonResult(patientId);
    }

    /// <summary>
    /// Inserts or updates a provider. With external ids, an unknown external id creates a provider
    /// with a generated internal id and records the mapping. With internal ids the string is parsed
    /// and used as the id for either the update or the add. An existing provider has to belong to
    /// the session's organization; a new one is created in it. The response is the internal id.
    /// </summary>
    protected IActionResult OnPostUpdateProvider(ProviderPageData provider)
    {
        Logger.LogDebug("UpdateProvider called.");

        if (IsUsingExternalIds)
        {
            if (!SessionVariables.OrganizationId.HasValue)
            {
                throw new NullReferenceException();
            }

            long providerId;
            if (ExternalProvider.DoesExternalProviderExist(provider.ProviderId, out providerId))
            {
                if (!CheckProviderPermission(providerId))
                {
                    return new ForbidResult();
                }

                Provider.UpdateProvider(providerId, SessionVariables.OrganizationId.Value, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
            }
            else
            {
                providerId = Provider.AddProvider(SessionVariables.OrganizationId.Value, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
                ExternalProvider.AddExternalProvider(provider.ProviderId, providerId);
            }
            
            return new JsonResult(providerId);
        }
        else
        {
            if (!SessionVariables.OrganizationId.HasValue)
            {
                throw new NullReferenceException();
            }

            var providerId = long.Parse(provider.ProviderId);
            int organizationId = SessionVariables.OrganizationId.Value;
            if (Provider.DoesProviderExist(providerId))
            {
                if (!CheckProviderPermission(providerId))
                {
                    return new ForbidResult();
                }

                Provider.UpdateProvider(providerId, organizationId, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
            }
            else
            {
                Provider.AddProvider(providerId, organizationId, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
            }
            
            return new JsonResult(providerId);
        }
    }
    
    #endregion

    #region Helper Methods

    /// <summary>
    /// Ownership test used by many handlers: a patient is accessible when its organization id
    /// equals the session's. It throws NullReferenceException when the session has no organization
    /// or user, which also serves as the session check for handlers that skip VerifySession.
    /// Denials are logged as warnings with the user and patient ids.
    /// </summary>
    private bool CheckPatientPermission(long patientId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int patientOrganizationId = Patient.GetOrganizationIdForPatient(patientId);

        // Comparing int with int? is lifted, so a null session value would compare false; the
        // guard above has already ruled that out.
        bool hasPermission = patientOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View patient permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view patient. OnlineUserId: {SessionVariables.OnlineUserId} PatientId: {patientId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test, applied to the organization id stored for an exam.
    /// </summary>
    private bool CheckExamPermission(long examId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int examOrganizationId = Exam.GetOrganizationIdForExam(examId);

        bool hasPermission = examOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View exam permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view exam. OnlineUserId: {SessionVariables.OnlineUserId} examId: {examId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test for an exam image; the image has its own organization lookup rather
    /// than going through its exam.
    /// </summary>
    private bool CheckExamImagePermission(long examImageId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int examImageOrganizationId = ExamImage.GetOrganizationIdForExamImage(examImageId);

        bool hasPermission = examImageOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View exam image permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view exam image. OnlineUserId: {SessionVariables.OnlineUserId} examImageId: {examImageId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test for a custom template id that is known to be present.
    /// </summary>
    private bool CheckCustomTemplatePermission(long customTemplateId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int customtemplateOrganizationId = CustomTemplate.GetOrganizationIdForCustomTemplate(customTemplateId);

        bool hasPermission = customtemplateOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View custom template permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view custom template. OnlineUserId: {SessionVariables.OnlineUserId} customTemplateId: {customTemplateId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// A null template id means no custom template is involved, so it is allowed; this lets
    /// requests for built-in templates pass the template checks in the add and get handlers.
    /// </summary>
    private bool CheckCustomTemplatePermission(long? customTemplateId)
    {
        if (!customTemplateId.HasValue)
        {
            return true;
        }

        return CheckCustomTemplatePermission(customTemplateId.Value);
    }

    /// <summary>
    /// Same organization test for a favorite procedure.
    /// </summary>
    private bool CheckFavoriteProcedurePermission(long favoriteProcedureId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int favoriteProcedureOrganizationId = FavoriteProcedure.GetOrganizationIdForFavoriteProcedure(favoriteProcedureId);

        bool hasPermission = favoriteProcedureOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View favorite procedure permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view favorite procedure. OnlineUserId: {SessionVariables.OnlineUserId} favoriteProcedureId: {favoriteProcedureId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test for a template order; its warning labels the id as a favorite
    /// procedure id.
    /// </summary>
    private bool CheckCustomTemplateOrderPermission(long customTemplateOrderId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int customTemplateOrderOrganizationId = CustomTemplateOrder.GetOrganizationIdForCustomTemplateOrder(customTemplateOrderId);

        bool hasPermission = customTemplateOrderOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("View custom template order permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view custom template order. OnlineUserId: {SessionVariables.OnlineUserId} favoriteProcedureId: {customTemplateOrderId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test for a provider.
    /// </summary>
    private bool CheckProviderPermission(long providerId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int providerOrganizationId = Provider.GetOrganizationIdForProvider(providerId);

        bool hasPermission = providerOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("provider permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view provider. OnlineUserId: {SessionVariables.OnlineUserId} providerId: {providerId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Same organization test for a volume workup.
    /// </summary>
    private bool CheckVolumeWorkupPermission(long volumeWorkupId)
    {
        if (!SessionVariables.OrganizationId.HasValue || !SessionVariables.OnlineUserId.HasValue)
        {
            throw new NullReferenceException();
        }

        int volumeWorkupOrganizationId = VolumeWorkup.GetOrganizationIdForVolumeWorkups(volumeWorkupId);

        bool hasPermission = volumeWorkupOrganizationId == SessionVariables.OrganizationId!;
        if (hasPermission)
        {
            Logger.LogDebug("volume workup permission is valid.");
        }
        else
        {
            Logger.LogWarning($"Session does not have permission to view volume workup. OnlineUserId: {SessionVariables.OnlineUserId} volumeWorkupId: {volumeWorkupId}");
        }

        return hasPermission;
    }

    /// <summary>
    /// Builds the URL the browser uses for the full image. With S3 storage, a path containing
    /// "SampleDB" goes through the local Image.ashx handler instead of S3. A new S3 client is
    /// created and disposed on each call, so each ImageData, which asks for both image and
    /// thumbnail, creates two clients.
    /// </summary>
    private string GetImageSrc(long imageId, string imagePath)
    {
        string imageSrc;
        IConfigurationSection awsSection = Configuration.GetSection("AWS");
        if (UsingAwsStorage && !imagePath.Contains("SampleDB"))
        {
            using (IAmazonS3 client = Configuration.GetAWSOptions().CreateServiceClient<IAmazonS3>())
            {
                var region = awsSection.GetValue<string>("Region");
                var bucket = awsSection.GetValue<string>("Bucket");
                var preSignedURLExpiration = awsSection.GetValue<int>("PreSignedUrlExpiration");

                // No Verb is set, so the request is signed for the SDK's default GET.
                GetPreSignedUrlRequest imagePreSignedURLRequest = new()
                {
                    BucketName = bucket,
                    Key = imagePath,
                    Expires = DateTime.Now.AddMinutes(preSignedURLExpiration)
                };

                imageSrc = client.GetPreSignedURL(imagePreSignedURLRequest);

                // The pre-signed url rewrite is necessary on the server because if there is no region inserted into the url, the SendAsync method will fail.
                var enableAWSRegionRewrite = awsSection.GetValue<bool>("EnableAWSRegionRewrite");
                if (enableAWSRegionRewrite)
                {
                    imageSrc = imageSrc.Replace($"{bucket}.s3.amazonaws.com", $"{bucket}.s3.{region}.amazonaws.com");
                }
            }
        }
        else
        {
            imageSrc = $"Image.ashx?Id={imageId}";
        }

        return imageSrc;
    }

    /// <summary>
    /// Thumbnail counterpart of GetImageSrc: the same SampleDB rule, expiry and region rewrite,
    /// with Thumbnail.ashx as the local handler.
    /// </summary>
    private string GetThumbnailSrc(long imageId, string thumbnailPath)
    {
        string thumbnailSrc;

        IConfigurationSection awsSection = Configuration.GetSection("AWS");
        if (UsingAwsStorage && !thumbnailPath.Contains("SampleDB"))
        {
            using (IAmazonS3 client = Configuration.GetAWSOptions().CreateServiceClient<IAmazonS3>())
            {
                var region = awsSection.GetValue<string>("Region");
                var bucket = awsSection.GetValue<string>("Bucket");
                var preSignedURLExpiration = awsSection.GetValue<int>("PreSignedUrlExpiration");

                GetPreSignedUrlRequest thumbnailPreSignedURLRequest = new()
                {
                    BucketName = bucket,
                    Key = thumbnailPath,
                    Expires = DateTime.Now.AddMinutes(preSignedURLExpiration)
                };

                thumbnailSrc = client.GetPreSignedURL(thumbnailPreSignedURLRequest);

                // The pre-signed url rewrite is necessary on the server because if there is no region inserted into the url, the SendAsync method will fail.
                var enableAWSRegionRewrite = awsSection.GetValue<bool>("EnableAWSRegionRewrite");
                if (enableAWSRegionRewrite)
                {
                    thumbnailSrc = thumbnailSrc.Replace($"{bucket}.s3.amazonaws.com", $"{bucket}.s3.{region}.amazonaws.com");
                }
            }
        }
        else
        {
            thumbnailSrc = $"Thumbnail.ashx?Id={imageId}";
        }

        return thumbnailSrc;
    }

    /// <summary>
    /// Returns the page patient id as an internal id: parsed directly when external ids are off,
    /// which throws FormatException for non-numeric text, or looked up through ExternalPatient
    /// otherwise.
    /// </summary>
    private long GetInternalPatientId(string patientId)
    {
        Logger.LogDebug("GetInternalPatientId called.");

        if (!IsUsingExternalIds)
        {
            return long.Parse(patientId);
        }

        return ExternalPatient.GetInternalId(patientId);
    }

    /// <summary>
    /// Maps each page-side id (organization, location, user) to an internal id through its
    /// External* table, updating the record when a mapping exists, or creating the record and the
    /// mapping when it does not. The organization is resolved first because the location and user
    /// are written with its internal id.
    /// </summary>
    private void SetPageDataExternal(SetPageDataParams methodParams, out int organizationId, out long locationId, out long onlineUserId, out long? patientId)
    {
        OrganizationPageData organization = methodParams.OrganizationData;
        LocationPageData location = methodParams.LocationData;
        OnlineUserPageData onlineUser = methodParams.OnlineUserData;
        PatientPageData? patient = methodParams.PatientData;

        if (ExternalOrganization.DoesExternalOrganizationExist(organization.OrganizationId, out Int32 externalOrganizationId))
        {
            Organization.UpdateOrganization(externalOrganizationId, organization.Alias, organization.Name);
        }
        else
        {
            externalOrganizationId = Organization.AddOrganization(organization.Alias, organization.Name);
            ExternalOrganization.AddExternalOrganization(organization.OrganizationId, externalOrganizationId);
        }

        organizationId = externalOrganizationId;

        if (ExternalLocation.DoesExternalLocationExist(location.LocationId, out long externalLocationId))
        {
            Location.UpdateLocation(externalLocationId, organizationId, location.Alias, location.Name, location.Timezone);
        }
        else
        {
            externalLocationId = Location.AddLocation(organizationId, location.Alias, location.Name, location.Timezone);
            ExternalLocation.AddExternalLocation(location.LocationId, externalLocationId);
        }

        locationId = externalLocationId;

        if (ExternalOnlineUser.DoesExternalOnlineUserExist(onlineUser.OnlineUserId, out Int64 externalOnlineUserId))
        {
            OnlineUser.UpdateOnlineUser(externalOnlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
        }
        else
        {
            externalOnlineUserId = OnlineUser.AddOnlineUser(organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
            ExternalOnlineUser.AddExternalOnlineUser(onlineUser.OnlineUserId, externalOnlineUserId);
        }

        onlineUserId = externalOnlineUserId;

        Logger.LogDebug("Setting session variables.");
        SessionVariables.OrganizationId = organizationId;
        SessionVariables.LocationId = locationId;
        SessionVariables.OnlineUserId = onlineUserId;
        SessionVariables.Timezone = location.Timezone;

        // Has to follow the session assignments above, since UpdatePatient calls VerifySession and
        // reads the session organization, location and user for the patient record and its audit.
        patientId = patient == null ? null : UpdatePatient(patient);
    }

    /// <summary>
    /// Uses the page ids as internal ids directly, and a parse failure throws FormatException.
    /// Desktop and WebsiteReadOnly modes require the three records to exist already and throw
    /// otherwise; the other modes create or update them with the given ids. The session ids and
    /// timezone are then set before UpdatePatient runs.
    /// </summary>
    private void SetPageDataInternal(SetPageDataParams methodParams, out int organizationId, out long locationId, out long onlineUserId, out long? patientId)
    {
        OrganizationPageData organization = methodParams.OrganizationData;
        LocationPageData location = methodParams.LocationData;
        OnlineUserPageData onlineUser = methodParams.OnlineUserData;
        PatientPageData? patient = methodParams.PatientData;

        organizationId = int.Parse(organization.OrganizationId);
        locationId = long.Parse(location.LocationId);
        onlineUserId = long.Parse(onlineUser.OnlineUserId);

        switch (DeployMode)
        {
            case DeployMode.Desktop:
            case DeployMode.WebsiteReadOnly:
            {
                if (!Organization.DoesOrganizationExist(organizationId))
                {
                    throw new Exception("Organization does not exist.");
                }

                if (!Location.DoesLocationExist(locationId))
                {
                    throw new Exception("Location does not exist.");
                }

                if (!OnlineUser.DoesOnlineUserExist(onlineUserId))
                {
                    throw new Exception("Online User does not exist.");
                }

                break;
            }
            default:
            {
                if (Organization.DoesOrganizationExist(organizationId))
                {
                    Organization.UpdateOrganization(organizationId, organization.Alias, organization.Name);
                }
                else
                {
                    Organization.AddOrganization(organizationId, organization.Alias, organization.Name);
                }
                
                if (Location.DoesLocationExist(locationId))
                {
                    Location.UpdateLocation(locationId, organizationId, location.Alias, location.Name, location.Timezone);
                }
                else
                {
                    Location.AddLocation(locationId, organizationId, location.Alias, location.Name, location.Timezone);
                }
                
                if (OnlineUser.DoesOnlineUserExist(onlineUserId))
                {
                    OnlineUser.UpdateOnlineUser(onlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
                }
                else
                {
                    OnlineUser.AddOnlineUser(onlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
                }
                break;
            }
        }
        
        Logger.LogDebug("Setting session variables.");
        SessionVariables.OrganizationId = organizationId;
        SessionVariables.LocationId = locationId;
        SessionVariables.OnlineUserId = onlineUserId;
        SessionVariables.Timezone = location.Timezone;
        
        patientId = patient == null ? null : UpdatePatient(patient);
    }

    /// <summary>
    /// Resolves the internal patient id and creates the patient when it does not exist. In external
    /// mode InternalPatientId is preferred, then the mapping lookup; a new patient gets a generated
    /// id and a mapping row. In internal mode PatientId is parsed and the insert uses that id. An
    /// existing patient outside the session's organization is returned without update or audit, and
    /// OnPostUpdatePatient and OnPostSetExamPatient then reject it with their own check.
    /// </summary>
    private long UpdatePatient(PatientPageData patientData)
    {
        SessionVariables.VerifySession();

        long patientId;
        if (IsUsingExternalIds)
        {
            patientId = patientData.InternalPatientId ?? ExternalPatient.GetInternalId(patientData.PatientId);
        }
        else
        {
            patientId = long.Parse(patientData.PatientId);
        }

        if (!Patient.DoesPatientExist(patientId))
        {
            if (IsUsingExternalIds)
            {
                patientId = Patient.AddPatient(SessionVariables.OrganizationId!.Value, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, 
                    patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                ExternalPatient.AddExternalPatient(patientData.PatientId, patientId);
            }
            else
            {
                Patient.AddPatient(patientId, SessionVariables.OrganizationId!.Value, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, 
                    patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
            }
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PatientAdded, 
                SessionVariables.Timezone, "Patient Added");
        }
        else if (CheckPatientPermission(patientId))
        {
            Patient.UpdatePatient(patientId, SessionVariables.OrganizationId!.Value, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, 
                patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PatientModified, SessionVariables.Timezone,
                "Patient Modified");
        }

        return patientId;
    }

    /// <summary>
    /// Compares the organization id the page sends with the one stored in the session; the check is
    /// skipped when external auth is off. A missing session organization or a mismatch signs the
    /// user out and throws. With external ids the comparison uses the external string id; otherwise
    /// the page value is parsed as an int.
    /// </summary>
    private void ValidateOrganization(string organizationId)
    {
        if (!IsUsingExternalAuth)
        {
            Logger.LogDebug("External auth is not being used. Organization id will not be compared!");
            return;
        }

        // This branch runs only when both the internal and the external organization ids are
        // absent; if either one is set, the comparison below decides.
        if (!SessionVariables.OrganizationId.HasValue && string.IsNullOrEmpty(SessionVariables.ExternalOrganizationId))
        {
            Logger.LogError("Organization ID not retrieved during authorization for Online User: " + SessionVariables.AuthUserId);
            HttpContext.SignOutAsync();
            throw new Exception("The user's Organization ID was not retrieved during authentication. Please log off and log back in.");
        }

        if (IsUsingExternalIds)
        {
            if (SessionVariables.ExternalOrganizationId != organizationId)
            {
                Logger.LogError($"Retrieved Organization ID does not match passed ID. Online User: {SessionVariables.AuthUserId} Retrieved: {SessionVariables.OrganizationId} Passed: {organizationId}");
                HttpContext.SignOutAsync();
                throw new Exception("The user's Organization ID does not match the one retrieved during authentication. Please log off and log back in.");
            }
        }
        else
        {
            if (SessionVariables.OrganizationId != int.Parse(organizationId))
            {
                Logger.LogError($"Retrieved Organization ID does not match passed ID. Online User: {SessionVariables.AuthUserId} Retrieved: {SessionVariables.OrganizationId} Passed: {organizationId}");
                HttpContext.SignOutAsync();
                throw new Exception("The user's Organization ID does not match the one retrieved during authentication. Please log off and log back in.");
            }
        }

        Logger.LogDebug("Organization ID matches.");
    }

    #endregion
}
