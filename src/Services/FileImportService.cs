/*
 * Turns file paths into FileTaskItem rows holding the name, full path, readable size and a status
 * that marks only .docx files as ready for review.
 */
using DordeTix.Models;

namespace DordeTix.Services;

public class FileImportService
{
    public FileTaskItem CreateTask(string path)
    {
        var fi = new FileInfo(path);
        return new FileTaskItem
        {
            FileName = fi.Name,
            FilePath = fi.FullName,
            FileSizeText = FormatSize(fi.Length),
            Status = Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase) ? "待审查" : "格式不支持"
        };
    }

    public IEnumerable<FileTaskItem> CreateTasksFromFolder(string folder)
    {
        // Only top-level .docx files are picked here. CreateTask still checks the extension for
        // paths passed to it directly.
        return Directory.GetFiles(folder, "*.docx", SearchOption.TopDirectoryOnly)
            .Select(CreateTask);
    }

    /// <summary>
    /// Sizes use 1024-based units with one decimal: 1536 bytes gives "1.5 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
    }
}
