/*
 * Stores a license record with its code, product, machine code, customer, version name, expiry,
 * last verification time, offline grace days and a signature string, largely matching
 * LicenseInfo's fields.
 */
namespace DordeTix.Models;

public class OnlineLicenseCache
{
    public string LicenseCode { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "ZENVIRIX_DARK_CHECK";
    public string ProductName { get; set; } = "标客暗标查询系统";
    public string MachineCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string VersionName { get; set; } = string.Empty;
    public DateTime ExpireDate { get; set; } = DateTime.Today;
    /// <summary>
    /// A new cache holds DateTime.MinValue here until a verification time is assigned.
    /// </summary>
    public DateTime LastVerifyAt { get; set; } = DateTime.MinValue;
    public int OfflineGraceDays { get; set; } = 7;
    public string Signature { get; set; } = string.Empty;
}
