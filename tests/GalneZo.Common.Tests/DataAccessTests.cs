// GalneZo.Common data access against PostgreSQL, called the way the web server calls it. Each test makes its own organization.
using System;
using System.Linq;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests;

public class DataAccessTests
{
    static DataAccessTests() => DataStore.SetConnectionString(
        Environment.GetEnvironmentVariable("GALNEZO_PG") ?? "Host=127.0.0.1;Port=55432;Database=galnezo;Username=galnezo;Timezone=UTC", DataProvider.Postgresql);

    private static (int Org, long Loc, long User, long Patient) NewPractice()
    {
        int org = Organization.AddOrganization("alias", "Practice");
        long loc = Location.AddLocation(org, "main", "Main Office", "America/Chicago");
        long user = OnlineUser.AddOnlineUser(org, "ann@example.com", "Ann", "Lee", "ann" + org);
        long patient = Patient.AddPatient(org, "John", null, "Smith", null, null, null, "M", new DateTime(1980, 5, 1, 0, 0, 0, DateTimeKind.Utc));
        return (org, loc, user, patient);
    }

    private static long NewExam((int Org, long Loc, long User, long Patient) p, ExamCategory category = ExamCategory.IntraoralXray) =>
        Exam.AddExam(p.Org, p.Loc, p.User, 1, p.Patient, category, null, null, Template.FmxEighteen, "Exam", null, "America/Chicago");

    private static long NewImage((int Org, long Loc, long User, long Patient) p, long exam, ImageCategory category, int[] teeth) =>
        ExamImage.AddSingleExamImage(p.Org, p.Loc, p.User, p.Patient, exam, category, AcquisitionDevice.DexisPlatinum, Rotation.None, Format.Png, Format.Jpeg,
            Filter.None, null, "America/Chicago", teeth, "{}", "img.png", 100, 80, "hash", "thumb.jpg", 10, 8, true);

    [Fact]
    public void OrganizationsLocationsUsersAndSettings()
    {
        var p = NewPractice();
        Organization.UpdateOrganization(p.Org, "alias2", "Practice 2");
        Location.UpdateLocation(p.Loc, p.Org, "main", "Main", "UTC");
        OnlineUser.UpdateOnlineUser(p.User, p.Org, "ann@example.com", "Anna", "Lee", "ann" + p.Org);

        Assert.True(Organization.DoesOrganizationExist(p.Org));
        Assert.Equal("Practice 2", new Organization(p.Org).Name);
        Assert.Equal("UTC", new Location(p.Loc).Timezone);
        Assert.Equal(p.Loc, Location.GetFirstLocation(p.Org));
        Assert.True(OnlineUser.DoesOnlineUserExist("ann" + p.Org, out long userId));
        Assert.Equal(p.User, userId);
        Assert.Equal("Anna", new OnlineUser(p.User).FirstName);

        OrganizationSetting.AddOrganizationSetting(p.Org, "{\"o\":1}");
        LocationSetting.AddLocationSetting(p.Loc, "{\"l\":1}");
        OnlineUserSetting.AddOnlineUserSetting(p.User, "{\"u\":1}");
        Assert.True(OrganizationSetting.DoesOrganizationSettingExist(p.Org, out long settingId));
        OrganizationSetting.UpdateOrganizationSetting(settingId, "{\"o\":2}");
        var settings = new ServerSettingData(p.Org, p.Loc, p.User);
        Assert.Equal(("{\"o\":2}", "{\"l\":1}", "{\"u\":1}"), (settings.OrganizationSettings, settings.LocationSettings, settings.OnlineUserSettings));
    }

