namespace DordeTix.Models;

/// <summary>
/// Read from zenvirix_auth_config.json beside the program. The defaults are the values that
/// AuthConfigService falls back on.
/// </summary>
public class AuthConfig
{
    public string ApiBase { get; set; } = "http://203.0.113.10:8088/api";
    public string ProductCode { get; set; } = "ZENVIRIX_DARK_CHECK";
    public string ProductName { get; set; } = "标客暗标查询系统";
    public string ClientVersion { get; set; } = "6.6.9";
    public int OfflineGraceDays { get; set; } = 7;
}
