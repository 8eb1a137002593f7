/*
 * Holds the state shared by the partial-postback handlers: the injected logger, configuration and
 * session values, plus static deployment settings that Initialize sets for all instances.
 * UsingAwsStorage turns on S3 only in Imaging mode with an AWS configuration section. The
 * parameterless OnPost answers 404, and ImageData adds browser URLs to the common image model.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using GalneZo.AspNet.MethodParams;
using GalneZo.AspNet.Middleware;
using GalneZo.Common.ImageVerify;
using GalneZo.Common.VideaLicense;
using GalneZo.AspNet.Services.ImageVerify;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Routing;

namespace GalneZo.AspNet;

public partial class BasePageModel : PageModel
{
    protected readonly ILogger<BasePageModel> Logger;
    protected readonly IConfiguration Configuration;
    protected readonly SessionVariables SessionVariables;

    /// <summary>
    /// These are static, so Initialize has to run before pages are handled; until then they hold
    /// their type defaults.
    /// </summary>
    private static DeployMode DeployMode { get; set; }
    private static bool IsUsingExternalAuth { get; set; }
    private static bool IsUsingExternalIds { get; set; }
    private static string CountryCode { get; set; }
    private static string ToothNotation { get; set; }
    private static string Brand { get; set; }

    /// <summary>
    /// Both conditions are needed: an AWS section in any mode other than Imaging does not turn on
    /// S3 storage.
    /// </summary>
    private bool UsingAwsStorage => DeployMode == DeployMode.Imaging && Configuration.GetSection("AWS").Exists();

    protected BasePageModel(ILogger<BasePageModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
    {
        Logger = logger;
        Configuration = configuration;

        SessionVariables = sessionVariables;
    }

    public static void Initialize(DeployMode deployMode, bool isUsingExternalAuth, bool isUsingExternalIds, string countryCode, string toothNotation, string brand)
    {
        DeployMode = deployMode;
        IsUsingExternalAuth = isUsingExternalAuth;
        IsUsingExternalIds = isUsingExternalIds;
        CountryCode = countryCode;
        ToothNotation = toothNotation;
        Brand = brand;
    }

    #region Postback methods

    public IActionResult OnPost()
    {
        return new NotFoundResult();
    }

    public class ImageData : Common.Models.ImageData
    {
        public ImageData(long imageId, BasePageModel pageModel) : this(new ExamImage(imageId), pageModel)
        {
        }

        /// <summary>
        /// Adds the browser URLs through the page model, and for the "Custom" filter loads the
        /// stored filter level; when no level row exists, CustomFilterLevel keeps the base class
        /// value.
        /// </summary>
        public ImageData(ExamImage image, BasePageModel pageModel) : base(image)
        {
            ImageSrc = pageModel.GetImageSrc(image.ExamImageId, image.ImagePath);
            ThumbnailSrc = pageModel.GetThumbnailSrc(image.ExamImageId, image.ThumbnailPath);
            if (Filter.Equals("Custom"))
            {
                if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(image.ExamImageId, out long examImageCustomFilterLevelId))
                {
                    CustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId).FilterLevel;
                }
            }
        }
    }

    #endregion
}