    [Fact]
    public void PatientsAddUpdateSearchAndList()
    {
        var p = NewPractice();
        long jane = Patient.AddPatient(p.Org, "Jane", "Q", "Doe", "JJ", "Dr", "Jr", "F", null);
        Patient.UpdatePatient(jane, p.Org, "Janet", "Q", "Doe", "JJ", "Dr", "Jr", "F", new DateTime(1990, 1, 2, 0, 0, 0, DateTimeKind.Utc));

        var janet = new PatientData(jane, false);
        Assert.Equal(("Janet", 631238400000L), (janet.FirstName, janet.DateOfBirth.Value));
        Assert.Equal(new[] { p.Patient }, Patient.GetPatientsForOrganizationByQuery(p.Org, "MIT"));
        Assert.Equal(new[] { jane }, Patient.GetPatientsForOrganizationByFirstLast(p.Org, "jan", "do"));
        Assert.Equal(new[] { p.Patient, jane }, Patient.GetPatientsByOrganizationId(p.Org).OrderBy(id => id));
        Assert.Equal(new[] { p.Patient, jane }, Patient.GetUnlinkedPatientsByOrganizationId(p.Org, null, null));
        Assert.Equal(new[] { jane }, Patient.GetUnlinkedPatientsByOrganizationId(p.Org, 2, 1));
    }

    [Fact]
    public void ExamsRenameRedateMoveDeleteAndList()
    {
        var p = NewPractice();
        long other = Patient.AddPatient(p.Org, "Mary", null, "Major", null, null, null, null, null);
        long exam = NewExam(p);
        long color = NewExam(p, ExamCategory.IntraoralColor);
        var date = new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        Exam.SetExamName(exam, "Renamed");
        Exam.SetExamDate(exam, date);
        Exam.SetPatientIdForExam(exam, other);
        Assert.Equal(("Renamed", date, other), (new Exam(exam).Name, new Exam(exam).ExamDate, Exam.GetPatientIdForExam(exam)));
        Assert.Equal(new[] { color }, Exam.GetExamsByPatientId(p.Patient, ExamCategory.IntraoralColor));
        Assert.Empty(Exam.GetExamsByPatientId(p.Patient, ExamCategory.IntraoralXray));
        Assert.Equal(new[] { exam }, Exam.GetExamDataByPatientId(other, date.AddDays(-1), date.AddDays(1), null, null));

        Assert.Equal(1, Exam.UpdateExam(exam, p.Org, p.Loc, p.User, 1, other, ExamCategory.IntraoralXray, null, null, Template.BitewingFour, "Bitewings", date, "UTC"));
        Exam.SetIsDeletedForExam(color, true);
        Assert.Empty(Exam.GetNonHiddenExamsByPatientId(p.Patient));
        Assert.Equal(new[] { color }, Exam.GetExamsByPatientId(p.Patient));
        Assert.Equal("BitewingFour", new ChartExamData(new Exam(exam)).Template);
    }

