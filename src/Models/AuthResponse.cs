/*
 * Target for deserializing the licence server's answer. Each JsonPropertyName maps a snake_case
 * field onto its property, and a field the answer leaves out keeps the default shown here: false,
 * an empty string or 0.
 */
using System.Text.Json.Serialization;

namespace DordeTix.Models;

/// <summary>
/// The licence server's JSON answer, named in snake_case like the request bodies.
/// </summary>
public class AuthResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message_zh")]
    public string MessageZh { get; set; } = string.Empty;
    [JsonPropertyName("product_code")]
    public string ProductCode { get; set; } = string.Empty;
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = string.Empty;
    [JsonPropertyName("customer_name")]
    public string CustomerName { get; set; } = string.Empty;
    [JsonPropertyName("version_name")]
    public string VersionName { get; set; } = string.Empty;
    /// <summary>
    /// A date string; LicenseService parses it.
    /// </summary>
    [JsonPropertyName("expire_date")]
    public string ExpireDate { get; set; } = string.Empty;
    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; }
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;

    /// <summary>
    /// JsonIgnore keeps this alias of MessageZh out of serialization, so it is neither read from
    /// nor written as a field of its own.
    /// </summary>
    [JsonIgnore]
    public string DisplayMessage => MessageZh;
}
