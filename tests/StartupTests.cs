/*
 * Runs the startup sequence and checks what it leaves: the app folders, a log file for today
 * containing the startup line, the auth config, a SQLite database with exactly five user tables,
 * the default template and four dictionary files.
 */
using DordeTix.Services;
using Microsoft.Data.Sqlite;

namespace DordeTix.Tests;

public class StartupTests
{
    [Fact]
    public void StartupCreatesFoldersLogConfigSchemaTemplateAndDictionaries()
    {
        TestApp.Start();

        foreach (var dir in new[] { AppFolders.RulesDir, AppFolders.DictionariesDir, AppFolders.ReportsDir, AppFolders.LogsDir, AppFolders.DatabaseDir, AppFolders.AuthLogsDir })
            Assert.True(Directory.Exists(dir), dir);
        // The test expects the log file to be named by today's date in yyyyMMdd form.
        Assert.Contains("软件启动", File.ReadAllText(Path.Combine(AppFolders.LogsDir, $"{DateTime.Now:yyyyMMdd}.log")));
        Assert.True(File.Exists(AppFolders.AuthConfigPath));

        using var conn = new SqliteConnection("Data Source=" + AppFolders.DatabasePath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Excluding the internal sqlite_ tables and sorting by name makes the list comparison
        // exact and independent of creation order.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        var tables = new List<string>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) tables.Add(reader.GetString(0));
        Assert.Equal(new[] { "audit_issues", "audit_records", "license_cache", "settings", "templates" }, tables);

        Assert.Contains(new TemplateService().LoadTemplates(), t => t.TemplateName == "默认模板");
        foreach (var file in new[] { "company_names.txt", "person_names.txt", "forbidden_words.txt", "whitelist.txt" })
            Assert.True(File.Exists(Path.Combine(AppFolders.DictionariesDir, file)), file);
    }
}
