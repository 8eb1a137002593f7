/*
 * Builds and runs the web host in one of three deploy modes read from configuration: Imaging,
 * Offline or Desktop. The mode decides the logging sinks, listening ports, data store, file
 * storage, sign-in scheme, token services and health checks. Main sets up Serilog first, then
 * takes a named mutex in every mode except Imaging. It then calls the helpers in a fixed order,
 * because later ones use out values and static state (DataStore, DesktopSettings, page model
 * bases) that earlier ones set. After Build it registers lifetime hooks and assembles the
 * middleware pipeline, where the order of MapWhen branches against HTTPS redirection, static files
 * and session decides what each request passes through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using Amazon.S3;
using BriveLor;
using TorriZa;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Core;
using Serilog.Events;
using GalneZo.AspNet;
using GalneZo.AspNet.HealthChecks;
using GalneZo.AspNet.HealthChecks.Database;
using GalneZo.AspNet.HealthChecks.S3;
using GalneZo.AspNet.HealthChecks.Storage;
using GalneZo.AspNet.HealthChecks.Version;
using GalneZo.AspNet.Middleware;
using GalneZo.AspNet.Services;
using GalneZo.AspNet.Services.DesktopStartupDiagnostics;
using GalneZo.AspNet.Services.ImageVerify;
using GalneZo.AspNet.Services.PracticeAuth;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using GalneZo.Common.ImageVerify;
using GalneZo.Core.Pages;

namespace GalneZo.Core
{
    public static class Program
    {
        /// <summary>
        /// One constant for the attribute appended to the antiforgery, session and authentication
        /// cookies when DisableSameSiteCookies is set, so all three cookies carry the same raw
        /// Set-Cookie extension.
        /// </summary>
        private const string PartitionedCookieAttribute = "Partitioned";
        /// <summary>
        /// Overall minimum level for Desktop logging. Serilog checks the switch on every event, so
        /// lowering it in ConfigureLogging after CreateLogger still changes what the logger already
        /// built writes.
        /// </summary>
        private static readonly LoggingLevelSwitch LoggingLevelSwitch =
            new LoggingLevelSwitch(LogEventLevel.Information);
        /// <summary>
        /// Separate switch for the Microsoft.AspNetCore and Serilog.AspNetCore sources. It starts
        /// at Warning so framework request logging stays out of Desktop log files unless diagnostic
        /// logging raises it to Debug.
        /// </summary>
        private static readonly LoggingLevelSwitch AspNetCoreLoggingLevelSwitch =
            new LoggingLevelSwitch(LogEventLevel.Warning);

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            // Binding to a nullable enum tells a missing key (null) apart from a real value. A
            // plain DeployMode binding would quietly give the enum's default member when the key
            // is absent.
            var deployModeBound = builder.Configuration.GetValue<DeployMode?>("DeployMode");
            if (!deployModeBound.HasValue)
            {
                // This is thrown before the try block, so it is not written by the Fatal log
                // below; logging is not configured yet at this point.
                throw new Exception("DeployMode must be configured.");
            }

            var deployMode = deployModeBound.Value;

            // Must run before any DesktopSettings read further down, because ConfigureLogging is
            // also where Desktop mode loads its INI settings.
            ConfigureLogging(builder, deployMode);

            // Declared outside the try so the finally block can release it. It stays null in
            // Imaging mode, where the null-conditional calls then do nothing.
            Mutex? mutex = null;
            try
            {
                Log.Information(
                    $"Application start. Version: {Assembly.GetExecutingAssembly().GetName().Version}");

                if (deployMode != DeployMode.Imaging)
                {
                    // A named mutex is shared across processes, so a second Offline or Desktop
                    // server on the same machine gets owned == false and stops. Imaging skips
                    // this, so several Imaging instances may run side by side.
                    mutex = new Mutex(initiallyOwned: true, "GalneZo.Core Mutex", out var owned);
                    if (!owned)
                    {
                        // Disposed and cleared before throwing so the finally block does not call
                        // ReleaseMutex on a mutex this process never acquired; that call would
                        // throw.
                        mutex.Dispose();
                        mutex = null;
                        throw new Exception(
                            "This instance was not the application mutex owner. Aborting startup.");
                    }
                }

                ConfigureThreadPool(builder);
                // The out values feed the calls that follow. useAwsStorage drives storage, health
                // checks and the upload branch; dataProvider and connectionString reach the data
                // store and the database check; authorizeMode shapes page conventions and the
                // login path.
                LoadAndValidateConfiguration(builder, deployMode,
                    out var awsSection, out var useAwsStorage,
                    out var redisSection,
                    out var authorizeMode, out var dataProvider);
                ConfigurePorts(builder, deployMode);
                ConfigureDataStore(builder, deployMode, dataProvider, out var connectionString);
                ConfigureStorage(builder, deployMode, awsSection, useAwsStorage);
                AddRazorPages(builder, authorizeMode);
                AddCacheAndSession(builder, deployMode, redisSection);
                AddAuthenticationAndAuthorization(builder, authorizeMode);
                AddTokenAndImageVerify(builder, deployMode);
                // Gets the connection string as ConfigureDataStore resolved it, so a VistaDB
                // fallback path built there is also what the database health check opens.
                AddHealthChecks(builder, deployMode, dataProvider, connectionString, useAwsStorage);

                if (deployMode == DeployMode.Desktop)
                {
                    // Registered before Build so the host starts it along with the server.
                    builder.Services.AddHostedService<DesktopStartupDiagnosticsService>();
                }

                var app = builder.Build();

                if (deployMode == DeployMode.Desktop)
                {
                    // OnStarted fires only after the server has started listening, so the notified
                    // client can connect right away.
                    app.Lifetime.ApplicationStarted.Register(OnStarted);
                }

                if (deployMode == DeployMode.Offline)
                {
                    // Offline only. Connection pools are cleared while the host stops, before the
                    // process exits.
                    app.Lifetime.ApplicationStopping.Register(OnStopping);
                }

                if (deployMode == DeployMode.Desktop)
                {
                    // Started before app.Run. The pipe server's cancellation is tied to
                    // ApplicationStopping inside StartShutdownPipeServer, so it ends with the host
                    // however shutdown begins.
                    StartShutdownPipeServer(app.Lifetime);
                }

                // Registered first, so the request log wraps every branch below, including the
                // MapWhen handlers that never reach routing.
                app.UseSerilogRequestLogging();

                // UsePathBase has to come before the branches because it moves the prefix from
                // Path to PathBase. With ServerPrefix "/img", a request for "/img/Image.ashx"
                // reaches the predicates below as Path "/Image.ashx".
                ConfigureServerPrefix(builder, app);

                // Reads the same key that configured ForwardedHeadersOptions in AddRazorPages, so
                // the middleware and its options are enabled together.
                if (builder.Configuration.GetValue<bool>("EnableForwardedHeaders"))
                {
                    app.UseForwardedHeaders();
                }

                if (!app.Environment.IsDevelopment())
                {
                    // Outside Development, unhandled exceptions re-execute the /Error page and
                    // HSTS headers are sent. In Development, WebApplication supplies its developer
                    // exception page instead.
                    app.UseExceptionHandler("/Error");
                    app.UseHsts();
                }

                // Only Imaging and Desktop map health endpoints, the same two modes for which
                // AddHealthChecks registers checks. /healthz has no predicate and runs every
                // registered check; the others pick checks by the tags given at registration.
                if (deployMode == DeployMode.Imaging || deployMode == DeployMode.Desktop)
                {
                    app.MapHealthChecks("/healthz");
                    app.MapHealthChecks("/healthz/database", new HealthCheckOptions
                    {
                        Predicate = check => check.Tags.Contains("db")
                    });
                    // Only the version endpoint uses the custom response writer; the other
                    // endpoints use the default writer, which returns just the overall status.
                    app.MapHealthChecks("/healthz/version", new HealthCheckOptions
                    {
                        Predicate = check => check.Tags.Contains("version"),
                        ResponseWriter = global::GalneZo.AspNet.HealthChecks.
                            HealthCheckResponseWriter.WriteResponse
                    });
                    // Maps only the endpoint whose tag matches the storage check registered for
                    // the same useAwsStorage value.
                    if (useAwsStorage)
                    {
                        app.MapHealthChecks("/healthz/s3", new HealthCheckOptions
                        {
                            Predicate = check => check.Tags.Contains("s3")
                        });
                    }
                    else
                    {
                        app.MapHealthChecks("/healthz/storage", new HealthCheckOptions
                        {
                            Predicate = check => check.Tags.Contains("storage")
                        });
                    }
                }

                // Matched by prefix and handled in a branch that never rejoins the main pipeline,
                // so these requests skip HTTPS redirection, static files, session and
                // authentication.
                app.MapWhen(context => context.Request.Path.ToString().StartsWith("/cassette.axd/file"),
                    appBranch => { appBranch.UseCassette(); });

                // Upload is branched before HTTPS redirection and static files, so uploads get
                // neither; it loads the session to check the patient's organization. It is
                // skipped when S3 is used.
                if (!useAwsStorage)
                {
                    // EndsWith matches the handler at any path depth. The branch adds its own
                    // UseSession before UseSessionLoad because the main pipeline's session
                    // middleware is registered later and never runs for branched requests.
                    app.MapWhen(context => context.Request.Path.ToString().EndsWith("FileUpload.ashx"),
                        appBranch => { appBranch.UseSession(); appBranch.UseSessionLoad(); appBranch.UseFileUpload(); });
                }

                // Static files come after HTTPS redirection but before UseSession, so static
                // requests are redirected when needed but never go through session or session
                // loading.
                app.UseHttpsRedirection();
                app.UseStaticFiles();

                // UseSession must come before UseSessionLoad, because it attaches the session
                // feature that later middleware reads.
                app.UseSession();
                app.UseSessionLoad();

                // This branch and the Image.ashx branch come after session, so their handlers can
                // use session state, but before routing, authentication and authorization, which
                // they never reach. "Thumbnail.ashx" does not end with "Image.ashx", so the two
                // predicates do not overlap.
                app.MapWhen(context => context.Request.Path.ToString().EndsWith("Thumbnail.ashx"),
                    appBranch => { appBranch.UseThumbnail(); });

                app.MapWhen(context => context.Request.Path.ToString().EndsWith("Image.ashx"),
                    appBranch => { appBranch.UseImage(); });

                // UseAuthentication and UseAuthorization sit between UseRouting and MapRazorPages,
                // so authorization sees the selected page endpoint and the folder conventions set
                // in AddRazorPages.
                app.UseRouting();

                app.UseAuthentication();
                app.UseAuthorization();

                app.MapRazorPages();

                // Blocks until the host stops, for example after StopApplication from the shutdown
                // pipe message or a console interrupt.
                app.Run();

                Log.Information("Application exit.");
            }
            catch (Exception ex)
            {
                // Every failure ends up here, including the configuration exceptions thrown by the
                // helpers and by option callbacks that run during Build. Main then returns
                // normally instead of rethrowing.
                Log.Fatal(ex, "Application runtime exception.");
            }
            finally
            {
                // Logs are flushed before the mutex is released. ReleaseMutex must run on the
                // thread that created the mutex with initiallyOwned, which is Main's thread, and
                // finally runs on that thread.
                Log.CloseAndFlush();
                mutex?.ReleaseMutex();
                mutex?.Dispose();
            }
        }

        private static void ConfigureLogging(WebApplicationBuilder builder, DeployMode deployMode)
        {
            // Levels and sinks from the configuration's Serilog section come first. Console output
            // is always added on top, and the sinks added below extend this same configuration.
            var loggerConfiguration = new LoggerConfiguration()
                .ReadFrom.Configuration(builder.Configuration)
                .Enrich.FromLogContext()
                .WriteTo.Console();

            // Checked once at startup; a debugger attached later gets no Debug sink.
            if (Debugger.IsAttached)
            {
                loggerConfiguration.WriteTo.Debug();
            }

            string? logFolderPath = null;

            switch (deployMode)
            {
                case DeployMode.Offline:
                    // Offline logs under the content root in App_Data/Logs. Each daily file is
                    // capped at 1024 × 1024 × 1024 = 1,073,741,824 bytes (1 GiB), and 31 files are
                    // kept, about one month of days.
                    logFolderPath = Path.Combine(builder.Environment.ContentRootPath, "App_Data", "Logs");
                    loggerConfiguration
                        .WriteTo.File(Path.Combine(logFolderPath, "Offline Server.txt"),
                            rollingInterval: RollingInterval.Day,
                            fileSizeLimitBytes: 1024L * 1024L * 1024L,
                            retainedFileCountLimit: 31);
                    break;

                case DeployMode.Desktop:
                    // Only Desktop ties levels to the static switches; Offline and Imaging take
                    // their levels from configuration alone. The file sink uses the same daily 1
                    // GiB, 31-file limits as Offline.
                    logFolderPath = DesktopSettings.AppDataPath;
                    loggerConfiguration
                        .MinimumLevel.ControlledBy(LoggingLevelSwitch)
                        .MinimumLevel.Override("Microsoft.AspNetCore", AspNetCoreLoggingLevelSwitch)
                        .MinimumLevel.Override("Serilog.AspNetCore", AspNetCoreLoggingLevelSwitch)
                        .WriteTo.File(Path.Combine(logFolderPath, "DTXIC Server.txt"),
                            rollingInterval: RollingInterval.Day,
                            fileSizeLimitBytes: 1024L * 1024L * 1024L,
                            retainedFileCountLimit: 31);
                    break;
            }

            // Replaces the global logger. The Log calls in Main and in the validation helpers
            // write through it, and UseSerilog without arguments sends framework logging to it as
            // well.
            Serilog.Log.Logger = loggerConfiguration.CreateLogger();

            // Imaging leaves the folder null, so nothing is logged about a file path in that mode.
            if (!string.IsNullOrWhiteSpace(logFolderPath))
            {
                Log.Information("Logging to: " + logFolderPath);
            }

            builder.Host.UseSerilog();

            if (deployMode == DeployMode.Desktop)
            {
                // The INI settings are loaded here, after the logger exists, so the diagnostic
                // flag can still lower both switches. Every later DesktopSettings read in startup
                // depends on this call.
                DesktopSettings.LoadSettingsFromIni();

                if (DesktopSettings.EnableDiagnosticLogging)
                {
                    Log.Information("Enabling diagnostic logging.");
                    LoggingLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                    AspNetCoreLoggingLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                }

                // A registration failure is logged and then ignored, so startup continues without
                // it.
                try
                {
                    LogAggregation.RegisterLogLocation("DTXIC Server.exe",
                        DesktopSettings.AppDataPath, "DTXIC Server*.txt");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Log path registration error.");
                }
            }
        }

        private static void ConfigureThreadPool(WebApplicationBuilder builder)
        {
            // The current minimums serve as defaults, so a missing key leaves that value
            // unchanged. SetMinThreads returns false for values it rejects, such as one above the
            // pool's maximum, and that stops startup.
            ThreadPool.GetMinThreads(out var existingWorkerThreads, out var existingCompletionThreads);
            var workerThreads = builder.Configuration.GetValue(
                "MinWorkerThreads", existingWorkerThreads);
            var completionThreads = builder.Configuration.GetValue(
                "MinCompletionPortThreads", existingCompletionThreads);
            var result = ThreadPool.SetMinThreads(workerThreads, completionThreads);
            if (!result)
            {
                throw new Exception("ThreadPool.SetMinThreads failed!");
            }
        }

        private static void LoadAndValidateConfiguration(
            WebApplicationBuilder builder,
            DeployMode deployMode,
            out IConfigurationSection awsSection,
            out bool useAwsStorage,
            out IConfigurationSection redisSection,
            out AuthorizeMode authorizeMode,
            out DataProvider dataProvider)
        {
            // GetSection never returns null; Exists() is false when the key is absent. AWS storage
            // is used only in Imaging, while Offline and Desktop just log a warning below.
            awsSection = builder.Configuration.GetSection("AWS");
            useAwsStorage = deployMode == DeployMode.Imaging && awsSection.Exists();

            redisSection = builder.Configuration.GetSection("Redis");

            authorizeMode = builder.Configuration.GetValue(
                "AuthorizeMode", AuthorizeMode.Internal);

            // Desktop takes the provider name from the INI settings. Enum.Parse is case-sensitive
            // here and throws on an unknown name, which ends startup.
            dataProvider = deployMode == DeployMode.Desktop
                ? Enum.Parse<DataProvider>(DesktopSettings.DataProvider)
                : builder.Configuration.GetValue<DataProvider>("DataProvider");

            var enableExternalIDs = builder.Configuration.GetValue<bool>("EnableExternalIDs");

            // Rules per mode. Imaging accepts any provider except VistaDB. Offline requires
            // Anonymous, VistaDB, no Redis and no external IDs. Desktop requires Anonymous, a
            // provider other than VistaDB, no Redis and external IDs enabled.
            switch (deployMode)
            {
                case DeployMode.Imaging:
                    if (dataProvider == DataProvider.VistaDB)
                    {
                        throw new Exception("VistaDB is not supported for Imaging deployment.");
                    }
                    break;

                case DeployMode.Offline:
                    if (awsSection.Exists())
                    {
                        Log.Warning("AWS configuration is not supported for Offline deployment - local storage will be used.");
                    }
                    if (redisSection.Exists())
                    {
                        throw new Exception("Redis configuration is not supported for Offline deployment.");
                    }
                    if (authorizeMode != AuthorizeMode.Anonymous)
                    {
                        throw new Exception("Anonymous authorization is required for Offline deployment.");
                    }
                    if (dataProvider != DataProvider.VistaDB)
                    {
                        throw new Exception("VistaDB is required for Offline deployment.");
                    }
                    if (enableExternalIDs)
                    {
                        throw new Exception("External ID support is not supported for Offline deployment.");
                    }
                    // Added after this method's earlier reads. The latest source wins, so
                    // offline.json overrides earlier sources for the reads below and for later
                    // helpers. The file is not marked optional, so a missing file stops startup.
                    builder.Configuration.AddJsonFile("offline.json");
                    break;

                case DeployMode.Desktop:
                    if (awsSection.Exists())
                    {
                        Log.Warning("AWS configuration is not supported for Desktop deployment - local storage will be used.");
                    }
                    if (redisSection.Exists())
                    {
                        throw new Exception("Redis configuration is not supported for Desktop deployment.");
                    }
                    if (authorizeMode != AuthorizeMode.Anonymous)
                    {
                        throw new Exception("Anonymous authorization is required for Desktop deployment.");
                    }
                    if (dataProvider == DataProvider.VistaDB)
                    {
                        throw new Exception("VistaDB is not supported for Desktop deployment.");
                    }
                    if (!enableExternalIDs)
                    {
                        throw new Exception("Internal ID support is not supported for Desktop deployment.");
                    }
                    // INI values are added as the newest configuration source, so the CountryCode,
                    // ToothNotation and Brand reads below return them instead of appsettings
                    // values.
                    var desktopSettings = new Dictionary<string, string>
                    {
                        { "CountryCode", DesktopSettings.CountryCode },
                        { "Brand", "Dentrix Imaging" },
                        { "ToothNotation", DesktopSettings.ToothNotation },
                        { "Timezone", DesktopSettings.Timezone }
                    };
                    builder.Configuration.AddInMemoryCollection(desktopSettings!);
                    break;
            }

            // True only for Ascend, Quaroro and CodeExchange. For example, Internal gives false
            // even though AddRazorPages still requires sign-in for that mode.
            var authorizationEnabled = authorizeMode != AuthorizeMode.Anonymous &&
                                       authorizeMode != AuthorizeMode.Internal;

            // The defaults apply only when no source has the key. Desktop always has these keys
            // from the in-memory source added above.
            var countryCode = builder.Configuration.GetValue<string>("CountryCode", "US");
            var toothNotation = builder.Configuration.GetValue<string>("ToothNotation", "UNI");
            var brand = builder.Configuration.GetValue<string>("Brand", "Ascend Imaging");
            // These two values are Desktop-only; null tells the page model that another mode is
            // running.
            var smartImageSerialNumber = deployMode == DeployMode.Desktop
                ? DesktopSettings.SmartImageSerialNumber
                : null;
            bool? enableImageVerify = deployMode == DeployMode.Desktop
                ? DesktopSettings.EnableImageVerify
                : null;

            // Static state for both page model bases. It is set before Build, so it is in place
            // before any page handles a request.
            ParentPageModel.Initialize(
                deployMode,
                authorizationEnabled,
                enableExternalIDs,
                countryCode,
                brand,
                smartImageSerialNumber,
                enableImageVerify);
            BasePageModel.Initialize(deployMode,
                authorizationEnabled,
                enableExternalIDs,
                countryCode,
                toothNotation,
                brand);
        }

        private static void ConfigurePorts(WebApplicationBuilder builder, DeployMode deployMode)
        {
            // Imaging returns without adding endpoints, so Kestrel takes its addresses from the
            // usual host configuration.
            if (deployMode == DeployMode.Imaging)
            {
                return;
            }

            // Null means no override, and Kestrel keeps its default protocols.
            HttpProtocols? httpProtocols = null;
            SslProtocols? sslProtocols = null;
            if (deployMode == DeployMode.Desktop)
            {
                // TryParse leaves the override unset for an empty or unknown string. It also
                // accepts numeric strings and comma-separated flag names, such as "Tls12, Tls13"
                // for SslProtocols.
                if (Enum.TryParse<HttpProtocols>(DesktopSettings.HttpProtocolOverride, out var overriddenHttpProtocols))
                {
                    Log.Warning($"Using HttpProtocol override: {overriddenHttpProtocols}");
                    httpProtocols = overriddenHttpProtocols;
                }
                if (Enum.TryParse<SslProtocols>(DesktopSettings.SslProtocolOverride, out var overriddenSslProtocols))
                {
                    Log.Warning($"Using SslProtocol override: {overriddenSslProtocols}");
                    sslProtocols = overriddenSslProtocols;
                }
            }

            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                // Port 8854 serves plain HTTP and port 8855 serves HTTPS. ListenLocalhost binds
                // both the IPv4 and IPv6 loopback addresses, so neither port is reachable from
                // other machines.
                serverOptions.ListenLocalhost(8854,
                    listenOptions =>
                    {
                        if (httpProtocols.HasValue)
                            listenOptions.Protocols = httpProtocols.Value;
                    });
                serverOptions.ListenLocalhost(8855,
                    listenOptions =>
                    {
                        if (httpProtocols.HasValue)
                            listenOptions.Protocols = httpProtocols.Value;

                        // This callback runs when Kestrel reads its options, not when
                        // ConfigurePorts returns. A missing folder or certificate file therefore
                        // fails at server start, and the certificate is looked up beside the
                        // running assembly.
                        string path = Assembly.GetExecutingAssembly().Location;
                        string? folder = Path.GetDirectoryName(path);
                        if (folder == null)
                        {
                            throw new Exception("Unable to determine assembly folder!");
                        }
                        listenOptions.UseHttps(Path.Combine(folder, "AcquisitionAgent.pfx"), "AcquisitionAgent",
                            configureOptions =>
                            {
                                if (sslProtocols.HasValue)
                                    configureOptions.SslProtocols = sslProtocols.Value;
                            });
                    });
            });
        }

        private static void ConfigureDataStore(
            WebApplicationBuilder builder,
            DeployMode deployMode,
            DataProvider dataProvider,
            out string connectionString)
        {
            // Desktop builds the connection string from INI settings; other modes read the
            // ConnectionString key.
            connectionString = deployMode == DeployMode.Desktop
                ? DesktopSettings.BuildConnectionString()
                : builder.Configuration.GetValue<string>("ConnectionString");

            // Only VistaDB has a fallback. With content root C:\app it becomes "Data
            // Source=C:\app\App_Data\GalneZo.vdb6;Pooling=true;Open Mode=SingleProcessReadWrite".
            // The named mutex taken in Main keeps a second Offline server from starting against
            // that file.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                if (dataProvider == DataProvider.VistaDB)
                {
                    connectionString =
                        "Data Source=" +
                        Path.Combine(builder.Environment.ContentRootPath, "App_Data", "GalneZo.vdb6") +
                        ";" +
                        "Pooling=true;" +
                        "Open Mode=SingleProcessReadWrite";
                }
                else
                {
                    throw new Exception("ConnectionString value must be configured.");
                }
            }

            // DataStore keeps this value statically. The same string also goes back through the
            // out parameter to the database health check.
            DataStore.SetConnectionString(connectionString, dataProvider);
        }

        private static void ConfigureStorage(
            WebApplicationBuilder builder,
            DeployMode deployMode,
            IConfigurationSection awsSection,
            bool useAwsStorage)
        {
            // The S3 client is built from AWS options read from configuration. Data protection
            // keys go to Systems Manager under the prefix only when one is given; otherwise the
            // default key storage remains.
            if (useAwsStorage)
            {
                builder.Services.AddDefaultAWSOptions(builder.Configuration.GetAWSOptions());
                builder.Services.AddAWSService<IAmazonS3>();

                var dataProtectionKeyPrefix = awsSection.GetValue<string>("DataProtectionKeyPrefix");
                if (!string.IsNullOrEmpty(dataProtectionKeyPrefix))
                {
                    builder.Services.AddDataProtection()
                        .PersistKeysToAWSSystemsManager(dataProtectionKeyPrefix);
                }
            }
            else
            {
                // Local storage sends uploads through FileUpload.ashx, so the limits are lifted. A
                // null body limit turns off Kestrel's default cap of about 30 MB, and
                // long.MaxValue replaces the 128 MB multipart default.
                builder.WebHost.ConfigureKestrel(serverOptions =>
                {
                    serverOptions.Limits.MaxRequestBodySize = null;
                });

                builder.Services.Configure<FormOptions>(options =>
                {
                    options.MultipartBodyLengthLimit = long.MaxValue;
                });
            }

            var storagePath = deployMode == DeployMode.Desktop
                ? DesktopSettings.StoragePath
                : builder.Configuration.GetValue<string>("StoragePath");

            // Offline falls back to "/App_Data". With AWS storage a blank path is allowed and is
            // passed on unchanged.
            if (string.IsNullOrWhiteSpace(storagePath))
            {
                if (deployMode == DeployMode.Offline)
                {
                    storagePath = "/App_Data";
                }
                else if (!useAwsStorage)
                {
                    throw new Exception("StoragePath must be configured when not using AWS storage.");
                }
            }

            DataStore.SetStoragePath(storagePath);
        }

        private static void AddRazorPages(WebApplicationBuilder builder, AuthorizeMode authorizeMode)
        {
            // These statics must be set before the AddRazorPages callback below runs, because it
            // checks them. The login password falls back to a built-in default when the key is
            // absent.
            AscendAuthModel.AscendUrl = builder.Configuration.GetValue<string>("AscendUrl");
            QuaroroAuthModel.QuaroroUrl = builder.Configuration.GetValue<string>("QuaroroUrl");
            CodeExchangeModel.CallbackUrl = builder.Configuration.GetValue<string>("CodeExchangeCallbackUrl");
            LoginModel.Password = builder.Configuration.GetValue("LoginPassword", "GalneZo");

            builder.Services.AddAntiforgery(options =>
            {
                options.SuppressXFrameOptionsHeader =
                    builder.Configuration.GetValue<bool>("SuppressXFrameOptionsHeader");

                // SameSite=None needs the Secure flag, hence CookieSecurePolicy.Always. The
                // Partitioned attribute lets browsers keep the cookie per top-level site, so it
                // still works inside cross-site iframes.
                if (builder.Configuration.GetValue<bool>("DisableSameSiteCookies"))
                {
                    // Credentialed cross-origin requests that require cookies
                    // now that session cookie is marked SameSite=None for cross-origin iframes.
                    options.Cookie.SameSite = SameSiteMode.None;
                    options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                    options.Cookie.Extensions.Add(PartitionedCookieAttribute);
                }
            });

            if (builder.Configuration.GetValue<bool>("EnableForwardedHeaders"))
            {
                builder.Services.Configure<ForwardedHeadersOptions>(options =>
                {
                    // By default only loopback proxies are trusted. Clearing both lists lets the
                    // middleware apply X-Forwarded-For and X-Forwarded-Proto whatever address
                    // sends them.
                    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                    options.KnownNetworks.Clear();
                    options.KnownProxies.Clear();
                });
            }

            builder.Services.AddRazorPages(options =>
                {
                    // Runs when Razor Pages options are first resolved, not at this call, so a
                    // missing URL fails later in startup. Every mode except Anonymous requires
                    // sign-in for all pages and leaves open only its own sign-in page.
                    switch (authorizeMode)
                   {
                        case AuthorizeMode.Anonymous:
                            options.Conventions.AllowAnonymousToFolder("/");
                            break;

                        case AuthorizeMode.Internal:
                            options.Conventions.AuthorizeFolder("/");
                            options.Conventions.AllowAnonymousToPage("/Login");
                            break;

                        case AuthorizeMode.Ascend:
                            if (string.IsNullOrWhiteSpace(AscendAuthModel.AscendUrl))
                            {
                                throw new Exception("AscendUrl must be configured for Ascend authorization.");
                            }
                            options.Conventions.AuthorizeFolder("/");
                            options.Conventions.AllowAnonymousToPage("/AscendAuth");
                            break;

                        case AuthorizeMode.Quaroro:
                            if (string.IsNullOrWhiteSpace(QuaroroAuthModel.QuaroroUrl))
                            {
                                throw new Exception("QuaroroUrl must be configured for Quaroro authorization.");
                            }
                            options.Conventions.AuthorizeFolder("/");
                            options.Conventions.AllowAnonymousToPage("/QuaroroAuth");
                            break;

                        case AuthorizeMode.CodeExchange:
                            if (string.IsNullOrWhiteSpace(CodeExchangeModel.CallbackUrl))
                            {
                                throw new Exception("CodeExchangeCallbackUrl must be configured for Code Exchange authorization.");
                            }
                            options.Conventions.AuthorizeFolder("/");
                            options.Conventions.AllowAnonymousToPage("/CodeExchange");
                            break;

                        default:
                            // Reached by an AuthorizeMode value with no name, such as a number
                            // bound from configuration.
                            throw new ArgumentOutOfRangeException();
                    }
                })
                .AddJsonOptions(options =>
                {
                    // A null naming policy keeps property names exactly as declared instead of the
                    // camelCase default.
                    options.JsonSerializerOptions.PropertyNamingPolicy = null;
                });
        }

        private static void AddCacheAndSession(
            WebApplicationBuilder builder,
            DeployMode deployMode,
            IConfigurationSection redisSection)
        {
            // Redis can only be present in Imaging, since Offline and Desktop reject it during
            // validation. The in-memory fallback keeps session data inside one process.
            if (redisSection.Exists())
            {
                builder.Services.AddStackExchangeRedisCache(options =>
                {
                    options.Configuration = redisSection.GetValue<string>("ConnectionString");
                    options.InstanceName = redisSection.GetValue<string>("InstanceName");
                });
            }
            else
            {
                builder.Services.AddDistributedMemoryCache();
            }

            builder.Services.AddSession(options =>
            {
                if (builder.Configuration.GetValue<bool>("DisableSameSiteCookies"))
                {
                    // Credentialed cross-origin requests that require cookies
                    // now that session cookie is marked SameSite=None for cross-origin iframes.
                    options.Cookie.SameSite = SameSiteMode.None;
                    options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                    options.Cookie.Extensions.Add(PartitionedCookieAttribute);
                }
                // Essential cookies are written even when a cookie consent policy has not been
                // accepted.
                options.Cookie.IsEssential = true;
                // Idle timeout is 90 minutes in Imaging and 24 hours in the other modes, much
                // longer than the 60-minute sign-in cookie set below.
                options.IdleTimeout = deployMode == DeployMode.Imaging
                    ? TimeSpan.FromMinutes(90)
                    : TimeSpan.FromHours(24);
            });

            builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            // Scoped, so each request gets its own SessionVariables, reading the current context
            // through the singleton accessor.
            builder.Services.AddScoped<SessionVariables>();
        }

        private static void AddAuthenticationAndAuthorization(
            WebApplicationBuilder builder,
            AuthorizeMode authorizeMode)
        {
            // RequireClaim with several values passes when the role claim matches any of them. A
            // user with role Verification satisfies all four policies; a user with role Desktop
            // satisfies only DesktopOnly.
            builder.Services.AddAuthorization(options =>
            {
                options.AddPolicy("VerificationOnly", policy =>
                {
                    policy.RequireClaim(ClaimTypes.Role, "Verification");
                });
                options.AddPolicy("OfflineOnly", policy =>
                {
                    policy.RequireClaim(ClaimTypes.Role, "Verification", "Offline");
                });
                options.AddPolicy("DesktopOnly", policy =>
                {
                    policy.RequireClaim(ClaimTypes.Role, "Verification", "Desktop");
                });
                options.AddPolicy("ImagingOnly", policy =>
                {
                    policy.RequireClaim(ClaimTypes.Role, "Verification", "Imaging");
                });
            });

            builder.Services
                .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options =>
                {
                    // Each login path points at the page that AddRazorPages leaves open for the
                    // same mode. Anonymous also gets /Login even though all its pages are open.
                    switch (authorizeMode)
                    {
                        case AuthorizeMode.Anonymous:
                        case AuthorizeMode.Internal:
                            options.LoginPath = "/Login";
                            break;

                        case AuthorizeMode.Ascend:
                            options.LoginPath = "/AscendAuth";
                            break;

                        case AuthorizeMode.Quaroro:
                            options.LoginPath = "/QuaroroAuth";
                            break;

                        case AuthorizeMode.CodeExchange:
                            options.LoginPath = "/CodeExchange";
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    if (builder.Configuration.GetValue<bool>("DisableSameSiteCookies"))
                    {
                        // Credentialed cross-origin requests that require cookies
                        // now that session cookie is marked SameSite=None for cross-origin iframes.
                        options.Cookie.SameSite = SameSiteMode.None;
                        options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                        options.Cookie.Extensions.Add(PartitionedCookieAttribute);
                    }

                    options.LogoutPath = "/Logout";
                    options.AccessDeniedPath = "/AccessDenied";
                    // Sign-in lasts 60 minutes. Cookie authentication renews it with sliding
                    // expiration by default.
                    options.ExpireTimeSpan = TimeSpan.FromMinutes(60);
                });
        }

        private static void AddTokenAndImageVerify(
            WebApplicationBuilder builder,
            DeployMode deployMode)
        {
            switch (deployMode)
            {
                case DeployMode.Imaging:
                {
                    // Imaging registers the token service and API client only when either section
                    // exists; without one, nothing is registered.
                    if (builder.Configuration.GetSection("ImageVerify").Exists() ||
                        builder.Configuration.GetSection("ImageReview").Exists())
                    {
                        builder.Services.AddAuth0TokenService(builder.Configuration);
                        builder.Services.AddImageVerifyApiClient(builder.Configuration);
                    }
                    else
                    {
                        Log.Information("Image Verify not configured.");
                    }
                    break;
                }
                case DeployMode.Desktop:
                {
                    builder.Services.AddPracticeAuthTokenService(builder.Configuration);
                    builder.Services.AddHostedService<TokenStartupService>();
                    builder.Services.AddImageVerifyApiClient(builder.Configuration);
                    // PostConfigure runs after every Configure callback, so a configured desktop
                    // serial replaces any bound XTenantId. It is trimmed first, so " ABC123 "
                    // becomes "ABC123".
                    builder.Services.PostConfigure<ImageVerifyApiOptions>(options =>
                    {
                        var xTenantId = DesktopSettings.SmartImageSerialNumber;
                        if (ImageVerifyAttribution.HasConfiguredDesktopSerial(xTenantId))
                        {
                            options.XTenantId = xTenantId.Trim();
                        }
                    });
                    break;
                }
            }
        }

        private static void AddHealthChecks(
            WebApplicationBuilder builder,
            DeployMode deployMode,
            DataProvider dataProvider,
            string connectionString,
            bool useAwsStorage)
        {
            // Offline registers no checks, which matches the endpoints mapped in Main.
            switch (deployMode)
            {
                case DeployMode.Imaging:
                case DeployMode.Desktop:
                {
                    // The database check gets the same provider and connection string that
                    // DataStore uses, so it tests the connection the pages use.
                    var healthChecksBuilder = builder.Services.AddHealthChecks()
                        .AddDatabase(options =>
                            {
                                options.DataProvider = dataProvider;
                                options.ConnectionString = connectionString;
                            },
                            tags: new[] { "db" })
                        .AddVersion(tags: new[] { "version" });

                    if (useAwsStorage)
                    {
                        // Passes HealthStatus.Degraded explicitly, unlike the other checks. The
                        // bucket and AWS options are read from configuration when the check's
                        // options are built.
                        healthChecksBuilder
                            .AddS3(options =>
                                {
                                    options.BucketName = builder.Configuration.GetSection("AWS").GetValue<string>("Bucket");
                                    options.AwsOptions = builder.Configuration.GetAWSOptions();
                                },
                                null,
                                HealthStatus.Degraded,
                                new[] { "s3" });
                    }
                    else
                    {
                        healthChecksBuilder
                            .AddStorage(options =>
                                {
                                    // Read when the options are built, after ConfigureStorage has
                                    // set the static storage path.
                                    options.StoragePath = DataStore.StoragePath;
                                },
                                tags: new[] { "storage" });
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Sets the base path (for virtual directories).
        /// </summary>
        private static void ConfigureServerPrefix(WebApplicationBuilder builder, WebApplication app)
        {
            // For example, "/imaging". A blank or missing value leaves the app at the host root.
            var serverPrefix = builder.Configuration.GetValue<string>("ServerPrefix");
            if (string.IsNullOrWhiteSpace(serverPrefix))
            {
                return;
            }

            // The web root file provider is wrapped and the Cassette bundler is given the prefix,
            // so served assets and bundle URLs match the prefixed paths.
            app.UsePathBase(serverPrefix);
            app.Environment.WebRootFileProvider = new RewritingFileProvider(
                app.Environment.WebRootFileProvider, serverPrefix);
            CassetteBundler.SetServerPrefix(serverPrefix);
        }

        private static void OnStarted()
        {
            try
            {
                // A failed send is logged and swallowed, so the server keeps running even when no
                // client pipe is listening.
                Log.Information("Sending IPC message.");
                SimpleIPC.SendPipeMessage("DTXIC Client Pipe", "DTXIC_Started");
                Log.Information("IPC message sent.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending IPC message.");
            }
        }

        private static void StartShutdownPipeServer(IHostApplicationLifetime lifetime)
        {
            var tokenSource = new CancellationTokenSource();
            // Progress captures no synchronization context in this host, so messages are handled
            // on thread pool threads. Only the exact string DTXIC_Shutdown stops the app; any
            // other message is logged as a warning.
            var progress = new Progress<string>(message =>
            {
                if (message == "DTXIC_Shutdown")
                {
                    Log.Information("Shutdown message received.");
                    lifetime.StopApplication();
                }
                else
                {
                    Log.Warning("Invalid IPC message: " + message);
                }
            });

            // Cancelling when the host stops ends the pipe server, whichever way shutdown began.
            lifetime.ApplicationStopping.Register(tokenSource.Cancel);

            SimpleIPC.StartPipeServer("DTXIC Server Pipe", tokenSource, progress);
        }

        private static void OnStopping()
        {
            // Offline only; releases pooled data store connections while the host stops.
            DataStore.ClearConnectionPools();
        }
    }
}
