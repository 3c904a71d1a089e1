/*
 * Loads the authorization settings from a JSON file in the app folder and fills blank or invalid
 * fields with defaults through Normalize. If the file is missing or cannot be read or parsed, a
 * fresh AuthConfig is returned and written back, replacing any unreadable file.
 */
using System.Text;
using System.Text.Json;
using DordeTix.Models;

namespace DordeTix.Services;

public class AuthConfigService
{
    private readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public AuthConfig Load()
    {
        try
        {
            if (File.Exists(AppFolders.AuthConfigPath))
            {
                var json = File.ReadAllText(AppFolders.AuthConfigPath);
                // A JSON "null" yields a new AuthConfig, which Normalize then fills in.
                var config = JsonSerializer.Deserialize<AuthConfig>(json, _options) ?? new AuthConfig();
                return Normalize(config);
            }
        }
        catch
        {
        }

        // The fallback skips Normalize, so it carries AuthConfig's own initial values.
        var fallback = new AuthConfig();
        TryWriteDefault(fallback);
        return fallback;
    }

    private AuthConfig Normalize(AuthConfig config)
    {
        // A blank base uses the built-in default; otherwise the value is trimmed and its trailing
        // slashes are removed.
        config.ApiBase = string.IsNullOrWhiteSpace(config.ApiBase) ? "http://203.0.113.10:8088/api" : config.ApiBase.Trim().TrimEnd('/');
        // The product code is always overwritten, so any value in the file is ignored.
        config.ProductCode = "ZENVIRIX_DARK_CHECK";
        config.ProductName = string.IsNullOrWhiteSpace(config.ProductName) ? "标客暗标查询系统" : config.ProductName.Trim();
        config.ClientVersion = string.IsNullOrWhiteSpace(config.ClientVersion) ? "6.6.9" : config.ClientVersion.Trim();
        // A grace period of zero or less becomes 7 days.
        config.OfflineGraceDays = config.OfflineGraceDays <= 0 ? 7 : config.OfflineGraceDays;
        return config;
    }

    /// <summary>
    /// Any failure to create the folder or write the file is swallowed, and Load still returns the
    /// in-memory defaults.
    /// </summary>
    private void TryWriteDefault(AuthConfig config)
    {
        try
        {
            Directory.CreateDirectory(AppFolders.BaseDir);
            File.WriteAllText(AppFolders.AuthConfigPath, JsonSerializer.Serialize(config, _options), Encoding.UTF8);
        }
        catch
        {
        }
    }
}
