/*
 * Tracks one file in a task list: its name, path, size text for display, a status that starts as
 * "待审查", and four issue counters by level.
 */
namespace DordeTix.Models;

public class FileTaskItem
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileSizeText { get; set; } = string.Empty;
    public string Status { get; set; } = "待审查";

    public int SevereCount { get; set; }
    public int MediumCount { get; set; }
    public int LowCount { get; set; }
    public int SuggestionCount { get; set; }
}
