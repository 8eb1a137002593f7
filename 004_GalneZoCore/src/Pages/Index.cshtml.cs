/*
 * Serves the start page and an initialize handler that prepares the database for the current
 * deploy mode. In Offline mode, if no local VistaDB file exists, it creates one from SQL scripts.
 * If the stored revision is behind the application's, it backs the file up and then applies
 * upgrade scripts one revision at a time. In Desktop mode it only compares the two revisions and
 * reports the gap. Every script goes through RunSqlScript, which turns any reported error into an
 * exception that ends the request.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet;
using GalneZo.Common.DataAccess;

namespace GalneZo.Core.Pages;

public class IndexModel : PageModel
{
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(ILogger<IndexModel> logger)
    {
        _logger = logger;
    }

    public IActionResult OnGet()
    {
        // Imaging deployments never see this page: a GET sends them to /Default, and every other
        // mode renders it.
        if (ParentPageModel.DeployMode == DeployMode.Imaging)
            return RedirectToPage("/Default");
        return Page();
    }

    public IActionResult OnPost()
    {
        // A plain POST to this page does no work and answers 404.
        return new NotFoundResult();
    }

    public IActionResult OnPostInitialize()
    {
        // Only Offline and Desktop are handled; any other mode, Imaging included, throws.
        return ParentPageModel.DeployMode switch
        {
            DeployMode.Offline => InitializeOffline(),
            DeployMode.Desktop => InitializeDesktop(),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private IActionResult InitializeOffline()
    {
        _logger.LogInformation("Initialize called.");
        var path = DataStore.GetVistaDbDatabasePath();
        if (string.IsNullOrWhiteSpace(path))
            throw new NullReferenceException("Database path was null!");

        // All scripts and backups are read from, or written to, the database file's own folder.
        var databaseFolder = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(databaseFolder))
            throw new NullReferenceException("Database folder was null!");


        if (!System.IO.File.Exists(path))
        {
            _logger.LogInformation("Database does not exist. Attempting to create database.");
            // Db doesn't exist, create and populate it
            DataStore.CreateVistaDbDatabase(path);
            _logger.LogInformation("Starting database schema population");
            // These run in a fixed order so the inserts find their tables. The feature-flag script
            // is optional and is skipped when it is absent.
            RunSqlScript(Path.Combine(databaseFolder, "CreateTables.sql"));
            RunSqlScript(Path.Combine(databaseFolder, "CreateTables.VistaDB.sql"));
            RunSqlScript(Path.Combine(databaseFolder, "CreateIdentities.VistaDB.sql"));
            RunSqlScript(Path.Combine(databaseFolder, "InsertData.sql"));
            RunSqlScript(Path.Combine(databaseFolder, "InsertOfflineData.VistaDB.sql"));

            var flagsScript = Path.Combine(databaseFolder, "InsertFeatureFlags.sql");
            if (System.IO.File.Exists(flagsScript))
            {
                RunSqlScript(flagsScript);
            }
        }

        var revision = DataStore.GetShardConfigurationValue(ShardConfigurationValueType.DatabaseRevision);
        _logger.LogDebug("DatabaseRevision: " + revision);

        // The stored revision must be an integer string; otherwise int.Parse throws before any
        // upgrade starts.
        var dbRevision = int.Parse(revision);
        if (dbRevision < DataStore.HighestDataStoreRevision)
        {
            _logger.LogInformation("Database requires update. Creating backup.");
            // One backup is taken per call, before the first upgrade script runs. The ticks suffix
            // keeps file names distinct, and File.Copy throws rather than overwrite an existing
            // file.
            var filename = Path.Combine(databaseFolder, $"GalneZo_{DateTime.UtcNow.Ticks}.bak");
            System.IO.File.Copy(path, filename);
            _logger.LogInformation("Backup created at: " + filename);
        }

        // Upgrades one revision at a time. For example, a stored revision of 3 with a highest of 5
        // runs Upgrade3_4.sql and then Upgrade4_5.sql, each followed by its VistaDB variant when
        // that file exists.
        while (dbRevision < DataStore.HighestDataStoreRevision)
        {
            var upgradeTo = dbRevision + 1;
            _logger.LogInformation($"Upgrading revision {dbRevision} to {upgradeTo}.");

            var scriptName = $"Upgrade{dbRevision}_{upgradeTo}.sql";
            RunSqlScript(Path.Combine(databaseFolder, scriptName));

			var vistaDbScriptName = $"Upgrade{dbRevision}_{upgradeTo}.VistaDB.sql";
			var fullVistaDbScriptName = Path.Combine(databaseFolder, vistaDbScriptName);
			if (System.IO.File.Exists(fullVistaDbScriptName))
            {
                try
                {
					_logger.LogInformation($"Upgrading revision {dbRevision} to {upgradeTo} via VistaDB specific upgrade script.");
					RunSqlScript(Path.Combine(databaseFolder, vistaDbScriptName));
				}

                catch(Exception e)
                {
					// Errors from any other VistaDB-specific step are rethrown and end
					// initialization.
					if(dbRevision == 25 && upgradeTo == 26)
					{
						//this is fine, just means the upgrade has already been applied
						_logger.LogError($"Error running VistaDB upgrade script {vistaDbScriptName}: {e.Message}");
					}
                    else
                    {
						throw;
					}
				}
			}
			

			dbRevision = upgradeTo;
		}

        _logger.LogInformation("Initialization complete.");

        return new OkResult();
    }

    private IActionResult InitializeDesktop()
    {
        _logger.LogDebug("Initialize called.");

        var revision = DataStore.GetShardConfigurationValue(ShardConfigurationValueType.DatabaseRevision);
        _logger.LogDebug("Database revision/DataStore revision: " + $"{revision}/{DataStore.HighestDataStoreRevision}");

        var dbRevProp = int.Parse(revision);
        var same = dbRevProp == DataStore.HighestDataStoreRevision;

        if (!same)
            _logger.LogError($"This version of the application: {DataStore.HighestDataStoreRevision} does not match the version of the configured database {dbRevProp}.");
        
        _logger.LogDebug("Initialization complete.");
        // Returns the highest revision minus the stored one, so 0 means they match. For example,
        // 30 and 28 give 2, and a database newer than the application gives a negative number.
        return new JsonResult(DataStore.HighestDataStoreRevision-dbRevProp);
    }

    private void RunSqlScript(string scriptPath)
    {
        var results = DataStore.RunSqlScript(scriptPath);
        // An empty result array means the script ran without errors.
        if (results.Length == 0)
            return;

        _logger.LogError("Error(s) running SQL script: " + scriptPath);
        foreach (var error in results)
            _logger.LogError(error);

        throw new InvalidOperationException("Error(s) running SQL script: " + scriptPath);
    }
}
