/*
 * Checks task creation: a .docx file is queued with its name, status and size, another extension
 * is marked unsupported, and a folder scan keeps only .docx files.
 */
using DordeTix.Services;

namespace DordeTix.Tests;

public class FileImportTests
{
    [Fact]
    public void TasksTakeDocxAndMarkOtherFormatsUnsupported()
    {
        var dir = TestApp.TempDir();
        var docx = Path.Combine(dir, "a.docx");
        // 2048 bytes give the size text 2.0 KB.
        File.WriteAllBytes(docx, new byte[2048]);
        File.WriteAllText(Path.Combine(dir, "b.doc"), "old");
        File.WriteAllText(Path.Combine(dir, "c.txt"), "text");
        var service = new FileImportService();

        var task = service.CreateTask(docx);
        Assert.Equal(("a.docx", "待审查", "2.0 KB"), (task.FileName, task.Status, task.FileSizeText));
        Assert.Equal("格式不支持", service.CreateTask(Path.Combine(dir, "b.doc")).Status);
        Assert.Equal(new[] { docx }, service.CreateTasksFromFolder(dir).Select(t => t.FilePath));
    }
}
