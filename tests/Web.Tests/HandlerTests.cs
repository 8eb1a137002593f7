using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Web.Tests;

// Runs each page's handlers as its script does (token, JSON body), then reads the JSON, the rows and the stored files.
public class HandlerTests(AnonymousServer server) : IClassFixture<AnonymousServer>
{
    sealed class Session(HttpClient client, long id)
    {
        public readonly HttpClient Client = client;
        public readonly long Id = id;

        public Task<HttpResponseMessage> Send(string call, object body = null) => Client.PostAsJsonAsync("/" + call.Replace("/", "?handler="), body);

        public async Task<JsonElement> Post(string call, object body = null)
        {
            HttpResponseMessage response = await Send(call, body);
            Assert.True(response.IsSuccessStatusCode, call + ": " + response.StatusCode);
            return response.Content.Headers.ContentType?.MediaType == "application/json" ? await response.Content.ReadFromJsonAsync<JsonElement>() : default;
        }

        public async Task<long> Id64(string call, object body = null) => (await Post(call, body)).GetInt64();

        // Uploads an image and its thumbnail to FileUpload.ashx and returns the guid.
        public async Task<string> Upload(string page, params string[] files)
        {
            JsonElement upload = await Post(page + "/GetFileUploadParameters", new { Param0 = "image/png", Param1 = "image/jpeg", Param2 = Id });
            var form = new MultipartFormDataContent();
            foreach (string file in files) form.Add(new StringContent(file), file, file);
            HttpResponseMessage response = await Client.PostAsync("/" + upload.GetProperty("Urls")[0].GetString(), form);
            Assert.Equal(files.Length == 2 ? HttpStatusCode.OK : HttpStatusCode.BadRequest, response.StatusCode);
            return upload.GetProperty("Guid").GetString();
        }

        public async Task<(long Provider, long Exam, long Image)> Capture(string page = "Acquire", string name = "FMX")
        {
            long provider = await Id64(page + "/UpdateProvider", new { ProviderId = Id.ToString(), FirstName = "Dee", LastName = "Doc", ShortName = "DD", Title = "Dr" });
            long exam = await Id64(page + "/AddExamToDatabase", new { Param0 = provider, Param1 = "IntraoralXray", Param2 = "D0210", Param4 = "FmxEighteen", Param5 = name, Param7 = Id });
            long image = await Id64(page + "/AddSingleImageToDatabase", new
            {
                Param0 = await Upload(page, "image.png", "thumb.jpg"), Param1 = "image/png", Param2 = "image/jpeg", Param3 = exam, Param4 = "DigitalSensor",
                Param5 = "Simulation", Param6 = "None", Param7 = "None", Param9 = new[] { 3 }, Param10 = "{}", Param11 = 64, Param12 = 48, Param13 = "hash",
                Param14 = 8, Param15 = 6, Param16 = true, Param17 = Id,
            });
            return (provider, exam, image);
        }
    }

