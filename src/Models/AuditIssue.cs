namespace DordeTix.Models;

/// <summary>
/// One finding of an audit, as listed in the issue grid and written to every export.
/// </summary>
public class AuditIssue
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = string.Empty;
    public string AreaType { get; set; } = string.Empty;
    public string IssueType { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string DetectedText { get; set; } = string.Empty;
    public string ActualValue { get; set; } = string.Empty;
    public string ExpectedValue { get; set; } = string.Empty;
    public string ReadSource { get; set; } = string.Empty;
    public string Suggestion { get; set; } = string.Empty;
    public bool CanAutoFix { get; set; }
}
