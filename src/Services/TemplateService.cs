using System.Text.Json;
using System.Text.Json.Serialization;
using DordeTix.Models;
using Microsoft.Data.Sqlite;

namespace DordeTix.Services;

/// <summary>
/// Rule templates, kept as JSON in the templates table that DatabaseService creates.
/// </summary>
public class TemplateService
{
    private const string DefaultTemplateName = "默认模板";

    private static readonly JsonSerializerOptions FileOptions = new()
    {
        WriteIndented = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public List<AuditTemplate> LoadTemplates()
    {
        var list = new List<AuditTemplate>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, json FROM templates ORDER BY id";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var t = JsonSerializer.Deserialize<AuditTemplate>(reader.GetString(2)) ?? new AuditTemplate();
            t.Id = reader.GetInt32(0);
            t.TemplateName = reader.GetString(1);
            list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// A template with an Id updates its own row, so a rename keeps one row; one without is
    /// inserted, or replaces the row of the same name. Either way it gets its Id.
    /// </summary>
    public void SaveTemplate(AuditTemplate t)
    {
        using var conn = Open();
        using var cmd = Command(conn, t.Id > 0
            ? "UPDATE templates SET name = $name, json = $json, updated_at = $time WHERE id = $id RETURNING id"
            : "INSERT INTO templates(name, json, updated_at) VALUES($name, $json, $time) ON CONFLICT(name) DO UPDATE SET json = excluded.json, updated_at = excluded.updated_at RETURNING id", t);
        t.Id = Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// A deep copy of source (a new template without one) under the new name and with no Id; the
    /// caller saves it.
    /// </summary>
    public AuditTemplate CreateTemplate(string name, AuditTemplate? source)
    {
        var copy = source is null ? new AuditTemplate() : JsonSerializer.Deserialize<AuditTemplate>(JsonSerializer.Serialize(source))!;
        copy.Id = 0;
        copy.TemplateName = name;
        return copy;
    }

    public void DeleteTemplate(AuditTemplate t)
    {
        using var conn = Open();
        using var cmd = Command(conn, "DELETE FROM templates WHERE id = $id", t);
        cmd.ExecuteNonQuery();
    }

    public void ExportTemplate(AuditTemplate t, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(t, FileOptions));
    }

    /// <summary>
    /// Saves the file's template under its own name, or the file's name where it has none.
    /// </summary>
    public AuditTemplate ImportTemplate(string path)
    {
        AuditTemplate? t;
        try
        {
            t = JsonSerializer.Deserialize<AuditTemplate>(File.ReadAllText(path), FileOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("文件不是有效的规则模板：" + ex.Message, ex);
        }
        if (t is null) throw new InvalidDataException("文件不是有效的规则模板。");
        if (string.IsNullOrWhiteSpace(t.TemplateName)) t.TemplateName = Path.GetFileNameWithoutExtension(path);
        t.Id = 0;
        SaveTemplate(t);
        return t;
    }

    /// <summary>
    /// Adds the system template when no row has its name; a template the user changed is kept.
    /// </summary>
    public void EnsureDefaultTemplates()
    {
        using var conn = Open();
        using var cmd = Command(conn, "INSERT OR IGNORE INTO templates(name, json, updated_at) VALUES($name, $json, $time)", new AuditTemplate { TemplateName = DefaultTemplateName });
        cmd.ExecuteNonQuery();
    }

    private static SqliteConnection Open()
    {
        var conn = new SqliteConnection("Data Source=" + AppFolders.DatabasePath);
        conn.Open();
        return conn;
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, AuditTemplate t)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", t.Id);
        cmd.Parameters.AddWithValue("$name", t.TemplateName);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(t));
        cmd.Parameters.AddWithValue("$time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        return cmd;
    }
}
