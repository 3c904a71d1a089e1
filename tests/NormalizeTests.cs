using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

public class NormalizeTests
{
    [Fact]
    public void NormalizedCopyClearsTheFormatHeaderCommentAndPropertyIssues()
    {
        TestApp.Start();
        var dir = TestApp.TempDir();
        var path = TestApp.CreateTender(dir);
        var before = File.ReadAllBytes(path);
        var template = TestApp.DefaultTemplate();
        string[] fixable = { "局部字体错误", "局部加粗错误", "行距错误", "对齐方式错误", "存在页眉", "存在批注", "作者暴露", "上边距错误" };
        var audit = new AuditEngineService();
        var found = audit.Audit(path, template, new AuditOptions());
        Assert.All(fixable, type => Assert.Contains(found, i => i.IssueType == type));

        var output = new NormalizeService().Normalize(path, template, new NormalizeOptions { ClearRevisions = true });

        Assert.Equal(Path.Combine(dir, "投标文件_暗标规范化版.docx"), output);
        Assert.Single(Directory.GetFiles(dir, "投标文件_备份_*.docx"));
        Assert.Equal(before, File.ReadAllBytes(path));
        var after = audit.Audit(output, template, new AuditOptions());
        Assert.DoesNotContain(after, i => fixable.Contains(i.IssueType));
        Assert.Contains(after, i => i.IssueType == "手机号风险");
    }
}
