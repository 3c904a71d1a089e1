namespace DordeTix.Models;

/// <summary>
/// One rule template. Id is the templates row's id and stays 0 until the template is saved.
/// </summary>
public class AuditTemplate
{
    public int Id { get; set; }
    public string TemplateName { get; set; } = string.Empty;
    public PageRule Page { get; set; } = new();
    public TextFormatRule Heading1 { get; set; } = TextFormatRule.Heading1Default();
    public TextFormatRule Heading2 { get; set; } = TextFormatRule.Heading2Default();
    public TextFormatRule Heading3 { get; set; } = TextFormatRule.Heading3Default();
    public TextFormatRule Body { get; set; } = TextFormatRule.BodyDefault();
    public TableFormatRule Table { get; set; } = new();
    public RiskRule Risk { get; set; } = new();

    /// <summary>
    /// The normalize page's template box has no DisplayMemberPath and shows this.
    /// </summary>
    public override string ToString() => TemplateName;
}