    [Fact]
    public void ImagesAddSetAndList()
    {
        var p = NewPractice();
        long exam = NewExam(p);
        long single = NewImage(p, exam, ImageCategory.DigitalSensor, new[] { 3, 14 });
        long pan = NewImage(p, exam, ImageCategory.Panoramic, Array.Empty<int>());
        long template = ExamImage.AddTemplateExamImage(p.Org, p.Loc, p.User, p.Patient, exam, ImageCategory.DigitalSensor, AcquisitionDevice.DexisPlatinum, Rotation.None,
            true, false, Format.Png, Format.Jpeg, Filter.None, DateTime.UtcNow.AddDays(-3), "UTC", new[] { 30 }, "{}", "t.png", 100, 80, "h", "t.jpg", 10, 8, 2, true);

        Assert.Equal(new[] { single }, ExamImage.GetDashboardTeethRelatedImagesForPatient(p.Patient, new[] { 14 }));
        Assert.Empty(ExamImage.GetDashboardTeethRelatedImagesForPatient(p.Patient, Array.Empty<int>()));
        Assert.Equal(new[] { pan }, ExamImage.GetDashboardMouthRelatedImagesForPatient(p.Patient));
        Assert.Equal(new[] { single, pan }.OrderBy(i => i), ExamImage.GetDashboardTodayImagesForPatient(p.Patient).OrderBy(i => i));
        Assert.Equal(3, ExamImage.GetDashboardAllImagesForPatient(p.Patient).Count());
        Assert.Equal(new[] { 3, 14, 30 }, ExamImage.GetToothNumbersForExamImages(exam).OrderBy(t => t));
        Assert.True(new ExamImage(template).IsMirrored);

        var acquired = new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        ExamImage.SetGammaContrastForExamImage(template, 1.5, 20);
        ExamImage.SetBlackWhiteLevels(template, 10, 200);
        ExamImage.SetAcquisitionDate(template, acquired);
        ExamImage.SetOneClickForExamImage(template, Rotation.Rotate90, Filter.ForPerio, true, true, 90, false, "a1", "m1", "c1");
        ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(template, false, true, 180, true);
        ExamImage.SetAnnotationsForExamImage(template, "a2");
        ExamImage.SetCalibrationForExamImage(template, "c2", 5.0, 0.1);
        ExamImage.SetMeasurementsForExamImage(template, "m2");
        ExamImage.SetTemplateIndexTransformation(template, 4, Rotation.Rotate180, false, false, "a3", "m3", "c3");
        ExamImage.SetTemplateIndexForExamImage(template, 5);
        ExamImage.SetTeethForExamImage(template, new[] { 8, 9 });
        var image = new ExamImage(template);
        Assert.Equal((1.5, 20, (short)10, (short)200, acquired, Filter.ForPerio, (short)180, true), (image.Gamma, image.Contrast, image.BlackLevel, image.WhiteLevel, image.AcquisitionDate, image.Filter, image.AdditionalRotation, image.IsInverted));
        Assert.Equal((Rotation.Rotate180, "a3", "m3", "c3", 5.0, 0.1, 5), (image.Rotation, image.Annotations, image.Measurements, image.CalibrationLine, image.CalibrationValue.Value, image.CalibratedPixelSize.Value, image.TemplateIndex.Value));
        Assert.Equal(new[] { 8, 9 }, image.ToothNumbers);

        ExamImage.SetIsHiddenForExamImage(pan, true);
        ExamImage.SetIsDeletedForExamImage(single, true);
        Assert.Equal(new[] { pan }, ExamImage.GetHiddenExamImagesByExamId(exam));
        Assert.Equal(new[] { single }, ExamImage.GetDeletedExamImagesByExamId(exam));
        Assert.Equal(new[] { template }, ExamImage.GetNonHiddenNonDeletedExamImagesByExamId(exam));
        Assert.Equal(2, ExamImage.GetNonDeletedExamImagesByPatientId(p.Patient).Count());

        long other = Patient.AddPatient(p.Org, "Mary", null, "Major", null, null, null, null, null);
        ExamImage.SetPatientIdForExamImage(template, other);
        Assert.Equal(other, ExamImage.GetExamImagePatientIdByExamImageId(template));
        Assert.Equal(new[] { template }, ExamImage.GetImagesByPatientId(other));
        Assert.Equal("img.png", ExamImage.GetExamImagePathByExamImageId(pan));
    }

