/*
 * Carries license state for a client and machine, with defaults that start unlicensed and expire
 * on the day the object is created.
 */
namespace DordeTix.Models;

public class LicenseInfo
{
    public string ClientId { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string Status { get; set; } = "未授权";
    public DateTime ExpireDate { get; set; } = DateTime.Today;
    public string Version { get; set; } = "V6.6.9";
    public string ProductCode { get; set; } = "ZENVIRIX_DARK_CHECK";
    public string ProductName { get; set; } = "标客暗标查询系统";
    public string CustomerName { get; set; } = string.Empty;
    public string VersionName { get; set; } = string.Empty;
    public DateTime LastVerifyAt { get; set; } = DateTime.MinValue;
    public int OfflineGraceDays { get; set; } = 7;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// All three tests must pass: Status equal to "已授权", the expected product code, and an expiry
    /// date not before today. A new object made today fails only on Status ("未授权"). The check
    /// compares against DateTime.Today, so the same object can turn invalid after local midnight.
    /// </summary>
    public bool IsValid => Status == "已授权" && ProductCode == "ZENVIRIX_DARK_CHECK" && ExpireDate.Date >= DateTime.Today;
}
