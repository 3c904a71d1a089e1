namespace DordeTix.Models;

/// <summary>
/// Every check is on by default, like the check boxes of the audit page.
/// </summary>
public class AuditOptions
{
    public bool CheckPage { get; set; } = true;
    public bool CheckHeading1 { get; set; } = true;
    public bool CheckHeading2 { get; set; } = true;
    public bool CheckHeading3 { get; set; } = true;
    public bool CheckBody { get; set; } = true;
    public bool CheckTable { get; set; } = true;
    public bool CheckIdentity { get; set; } = true;
    public bool CheckPrivacy { get; set; } = true;
    public bool CheckHeaderFooterPageNumber { get; set; } = true;
}