    [Fact]
    public void GradesJustificationsFilterLevelsAnalysesAndWorkups()
    {
        var p = NewPractice();
        long image = NewImage(p, NewExam(p), ImageCategory.DigitalSensor, new[] { 3 });

        ExamImageGrade.AddExamImageGrade(p.Org, p.Loc, image, Grade.A, "good");
        Assert.True(ExamImageGrade.DoesExamImageGradeExist(image, out long gradeId));
        ExamImageGrade.UpdateExamImageGrade(gradeId, Grade.N, "redo");
        Assert.Equal((Grade.N, "redo"), (new ExamImageGrade(gradeId).Grade, new ExamImageGrade(gradeId).Comment));
        ExamImageGrade.DeleteExamImageGrade(gradeId);
        Assert.False(ExamImageGrade.DoesExamImageGradeExist(image, out _));

        long justificationId = ExamImageJustification.AddExamImageJustification(p.Org, p.Loc, image, "caries");
        ExamImageJustification.UpdateExamImageJustification(image, "bone loss");
        Assert.True(ExamImageJustification.DoesExamImageJustificationExist(image, out long foundId));
        Assert.Equal((justificationId, "bone loss"), (foundId, ExamImageJustification.GetExamImageJustification(image)));
        Assert.Equal("bone loss", new ExamImageJustificationData(foundId).Justification);
        ExamImageJustification.DeleteExamImageJustification(image);
        Assert.False(ExamImageJustification.DoesExamImageJustificationExist(image));

        ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(p.Org, p.Loc, image, 3);
        Assert.True(ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(image, out long levelId));
        ExamImageCustomFilterLevel.UpdateExamImageCustomFilterLevel(levelId, 7);
        Assert.Equal(7, new ExamImageCustomFilterLevel(levelId).FilterLevel);

        string analysis = Guid.NewGuid().ToString();
        ExamImageAIAnalysis.AddExamImageAIAnalysis(image, AIProvider.PearlClinical, "first");
        ExamImageAIAnalysis.UpsertExamImageAIAnalysis(image, AIProvider.PearlClinical, analysis);
        Assert.Equal(analysis, ExamImageAIAnalysis.GetAIAnalysisIdForExamImage(image, AIProvider.PearlClinical));
        Assert.Equal(image, ExamImageAIAnalysis.GetExamImageIdByAnalysisId(analysis));
        Assert.Equal(string.Empty, ExamImageAIAnalysis.GetAIAnalysisIdForExamImage(image, AIProvider.Videa));

        long workup = VolumeWorkup.AddVolumeWorkup(p.Org, p.Loc, image, "w", "{}");
        VolumeWorkup.SetVolumeWorkup(workup, "w2", null);
        Assert.Equal(new[] { workup }, VolumeWorkup.GetVolumeWorkupsByExamImageId(image));
        VolumeWorkup.DeleteVolumeWorkup(workup);
        Assert.Empty(VolumeWorkup.GetVolumeWorkupsByExamImageId(image));
    }

    [Fact]
    public void CustomTemplatesOrdersAndFavoriteProcedures()
    {
        var p = NewPractice();
        long custom = CustomTemplate.AddCustomTemplate(p.Org, p.Loc, p.User, ExamCategory.IntraoralXray, "Mine", null, "{}", "[]");
        CustomTemplate.UpdateCustomTemplate(custom, ExamCategory.IntraoralColor, "Mine 2", "D0210", "{}", "[1]");
        Assert.Equal(("Mine 2", "D0210"), (new CustomTemplate(custom).Name, new CustomTemplate(custom).ProcedureCode));
        Assert.Equal(new[] { custom }, CustomTemplate.GetNonHiddenCustomTemplatesByOrgId(p.Org));
        CustomTemplate.SetIsHiddenForCustomTemplate(custom, true);
        Assert.Empty(CustomTemplate.GetNonHiddenCustomTemplatesByOrgId(p.Org));
        Assert.Equal(new[] { custom }, CustomTemplate.GetCustomTemplatesByOrganizationId(p.Org));

        long customOrder = CustomTemplateOrder.AddCustomTemplateOrder(p.Org, p.Loc, custom, "mine", new[] { 2, 1 });
        long fmxOrder = CustomTemplateOrder.AddCustomTemplateOrder(p.Org, p.Loc, Template.FmxEighteen, "fmx", new[] { 3, 1, 2 });
        Assert.Equal(new[] { customOrder }, CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(p.Loc, custom));
        Assert.Equal(new[] { fmxOrder }, CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(p.Loc, Template.FmxEighteen));
        var data = new CustomTemplateOrderData(customOrder);
        Assert.Equal(("Custom", custom), (data.Template, data.CustomTemplateId.Value));
        Assert.Equal(new[] { 2, 1 }, data.CustomOrder);
        Assert.Null(new CustomTemplateOrderData(fmxOrder).CustomTemplateId);
        CustomTemplateOrder.DeleteCustomTemplateOrder(customOrder);
        Assert.Equal(new[] { fmxOrder }, CustomTemplateOrder.GetCustomTemplateOrdersByOrganizationId(p.Org));

        long favorite = FavoriteProcedure.AddFavoriteProcedure(p.Org, p.Loc, "FMX", "D0210", custom);
        Assert.Equal(new[] { favorite }, FavoriteProcedure.GetFavoriteProceduresByCustomTemplateId(custom));
        Assert.Equal(new[] { favorite }, FavoriteProcedure.GetFavoriteProceduresByLocationId(p.Loc));
        FavoriteProcedure.DeleteFavoriteProcedure(favorite);
        Assert.Empty(FavoriteProcedure.GetFavoriteProceduresByOrganizationId(p.Org));
    }

