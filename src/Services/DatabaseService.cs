/*
 * Creates the local SQLite database file and its five tables. Initialize makes sure the app
 * folders exist, opens one connection and runs each CREATE TABLE IF NOT EXISTS in turn. Repeated
 * calls therefore leave existing tables, and their data and columns, untouched.
 */
using Microsoft.Data.Sqlite;

namespace DordeTix.Services;

public class DatabaseService
{
    public void Initialize()
    {
        AppFolders.EnsureAll();

        using var conn = new SqliteConnection("Data Source=" + AppFolders.DatabasePath);
        conn.Open();

        Execute(conn, @"
CREATE TABLE IF NOT EXISTS templates(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);");

        // Audit records and audit issues have no key linking them; the only column they share is
        // file_name.
        Execute(conn, @"
CREATE TABLE IF NOT EXISTS audit_records(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    file_name TEXT,
    file_path TEXT,
    template_name TEXT,
    audit_time TEXT,
    severe_count INTEGER,
    medium_count INTEGER,
    low_count INTEGER,
    status TEXT
);");

        Execute(conn, @"
CREATE TABLE IF NOT EXISTS audit_issues(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    issue_id TEXT,
    file_name TEXT,
    risk_level TEXT,
    area_type TEXT,
    issue_type TEXT,
    location TEXT,
    detected_text TEXT,
    actual_value TEXT,
    expected_value TEXT,
    read_source TEXT,
    suggestion TEXT,
    can_auto_fix INTEGER
);");

        // CHECK (id = 1) limits this cache to a single row.
        Execute(conn, @"
CREATE TABLE IF NOT EXISTS license_cache(
    id INTEGER PRIMARY KEY CHECK (id = 1),
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);");

        // Each setting key is unique, so this table works as a simple key/value store.
        Execute(conn, @"
CREATE TABLE IF NOT EXISTS settings(
    key TEXT PRIMARY KEY,
    value TEXT
);");
    }

    /// <summary>
    /// Runs a statement that returns no rows. An SQL error throws out of Initialize, and any tables
    /// created earlier remain.
    /// </summary>
    private static void Execute(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
