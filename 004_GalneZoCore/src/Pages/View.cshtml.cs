using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;

namespace GalneZo.Core.Pages;

// Image viewer: exam lists, exam edits, image tools, volume workups, AI analysis and settings.
public class ViewModel : BasePageModel
{
    public ViewModel(ILogger<ViewModel> logger, IConfiguration configuration, SessionVariables sessionVariables) 
        : base(logger, configuration, sessionVariables) { }

    public IActionResult OnPostAddAudit([FromBody] AddAuditParams methodParams) => base.OnPostAddAudit(methodParams);

    public IActionResult OnPostDeleteVolumeWorkupFromDatabase([FromBody] long workupId) => base.OnPostDeleteVolumeWorkupFromDatabase(workupId);

    public IActionResult OnPostGetAICredentials() => base.OnPostGetAICredentials();

    public IActionResult OnPostGetAllDeletedImages([FromBody] long examId) => base.OnPostGetAllDeletedImages(examId);

    public IActionResult OnPostGetAllExams([FromBody] long patientId) => base.OnPostGetAllExamsForView(patientId);

    public IActionResult OnPostGetAllFeatureFlags() => base.OnPostGetAllFeatureFlags();

    public IActionResult OnPostGetAllImages([FromBody] long examId) => base.OnPostGetAllImages(examId);

    public IActionResult OnPostGetAllSettings() => base.OnPostGetAllSettings();

    public IActionResult OnPostGetConvertedExamImageCountForPatient([FromBody] long patientId) => 
        base.OnPostGetConvertedExamImageCountForPatient(patientId);

    public IActionResult OnPostGetExternalProviderId([FromBody] long providerId) => base.OnPostGetExternalProviderId(providerId);

    public IActionResult OnPostGetImagesByPatientId([FromBody] long patientId) => base.OnPostGetImagesByPatientId(patientId);

    public IActionResult OnPostGetNonHiddenExams([FromBody] long patientId) => base.OnPostGetNonHiddenExamsForView(patientId);

    public IActionResult OnPostSetExamDate([FromBody] SetExamDateParams methodParams) => base.OnPostSetExamDate(methodParams);

    public IActionResult OnPostSetExamImagesPatientId([FromBody] SetExamImagesPatientIdParams methodParams) => 
        base.OnPostSetExamImagesPatientId(methodParams);

    public IActionResult OnPostSetExamName([FromBody] SetExamNameParams methodParams) => base.OnPostSetExamName(methodParams);

    public IActionResult OnPostSetExamPatient([FromBody] SetExamPatientParams methodParams) => base.OnPostSetExamPatient(methodParams);

    public IActionResult OnPostSetImageAnnotations([FromBody] SetImageAnnotationsParams methodParams) => base.OnPostSetImageAnnotations(methodParams);

    public IActionResult OnPostSetImageBlackWhiteLevels([FromBody] SetImageBlackWhiteLevelsParams methodParams) => 
        base.OnPostSetImageBlackWhiteLevels(methodParams);

    public IActionResult OnPostSetImageCalibration([FromBody] SetImageCalibrationParams methodParams) => base.OnPostSetImageCalibration(methodParams);

    public IActionResult OnPostSetImageGammaContrast([FromBody] SetImageGammaContrastParams methodParams) => 
        base.OnPostSetImageGammaContrast(methodParams);

    public IActionResult OnPostSetImageMeasurements([FromBody] SetImageMeasurementsParams methodParams) => base.OnPostSetImageMeasurements(methodParams);

    public IActionResult OnPostSetImageOneClick([FromBody] SetImageOneClickParams methodParams) => base.OnPostSetImageOneClick(methodParams);

    public IActionResult OnPostSetImageTeeth([FromBody] SetImageTeethParams methodParams) => base.OnPostSetImageTeeth(methodParams);

    public IActionResult OnPostSetImageTemplateIndexTransformation([FromBody] SetImageTemplateIndexTransformParams methodParams) => 
        base.OnPostSetImageTemplateIndexTransformation(methodParams);

    public IActionResult OnPostSetOnlineUserSettings([FromBody] string settingsJson) => base.OnPostSetOnlineUserSettings(settingsJson);

    public IActionResult OnPostSetOrganizationSettings([FromBody] string settingsJson) => base.OnPostSetOrganizationSettings(settingsJson);

    public IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => base.OnPostSetPageData(methodParams);

    public IActionResult OnPostSetVolumeWorkup([FromBody] SetVolumeWorkupParams methodParams) => base.OnPostSetVolumeWorkup(methodParams);

    public IActionResult OnPostUpdateExamImageAIAnalysis([FromBody] AddExamImageAIAnalysisParams methodParams) => 
        base.OnPostUpdateExamImageAIAnalysis(methodParams);
}