    [Fact]
    public void AuditsAddCountListAndDelete()
    {
        var p = NewPractice();
        long first = Audit.AddAudit(p.Org, p.Loc, p.User, p.Patient, AuditAction.AccessPatient, "UTC", "Chart page loaded.");
        long second = Audit.AddAudit(p.Org, p.Loc, p.User, p.Patient, AuditAction.ExamImageToolsModified, "UTC", null);
        DateTime from = DateTime.UtcNow.AddMinutes(-5), to = DateTime.UtcNow.AddMinutes(5);

        Assert.Equal(2, Audit.GetAuditsByPatientIdCount(p.Patient, from, to));
        Assert.Equal(1, Audit.GetAuditsByPatientIdCount(p.Patient, from, to, null, null, AuditAction.ExamImageToolsModified));
        Assert.Equal(new[] { first, second }, Audit.GetAuditsByPatientId(p.Patient, from, to, 1, 10, p.User, p.Loc, null).OrderBy(id => id));
        Assert.Equal("Chart page loaded.", new Audit(first).AdditionalInfo);
        Assert.Equal(2, Audit.DeleteAuditsForPatient(p.Patient));
    }

    [Fact]
    public void FeatureFlagsAddToggleAndDelete()
    {
        string name = "flag-" + Guid.NewGuid();
        FeatureFlag.AddFeatureFlag(name, null, false);
        Assert.Contains(FeatureFlag.GetAllFeatureFlags(), f => f.FlagName == name && !f.Enabled);
        FeatureFlag.UpdateFeatureFlagToggleState(name, true);
        Assert.True(FeatureFlag.GetFlagEnabledState(name));
        FeatureFlag.DeleteFeatureFlag(name);
        Assert.False(FeatureFlag.GetFlagEnabledState(name));
    }

    [Fact]
    public void ExternalIdMapsAndProviders()
    {
        var p = NewPractice();
        string ext = Guid.NewGuid().ToString("N");
        long provider = Provider.AddProvider(p.Org, "Pat", null, "Jones", "DDS", "PJ", false);
        Provider.UpdateProvider(provider, p.Org, "Pat", "R", "Jones", "DMD", "PJ", true);
        ExternalProvider.AddExternalProvider("prov" + ext, provider);
        ExternalOrganization.AddExternalOrganization("org" + ext, p.Org);
        ExternalLocation.AddExternalLocation("loc" + ext, p.Loc);
        ExternalOnlineUser.AddExternalOnlineUser("user" + ext, p.User);

        Assert.True(Provider.DoesProviderExist(provider));
        Assert.Equal(new[] { provider }, Provider.GetAllProvidersForOrganization(p.Org));
        Assert.Equal(provider, Provider.GetFirstProvider(p.Org));
        var data = new ProviderData(provider, true);
        Assert.Equal(("prov" + ext, "R", "DMD", true), (data.ExternalProviderId, data.MiddleName, data.Title, data.IsHidden));
        Assert.True(ExternalProvider.DoesExternalProviderExist("prov" + ext, out long providerId) && providerId == provider);
        Assert.Equal(p.Org, ExternalOrganization.GetInternalId("org" + ext));
        Assert.True(ExternalLocation.DoesExternalLocationExist("loc" + ext, out long locationId) && locationId == p.Loc);
        Assert.Equal("user" + ext, new OnlineUserData(p.User, true).ExternalOnlineUserId);

        Assert.Equal("UNLINKED" + p.Patient, new PatientPageData(p.Patient, true).PatientId);
        ExternalPatient.AddExternalPatient("pat" + ext, p.Patient);
        Assert.Equal(p.Patient, ExternalPatient.GetInternalId("pat" + ext));
        Assert.Equal(("pat" + ext, "org" + ext), (new PatientPageData(p.Patient, true).PatientId, new PatientPageData(p.Patient, true).OrganizationId));
        Assert.Empty(Patient.GetUnlinkedPatientsByOrganizationId(p.Org, null, null));
    }
}
