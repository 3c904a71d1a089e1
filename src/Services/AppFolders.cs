/*
 * Builds the program's file and folder paths from two roots, the application's base directory and
 * a per-user roaming application data folder, and creates the folders on demand.
 */
using System;
using System.IO;

namespace DordeTix.Services;

public static class AppFolders
{
    /// <summary>
    /// Paths are recomputed on each read and sit beside the loaded program, so that location must
    /// be writable.
    /// </summary>
    public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
    public static string RulesDir => Path.Combine(BaseDir, "Rules");
    public static string DictionariesDir => Path.Combine(BaseDir, "Dictionaries");
    public static string ReportsDir => Path.Combine(BaseDir, "Reports");
    public static string LogsDir => Path.Combine(BaseDir, "Logs");
    public static string DatabaseDir => Path.Combine(BaseDir, "Database");
    public static string DatabasePath => Path.Combine(DatabaseDir, "audit.db");
    public static string LicensePath => Path.Combine(DatabaseDir, "license.json");
    public static string AuthConfigPath => Path.Combine(BaseDir, "zenvirix_auth_config.json");

    /// <summary>
    /// Per-user, so auth data survives reinstalls and differs between Windows accounts.
    /// </summary>
    public static string AppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Zenvirix",
        "DarkCheck");

    public static string AuthDataDir => AppDataRoot;
    public static string OnlineLicenseCachePath => Path.Combine(AuthDataDir, "license_cache.json");
    public static string AuthLogsDir => Path.Combine(AuthDataDir, "logs");

    /// <summary>
    /// CreateDirectory also creates missing parents and ignores existing folders, so repeated calls
    /// are harmless; it creates no files.
    /// </summary>
    public static void EnsureAll()
    {
        Directory.CreateDirectory(RulesDir);
        Directory.CreateDirectory(DictionariesDir);
        Directory.CreateDirectory(ReportsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(DatabaseDir);
        Directory.CreateDirectory(AuthDataDir);
        Directory.CreateDirectory(AuthLogsDir);
    }
}
