/*
 * Carries one progress report: percent, stage name, current file, its index within TotalCount, and
 * elapsed time.
 */
namespace DordeTix.Models;

public class AuditProgressInfo
{
    public int Percent { get; set; }
    public string Stage { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;
    public int CurrentIndex { get; set; }
    public int TotalCount { get; set; }
    public TimeSpan Elapsed { get; set; }
}