    async Task<Session> Open(string page = "Acquire", bool setPageData = true)
    {
        HttpClient client = server.NewClient();
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, "/" + page));
        var session = new Session(client, Random.Shared.Next(1_000_000, int.MaxValue));
        string id = session.Id.ToString();
        if (setPageData)
            await session.Post(page + "/SetPageData", new
            {
                Param0 = new { OrganizationId = id, Alias = "org", Name = "Practice" },
                Param1 = new { LocationId = id, Alias = "main", Name = "Main Office", Timezone = "UTC" },
                Param2 = new { OnlineUserId = id, Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Username = "ann" },
                Param3 = new { PatientId = id, FirstName = "Pat", LastName = "Smith", Gender = "F", DateOfBirth = 0 },
            });
        return session;
    }

    // The first row of a query on the database the server uses, its values joined by spaces.
    static string Row(string sql, long id)
    {
        using var connection = new NpgsqlConnection(WebServer.ConnectionString);
        connection.Open();
        using NpgsqlDataReader reader = new NpgsqlCommand(sql, connection) { Parameters = { new("id", id) } }.ExecuteReader();
        if (!reader.Read()) return null;
        var values = new object[reader.FieldCount];
        reader.GetValues(values);
        return string.Join(" ", values);
    }

    static string Text(JsonElement element, string name) => element.GetProperty(name).ToString();

    [Fact]
    public async Task CaptureStoresSingleAndTemplateImagesAndServesThemCached()
    {
        Session s = await Open("OrthoReport");
        (long provider, long exam, long single) = await s.Capture("OrthoReport");
        await s.Upload("AcquireIntraoralXray", "image.png"); // one file only: 400
        string guid = await s.Upload("AcquireIntraoralXray", "image.png", "thumbnail.jpg");
        long template = await s.Id64("AcquireIntraoralXray/AddTemplateImageToDatabase", new
        {
            Param0 = guid, Param1 = "image/png", Param2 = "image/jpeg", Param3 = exam, Param4 = "DigitalSensor", Param5 = "Simulation", Param6 = "Rotate90",
            Param7 = true, Param9 = "None", Param11 = new[] { 8, 9 }, Param12 = "{}", Param13 = 64, Param14 = 48, Param15 = "hash", Param16 = 8, Param17 = 6,
            Param18 = 2, Param19 = true, Param20 = s.Id, Param21 = 0, Param22 = false, Param23 = 1.5, Param24 = 10,
        });
        Assert.Equal("True 2 1.5 10", Row("SELECT IsMirrored, TemplateIndex, Gamma, Contrast FROM ExamImage WHERE ExamImageID = @id", template));
        Assert.Equal("thumbnail.jpg", File.ReadAllText(Path.Combine(server.StoragePath, s.Id.ToString(), "Thumbnails", guid + ".jpg")));

        string src = (await s.Post("AcquireIntraoralXray/GetExamImageSrc", template)).GetString();
        Assert.Equal("image.png", await s.Client.GetStringAsync("/" + src));
        HttpResponseMessage thumbnail = await s.Client.GetAsync("/Thumbnail.ashx?Id=" + template);
        Assert.Equal(("thumbnail.jpg", TimeSpan.FromSeconds(900)), (await thumbnail.Content.ReadAsStringAsync(), thumbnail.Headers.CacheControl!.MaxAge));
        foreach (string path in new[] { "/Thumbnail.ashx?Id=" + template, "/" + src })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { IfModifiedSince = thumbnail.Content.Headers.LastModified } };
            Assert.Equal(HttpStatusCode.NotModified, (await s.Client.SendAsync(request)).StatusCode);
        }

        JsonElement images = await s.Post("OrthoReport/GetImagesByPatientIdByCategory", new { Param0 = s.Id, Param1 = "IntraoralXray" });
        Assert.Equal(new[] { single, template }, images.EnumerateArray().Select(i => i.GetProperty("ImageId").GetInt64()).Order());
        Assert.Equal(0, (await s.Post("OrthoReport/GetImagesByPatientIdByCategory", new { Param0 = s.Id, Param1 = "ExtraoralXray" })).GetArrayLength());
        Assert.Equal(provider, (await s.Post("OrthoReport/GetPatientExams", s.Id))[0].GetProperty("ProviderId").GetInt64());
    }

    [Fact]
    public async Task CaptureEditsImagesGradesAndExams()
    {
        Session s = await Open();
        (_, long exam, long image) = await s.Capture();
        await s.Post("Acquire/SetImageAdditionalData", new { Param0 = image, Param1 = true, Param3 = 90, Param5 = 1.0, Param7 = "[a]", Param12 = s.Id });
        await s.Post("Acquire/SetImageTemplateIndex", new { Param0 = image, Param1 = 4, Param2 = s.Id });
        await s.Post("Acquire/SetImageIsHidden", new { Param0 = image, Param1 = true, Param2 = s.Id });
        JsonElement hidden = (await s.Post("Acquire/GetAllHiddenImages", exam))[0];
        Assert.Equal("True 90 4 [a] 1", string.Join(" ", new[] { "IsFlipped", "AdditionalRotation", "TemplateIndex", "Annotations", "Gamma" }.Select(p => Text(hidden, p))));
        await s.Post("Acquire/SetImageIsDeleted", new { Param0 = image, Param1 = true, Param2 = s.Id });
        Assert.Equal("True", Row("SELECT IsDeleted FROM ExamImage WHERE ExamImageID = @id", image));

        await s.Post("Acquire/AddExamImageGrade", new { Param0 = image, Param1 = "A", Param2 = "sharp" });
        await s.Post("Acquire/SetExamImageGrade", new { Param0 = image, Param1 = "N", Param2 = "blurred" });
        Assert.Equal(HttpStatusCode.InternalServerError, (await s.Send("Acquire/SetExamImageGrade", new { Param0 = image, Param1 = "B" })).StatusCode);
        JsonElement grade = await s.Post("Acquire/GetExamImageGrade", image);
        Assert.Equal("N blurred", Text(grade, "Grade") + " " + Text(grade, "Comment"));
        await s.Post("Acquire/SetExamImageGrade", new { Param0 = image, Param1 = "U" });
        Assert.Equal(JsonValueKind.Null, (await s.Post("Acquire/GetExamImageGrade", image)).ValueKind);

        await s.Post("Acquire/AddExamImageJustification", new { Param0 = image, Param1 = "pain" });
        await s.Post("Acquire/SetExamImageJustification", new { Param0 = image, Param1 = "caries" });
        Assert.Equal("caries", (await s.Post("Acquire/GetExamImageJustification", image)).GetString());
        await s.Post("Acquire/SetExamImageJustification", new { Param0 = image });
        Assert.Equal(JsonValueKind.Null, (await s.Post("Acquire/GetExamImageJustification", image)).ValueKind);

        await s.Post("Acquire/AddExamImageCustomFilterLevel", new { Param0 = image, Param1 = 3 });
        await s.Post("Acquire/SetExamImageCustomFilterLevel", new { Param0 = s.Id, Param1 = image, Param2 = 7 });
        Assert.Equal("7", Row("SELECT FilterLevel FROM ExamImageCustomFilterLevel WHERE ExamImageID = @id", image));
        long workup = await s.Id64("Acquire/AddVolumeWorkupToDatabase", new { Param0 = image, Param1 = "airway", Param2 = "{}" });
        Assert.Equal("airway", Row("SELECT Name FROM VolumeWorkup WHERE VolumeWorkupID = @id", workup));
        await s.Post("Acquire/AddExamImageAIAnalysis", new { Param0 = image, Param1 = "VideaClinical", Param2 = "first" });
        await s.Post("AcquireIntraoralXray/SetExamImageAnalysisId", new { Param0 = image, Param1 = "VideaClinical", Param2 = "second" });
        Assert.Equal("second", (await s.Post("Acquire/GetExamImageAIAnalysisId", new { Param0 = image, Param1 = "VideaClinical" })).GetString());

        await s.Post("Acquire/UpdateProvider", new { ProviderId = s.Id.ToString(), FirstName = "Dana", LastName = "Doc", ShortName = "DD", Title = "Dr" });
        Assert.Equal("Dana", Row("SELECT FirstName FROM Provider WHERE ProviderID = @id", s.Id));
        await s.Post("Acquire/SetExamIsDeleted", new { Param0 = exam, Param1 = true, Param2 = s.Id });
        Assert.Equal("True", Row("SELECT IsDeleted FROM Exam WHERE ExamID = @id", exam));
    }

    [Fact]
    public async Task AcquisitionSetupKeepsTemplatesOrdersFavoritesAndSettings()
    {
        Session s = await Open("AcquireSetup");
        long bitewings = await s.Id64("AcquireSetup/AddCustomTemplateToDatabase", new { Param0 = "BW", Param1 = "D0274", Param2 = "IntraoralXray", Param3 = "{}", Param4 = "[1,2]" });
        long pano = await s.Id64("CustomTemplateEdit/AddCustomTemplateToDatabase", new { Param0 = "Pano", Param1 = "D0330", Param2 = "ExtraoralXray", Param3 = "{}", Param4 = "[3]" });
        await s.Post("CustomTemplateEdit/UpdateCustomTemplate", new { Param0 = bitewings, Param1 = "BW4", Param2 = "D0274", Param3 = "IntraoralXray", Param4 = "{}", Param5 = "[1,2,3,4]" });
        Assert.Equal("BW4", Text(await s.Post("CustomTemplateEdit/GetCustomTemplate", bitewings), "Name"));

        long order = await s.Id64("AcquireSetup/AddCustomTemplateOrderToDatabase", new { Param0 = "Custom", Param1 = bitewings, Param2 = "mine", Param3 = new[] { 2, 1 } });
        long fmxOrder = await s.Id64("AcquireSetup/AddCustomTemplateOrderToDatabase", new { Param0 = "FmxEighteen", Param2 = "fmx", Param3 = new[] { 1, 2, 3 } });
        Assert.Equal(HttpStatusCode.InternalServerError, (await s.Send("AcquireSetup/AddCustomTemplateOrderToDatabase", new { Param0 = "Custom", Param2 = "x" })).StatusCode);
        Assert.Equal("[2,1]", Text((await s.Post("AcquireSetup/GetCustomTemplateOrders", new { Param0 = "Custom", Param1 = bitewings }))[0], "CustomOrder"));
        await s.Post("AcquireSetup/DeleteCustomTemplateOrderFromDatabase", fmxOrder);
        Assert.Equal(0, (await s.Post("AcquireSetup/GetCustomTemplateOrders", new { Param0 = "FmxEighteen" })).GetArrayLength());
        Assert.NotNull(Row("SELECT 1 FROM CustomTemplateOrder WHERE CustomTemplateOrderID = @id", order));

        await s.Post("AcquireSetup/AddFavoriteProcedureToDatabase", new { Param0 = "bw", Param1 = "D0274", Param2 = bitewings });
        JsonElement favorites = await s.Post("AcquireSetup/AddFavoriteProceduresToDatabase",
            new { Param0 = new[] { "plain", "pano" }, Param1 = new[] { "D1", "D2" }, Param2 = new long?[] { null, pano } });
        await s.Post("AcquireSetup/DeleteFavoriteProcedureFromDatabase", favorites[0].GetInt64());
        await s.Post("CustomTemplateEdit/SetCustomTemplateIsHidden", new { Param0 = pano, Param1 = true });
        Assert.Equal(new[] { "bw" }, (await s.Post("AcquireSetup/GetFavoriteProcedures")).EnumerateArray().Select(f => Text(f, "Name")));
        Assert.Equal(new[] { bitewings }, (await s.Post("AcquireSetup/GetAllCustomTemplates")).EnumerateArray().Select(t => t.GetProperty("CustomTemplateId").GetInt64()));

        await s.Post("AcquireSetup/SetLocationSettings", "{\"Sensor\":1}");
        await s.Post("AcquireSetup/SetLocationSettings", "{\"Sensor\":2}");
        Assert.Equal("{\"Sensor\":2}", Text(await s.Post("AcquireSetup/GetAllSettings"), "LocationSettings"));
        Assert.Equal(37, (await s.Post("AcquireSetup/GetDatabaseRevision")).GetInt32());

        await s.Capture("AcquireSetup");
        Assert.Equal("[1,0]", (await s.Post("AcquireSetup/GetPatientsNonHiddenExamCount", new[] { s.Id.ToString(), "-1" })).GetRawText());
        Assert.Equal("[1,0]", (await s.Post("AcquireSetup/GetPatientsNonHiddenExamCountByInternalId", new[] { s.Id, -1 })).GetRawText());
        await s.Post("AcquireSetup/UpdatePatient", new { PatientId = s.Id.ToString(), FirstName = "Patty", LastName = "Smith", Gender = "F", DateOfBirth = 0 });
        Assert.Equal(s.Id + 1, await s.Id64("AcquireSetup/UpdatePatient", new { PatientId = (s.Id + 1).ToString(), FirstName = "Sib", LastName = "Smith", Gender = "M", DateOfBirth = 0 }));
        Assert.Equal("Patty " + s.Id, Row("SELECT FirstName, OrganizationID FROM Patient WHERE PatientID = @id", s.Id));
        Assert.Equal("Sib " + s.Id, Row("SELECT FirstName, OrganizationID FROM Patient WHERE PatientID = @id", s.Id + 1));
    }

    [Fact]
    public async Task BrowsingPagesListExamsAndImages()
    {
        Session s = await Open("Chart");
        (_, long older, long shown) = await s.Capture("Acquire", "Older");
        (_, long newer, long hidden) = await s.Capture("Acquire", "Newer");
        await s.Post("Acquire/SetImageIsHidden", new { Param0 = hidden, Param1 = true, Param2 = s.Id });

        long[] Ids(JsonElement list, string name = "ImageId") => list.EnumerateArray().Select(e => e.GetProperty(name).GetInt64()).ToArray();
        Assert.Equal(new[] { hidden, shown }, Ids(await s.Post("Chart/GetAllImages", new { Param0 = new[] { 3 }, Param1 = s.Id })));
        Assert.Empty(Ids(await s.Post("Chart/GetAllImages", new { Param0 = new[] { 30 }, Param1 = s.Id })));
        Assert.Empty(Ids(await s.Post("Chart/GetExamImages", newer)));
        JsonElement chart = await s.Post("Chart/GetNonHiddenExams", s.Id);
        Assert.Equal("1 [3] 0 []", $"{chart[1].GetProperty("ExamImageCount")} {chart[1].GetProperty("ToothNumbers")} {chart[0].GetProperty("ExamImageCount")} {chart[0].GetProperty("ToothNumbers")}");
        Assert.Equal(new[] { newer, older }, Ids(await s.Post("ClaimAttachment/GetNonHiddenExams", s.Id), "ExamId"));
        Assert.Equal(new[] { hidden }, Ids(await s.Post("ClaimAttachment/GetAllImages", newer)));

        JsonElement first = await s.Post("Overview/GetFirstExam", new { Param0 = "IntraoralXray", Param1 = s.Id });
        Assert.Equal((newer, true, false), (first.GetProperty("ExamId").GetInt64(), first.GetProperty("HasOlderExams").GetBoolean(), first.GetProperty("HasNewerExams").GetBoolean()));
        JsonElement next = await s.Post("Overview/GetNextExam", new { Param0 = newer, Param1 = "IntraoralXray", Param2 = s.Id });
        Assert.Equal((older, false, true), (next.GetProperty("ExamId").GetInt64(), next.GetProperty("HasOlderExams").GetBoolean(), next.GetProperty("HasNewerExams").GetBoolean()));
        Assert.Equal(newer, (await s.Post("Overview/GetPreviousExam", new { Param0 = older, Param1 = "IntraoralXray", Param2 = s.Id })).GetProperty("ExamId").GetInt64());
        JsonElement none = await s.Post("Overview/GetFirstExam", new { Param0 = "Panorama", Param1 = s.Id });
        Assert.Equal("0 Panorama", $"{none.GetProperty("ExamId")} {none.GetProperty("Category")}");
        Assert.Equal(new[] { shown }, Ids(await s.Post("Overview/GetNonHiddenNonDeletedImagesForExam", older)));

        Assert.Equal(new[] { shown }, Ids(await s.Post("Gallery/GetImagesByExamId", older)));
        Assert.Equal(2, (await s.Post("Gallery/GetPatientExams", s.Id)).GetArrayLength());
        Assert.Equal(new[] { hidden, shown }, Ids(await s.Post("Gallery/GetPatientImages", s.Id)));
        Assert.Equal(s.Id, (await s.Post("Gallery/GetInternalProviderId", s.Id.ToString())).GetInt64());
        Assert.Equal(2, (await s.Post("DashboardThumbnails/GetImagesForDashboard", new { Param0 = s.Id, Param1 = true, Param2 = true, Param3 = new[] { 3 } })).GetArrayLength());
        Assert.Equal("Thumbnail.ashx?Id=" + shown, Text((await s.Post("DashboardImagePreview/GetImages", new[] { shown }))[0], "ThumbnailSrc"));
        // A tooth matches whole entries of the list only: tooth 3 does not find tooth 13.
        await s.Post("View/SetImageTeeth", new { Param0 = shown, Param1 = new[] { 13 }, Param2 = s.Id });
        Assert.Equal(new[] { hidden }, Ids(await s.Post("Chart/GetAllImages", new { Param0 = new[] { 3 }, Param1 = s.Id })));
    }

    [Fact]
    public async Task ExtractReturnsThePatientsWholeRecord()
    {
        Session s = await Open("Extract");
        (_, long exam, long image) = await s.Capture();
        long template = await s.Id64("AcquireSetup/AddCustomTemplateToDatabase", new { Param0 = "BW", Param1 = "D0274", Param2 = "IntraoralXray", Param3 = "{}", Param4 = "[1,2]" });
        await s.Post("AcquireSetup/AddCustomTemplateOrderToDatabase", new { Param0 = "Custom", Param1 = template, Param2 = "mine", Param3 = new[] { 2, 1 } });
        await s.Post("AcquireSetup/AddFavoriteProcedureToDatabase", new { Param0 = "bw", Param1 = "D0274", Param2 = template });
        await s.Post("Acquire/AddExamImageGrade", new { Param0 = image, Param1 = "N", Param2 = "blurred" });
        await s.Post("Acquire/AddExamImageJustification", new { Param0 = image, Param1 = "pain" });
        await s.Post("Acquire/AddExamImageCustomFilterLevel", new { Param0 = image, Param1 = 3 });
        await s.Post("Acquire/AddVolumeWorkupToDatabase", new { Param0 = image, Param1 = "airway", Param2 = "{}" });

        Assert.Equal($"[{s.Id}]", (await s.Post("Extract/GetPatients")).GetRawText());
        Assert.Equal("Smith", Text(await s.Post("Extract/GetPatient", s.Id), "LastName"));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Send("Extract/GetPatient", -1)).StatusCode);
        Assert.Equal(exam, (await s.Post("Extract/GetExams", s.Id))[0].GetProperty("ExamId").GetInt64());
        Assert.Equal(image, (await s.Post("Extract/GetExamImages", exam))[0].GetProperty("ImageId").GetInt64());
        Assert.Equal("N", Text(await s.Post("Extract/GetExamImageGrade", image), "Grade"));
        Assert.Equal("pain", Text(await s.Post("Extract/GetExamImageJustification", image), "Justification"));
        Assert.Equal("3", Text(await s.Post("Extract/GetExamImageCustomFilterLevel", image), "FilterLevel"));
        Assert.Equal("airway", Text((await s.Post("Extract/GetVolumeWorkups", image))[0], "Name"));
        Assert.Equal("BW", Text((await s.Post("Extract/GetCustomTemplates"))[0], "Name"));
        Assert.Equal("mine", Text((await s.Post("Extract/GetCustomTemplateOrders"))[0], "Name"));
        Assert.Equal("bw", Text((await s.Post("Extract/GetFavoriteProcedures"))[0], "Name"));
        Assert.Equal(37, (await s.Post("Extract/GetDatabaseRevision")).GetInt32());
    }

    [Fact]
    public async Task LaunchersFindPatientsProvidersFlagsAndMoveExams()
    {
        Session parent = await Open("Default", false);
        string user = Text(await parent.Post("Default/SetPageData"), "OnlineUserId");
        JsonElement page = await parent.Post("Default/GetPageData", new { Param0 = "0" });
        Assert.Equal((user, "UTC"), (Text(page.GetProperty("OnlineUser"), "OnlineUserId"), Text(page.GetProperty("Location"), "Timezone")));
        Assert.True((await parent.Post("Default/AddOrganizationTest")).GetBoolean());
        Assert.Null(Row("SELECT 1 FROM Organization WHERE OrganizationID = @id", 12345));
        await parent.Post("Default/SetAICredentials", "Pearl");
        Assert.Equal("Pearl", Text(await parent.Post("Acquire/GetAICredentials"), "Provider"));
        Assert.Equal(user, Text(await parent.Post("PmsHost/SetPageData"), "OnlineUserId"));
        string org = Text(page.GetProperty("Organization"), "OrganizationId");
        Assert.All((await parent.Post("PmsHost/GetPatientsByQuery", "a")).EnumerateArray(), p => Assert.Equal(org, Text(p, "OrganizationId")));

        Session s = await Open("DesktopPatient");
        string flag = "Flag" + s.Id;
        // No handler adds a flag; the dashboard only toggles those in the table.
        Row("INSERT INTO FeatureFlag VALUES ('Flag' || @id, 'Test flag', false, now())", s.Id);
        await s.Post("FeatureFlagsDashboard/UpdateFeatureFlagToggleState", new { Param0 = flag, Param1 = true });
        Assert.Contains((await s.Post("FeatureFlagsDashboard/GetAllFeatureFlags")).EnumerateArray(), f => Text(f, "FlagName") == flag && f.GetProperty("Enabled").GetBoolean());

        (_, long exam, long image) = await s.Capture();
        Assert.Equal(new[] { s.Id.ToString() }, (await s.Post("Desktop/GetPatientsByFirstLast", new { Param0 = "pat", Param1 = "SMI" })).EnumerateArray().Select(p => Text(p, "PatientId")));
        Assert.Equal(0, (await s.Post("Offline/GetPatientsByFirstLast", new { Param0 = "Pat", Param1 = "Jones" })).GetArrayLength());
        Assert.Equal(s.Id.ToString(), Text((await s.Post("Offline/GetPatientsByQuery", "smi"))[0], "PrimaryProviderId"));
        Assert.Equal("DD - Dee Doc", Text((await s.Post("Desktop/GetProviders"))[0], "DisplayName"));
        Assert.Equal("Pat", Text(await s.Post("Desktop/GetInternalPatientData", s.Id), "FirstName"));
        Assert.Equal("Smith", Text(await s.Post("Desktop/GetPatientData", s.Id.ToString()), "LastName"));

        long kid = await s.Id64("OfflinePatient/AddPatientToDatabase", new { Param0 = "Kim", Param2 = "Smith", Param6 = "M", Param7 = 946684800000 });
        Assert.Equal($"[[{exam}],[]]", (await s.Post("DesktopPatient/GetPatientsExamIds", new[] { s.Id.ToString(), "-1" })).GetRawText());
        await s.Post("DesktopPatient/SetExamsPatient", new { Param0 = new[] { exam }, Param1 = kid });
        Assert.Equal($"[[],[{exam}]]", (await s.Post("DesktopPatient/GetPatientsExamIdsByInternalId", new[] { s.Id, kid })).GetRawText());
        Assert.Equal("[0,1]", (await s.Post("DesktopPatient/GetPatientsNonHiddenExamCountByInternalId", new[] { s.Id, kid })).GetRawText());
        Assert.Equal(kid.ToString(), Row("SELECT PatientID FROM ExamImage WHERE ExamImageID = @id", image));
        Assert.Equal(kid, await s.Id64("DesktopPatient/GetInternalPatientId", kid.ToString()));
    }

    [Fact]
    public async Task ViewerHandlersEditExamsImagesWorkupsAndSettings()
    {
        Session s = await Open("View");
        (long provider, long exam, long image) = await s.Capture();
        await s.Post("View/AddAudit", new { Param0 = s.Id, Param1 = "ExamPrinted", Param2 = "printed" });
        await s.Post("View/AddAudit", new { Param0 = s.Id, Param1 = "Faxed", Param2 = "faxed" });
        Assert.Equal("23", Row("SELECT AuditActionID FROM Audit WHERE PatientID = @id AND AdditionalInfo = 'printed'", s.Id));
        Assert.Null(Row("SELECT 1 FROM Audit WHERE PatientID = @id AND AdditionalInfo = 'faxed'", s.Id));

        await s.Post("View/SetExamDate", new { Param0 = exam, Param1 = 946684800000, Param2 = s.Id });
        await s.Post("View/SetExamName", new { Param0 = exam, Param1 = "Renamed", Param2 = s.Id });
        await s.Post("View/SetImageTemplateIndexTransformation", new { Param0 = image, Param1 = 5, Param2 = "Rotate270", Param3 = true, Param5 = "[a]", Param8 = s.Id });
        await s.Post("View/SetImageOneClick", new { Param0 = image, Param1 = "Rotate90", Param2 = "ForEndo", Param3 = true, Param5 = 180, Param7 = "[a]", Param10 = s.Id });
        await s.Post("View/SetImageAnnotations", new { Param0 = image, Param1 = "[a2]", Param2 = s.Id });
        await s.Post("View/SetImageMeasurements", new { Param0 = image, Param1 = "[m2]", Param2 = s.Id });
        await s.Post("View/SetImageCalibration", new { Param0 = image, Param1 = "l2", Param2 = 5.0, Param3 = 0.05, Param4 = s.Id });
        await s.Post("View/SetImageBlackWhiteLevels", new { Param0 = image, Param1 = 10, Param2 = 200, Param3 = s.Id });
        await s.Post("View/SetImageGammaContrast", new { Param0 = image, Param1 = 1.4, Param2 = 20, Param3 = s.Id });
        await s.Post("View/SetImageTeeth", new { Param0 = image, Param1 = new[] { 7, 8 }, Param2 = s.Id });
        JsonElement viewed = (await s.Post("View/GetAllImages", exam))[0];
        Assert.Equal("946684800000 5 Rotate90 ForEndo True False 180 [a2] [m2] l2 5 0.05 10 200 1.4 20 [7,8]", string.Join(" ", new[] { "AcquisitionDate", "TemplateIndex",
            "Rotation", "Filter", "IsFlipped", "IsMirrored", "AdditionalRotation", "Annotations", "Measurements", "CalibrationLine", "CalibrationValue", "CalibratedPixelSize",
            "BlackLevel", "WhiteLevel", "Gamma", "Contrast", "ToothNumbers" }.Select(p => Text(viewed, p))));
        JsonElement listed = (await s.Post("View/GetAllExams", s.Id))[0];
        Assert.Equal("Renamed Ann [7,8]", $"{Text(listed, "Name")} {Text(listed.GetProperty("OnlineUserData"), "FirstName")} {Text(listed, "ToothNumbers")}");
        Assert.Equal(exam, (await s.Post("View/GetNonHiddenExams", s.Id))[0].GetProperty("ExamId").GetInt64());
        Assert.Equal(0, (await s.Post("View/GetAllDeletedImages", exam)).GetArrayLength());
        Assert.Equal(0, (await s.Post("View/GetConvertedExamImageCountForPatient", s.Id)).GetInt32());
        Assert.Equal(provider.ToString(), (await s.Post("View/GetExternalProviderId", provider)).GetString());

        long workup = await s.Id64("Acquire/AddVolumeWorkupToDatabase", new { Param0 = image, Param1 = "airway", Param2 = "{}" });
        await s.Post("View/SetVolumeWorkup", new { Param0 = workup, Param1 = "nerve", Param2 = "{\"z\":1}" });
        Assert.Equal("nerve {\"z\":1}", Row("SELECT Name, Workup FROM VolumeWorkup WHERE VolumeWorkupID = @id", workup));
        await s.Post("View/DeleteVolumeWorkupFromDatabase", workup);
        Assert.Null(Row("SELECT 1 FROM VolumeWorkup WHERE VolumeWorkupID = @id", workup));
        await s.Post("View/UpdateExamImageAIAnalysis", new { Param0 = image, Param1 = "PearlClinical", Param2 = "p1" });
        await s.Post("View/UpdateExamImageAIAnalysis", new { Param0 = image, Param1 = "PearlClinical", Param2 = "p2" });
        Assert.Equal("p2", (await s.Post("Chart/GetExamImageAIAnalysisId", new { Param0 = image, Param1 = "PearlClinical" })).GetString());

        await s.Post("View/SetOnlineUserSettings", "{\"Zoom\":1}");
        await s.Post("View/SetOrganizationSettings", "{\"Logo\":1}");
        await s.Post("View/SetOrganizationSettings", "{\"Logo\":2}");
        JsonElement settings = await s.Post("View/GetAllSettings");
        Assert.Equal(("{\"Logo\":2}", "{\"Zoom\":1}"), (Text(settings, "OrganizationSettings"), Text(settings, "OnlineUserSettings")));

        long kid = await s.Id64("OfflinePatient/AddPatientToDatabase", new { Param0 = "Kim", Param2 = "Smith", Param6 = "M", Param7 = 0 });
        Assert.Equal(1, (await s.Post("View/SetExamImagesPatientId", new { Param0 = new[] { image }, Param1 = new[] { kid }, Param2 = new[] { exam } })).GetInt32());
        Assert.Equal(image, (await s.Post("View/GetImagesByPatientId", kid))[0].GetProperty("ImageId").GetInt64());
        await s.Post("View/SetExamPatient", new
        {
            Param0 = exam, Param1 = Array.Empty<long>(), Param2 = new { PatientId = (s.Id + 1).ToString(), FirstName = "Sib", LastName = "Smith", Gender = "M", DateOfBirth = 0 },
        });
        Assert.Equal($"{s.Id + 1} {s.Id + 1}", Row("SELECT Exam.PatientID, ExamImage.PatientID FROM Exam JOIN ExamImage USING (ExamID) WHERE ExamID = @id", exam));
    }

    [Fact]
    public async Task AnotherOrganizationsRowsAreForbidden()
    {
        Session owner = await Open();
        (_, long exam, long image) = await owner.Capture();
        Session other = await Open("View");
        foreach (HttpResponseMessage response in new[]
                 {
                     await other.Send("Acquire/GetExamImageSrc", image), await other.Send("View/SetExamName", new { Param0 = exam, Param1 = "x", Param2 = other.Id }),
                     await other.Send("AcquireSetup/UpdatePatient", new { PatientId = owner.Id.ToString(), FirstName = "X", LastName = "Y", Gender = "M", DateOfBirth = 0 }),
                 })
            Assert.StartsWith("/AccessDenied", response.Headers.Location!.AbsolutePath);
        foreach (string path in new[] { "/Image.ashx?Id=", "/Thumbnail.ashx?Id=" })
            Assert.Equal(HttpStatusCode.Forbidden, (await other.Client.GetAsync(path + image)).StatusCode);
        var form = new MultipartFormDataContent { { new StringContent("image"), "image", "image.png" }, { new StringContent("thumb"), "thumb", "thumb.jpg" } };
        string upload = $"/FileUpload.ashx?PatientId={owner.Id}&Guid={Guid.NewGuid()}&ImageContentType=image/png&ThumbContentType=image/jpeg";
        Assert.Equal(HttpStatusCode.Forbidden, (await other.Client.PostAsync(upload, form)).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await other.Post("Desktop/GetInternalPatientData", owner.Id)).ValueKind);
        Assert.Equal(("FMX", "Pat"), (Row("SELECT Name FROM Exam WHERE ExamID = @id", exam), Row("SELECT FirstName FROM Patient WHERE PatientID = @id", owner.Id)));
    }

    [Fact]
    public async Task HandlersWithoutASessionFailAsTheCodeDoes()
    {
        Session s = await Open("Acquire", false);
        Assert.Equal(HttpStatusCode.InternalServerError, (await s.Send("Acquire/AddExamToDatabase", new { Param1 = "IntraoralXray", Param4 = "None" })).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await s.Send("View/GetAllExams", 1)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await s.Client.GetAsync("/Image.ashx?Id=1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Client.GetAsync("/Thumbnail.ashx?Id=x")).StatusCode);
        Assert.Equal("None", Text(await s.Post("Acquire/GetAICredentials"), "Provider"));
        Assert.Equal(HttpStatusCode.BadRequest, (await server.NewClient().PostAsJsonAsync("/Acquire?handler=GetAICredentials", (object)null)).StatusCode);
    }
}
