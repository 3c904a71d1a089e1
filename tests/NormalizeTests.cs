/*
 * Checks the normalizer on a generated tender document. The first test audits the original,
 * normalizes it with revision clearing and audits the output again. It expects the fixable format,
 * header, comment, author and margin issues to be gone, the mobile-number risk to remain, the
 * source to be byte-identical and one backup to exist. The second test adds a footer with a PAGE
 * field and a NUMPAGES field, normalizes with headers and footers kept, and parses the output.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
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
        // Each fixable type must be found before normalizing; otherwise their absence afterwards
        // would prove nothing.
        Assert.All(fixable, type => Assert.Contains(found, i => i.IssueType == type));

        var output = new NormalizeService().Normalize(path, template, new NormalizeOptions { ClearRevisions = true });

        Assert.Equal(Path.Combine(dir, "投标文件_暗标规范化版.docx"), output);
        Assert.Single(Directory.GetFiles(dir, "投标文件_备份_*.docx"));
        // A byte comparison shows that normalizing writes only the copy and the backup, never the
        // source.
        Assert.Equal(before, File.ReadAllBytes(path));
        var after = audit.Audit(output, template, new AuditOptions());
        Assert.DoesNotContain(after, i => fixable.Contains(i.IssueType));
        // Normalizing changes format, not content, so the phone-number risk survives.
        Assert.Contains(after, i => i.IssueType == "手机号风险");
    }

    [Fact]
    public void PageNumbersInTheFooterGoWhileTheFooterStays()
    {
        TestApp.Start();
        var path = TestApp.CreateTender(TestApp.TempDir());
        using (var doc = WordprocessingDocument.Open(path, true))
            doc.MainDocumentPart!.AddNewPart<FooterPart>().Footer = new Footer(new Paragraph(
                new Run(new Text("页码 ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new SimpleField(new Run(new Text("1"))) { Instruction = " PAGE " },
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }), new Run(new FieldCode(" NUMPAGES ")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }), new Run(new Text("/3")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })));

        // With RemoveHeaderFooter off the footer part stays, so only the fields inside it are at
        // stake.
        var output = new NormalizeService().Normalize(path, TestApp.DefaultTemplate(), new NormalizeOptions { RemoveHeaderFooter = false });

        var parsed = new OpenXmlParserService().Parse(output);
        Assert.False(parsed.HasPageNumber);
        // The PAGE simple field goes with its result "1". For NUMPAGES only the field characters
        // and code go, and its result run "/3" joins the literal run.
        Assert.Equal("页码 /3", Assert.Single(parsed.FooterTexts));
    }
}
