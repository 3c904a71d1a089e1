/*
 * Tests the three report exports against the issues an audit finds in a generated tender document;
 * the constructor builds both for each test. The Word report must give a count line per risk
 * level, the template name, and a table with a header row plus one row per issue. The Excel list
 * must have a twelve-column header on its named sheet and one row per issue. The annotated copy
 * must leave the source unchanged, comment the bold paragraph and append a page-issue summary
 * before the final section properties.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

/// <summary>
/// The exports get the issues of an audit as the audit page hands them on.
/// </summary>
public class ReportExportTests
{
    private readonly string _path;
    private readonly List<AuditIssue> _issues;

    public ReportExportTests()
    {
        TestApp.Start();
        _path = TestApp.CreateTender(TestApp.TempDir());
        // The assertions compare against this list rather than fixed counts, so they hold whatever
        // the audit reports.
        _issues = new AuditEngineService().Audit(_path, TestApp.DefaultTemplate(), new AuditOptions());
    }

    [Fact]
    public void WordReportCountsRiskLevelsAndListsEachIssue()
    {
        var report = new ReportExportService().ExportWordReport(_issues, "投标文件.docx", "默认模板");

        using var doc = WordprocessingDocument.Open(report, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var texts = body.Elements<Paragraph>().Select(p => p.InnerText).ToList();
        foreach (var level in new[] { "严重风险", "中风险", "低风险", "建议项" })
            Assert.Contains($"{level}：{_issues.Count(i => i.RiskLevel == level)} 项", texts);
        Assert.Contains("审查模板：默认模板", texts);
        var rows = body.Descendants<TableRow>().ToList();
        // One row more than the issue count, for the header.
        Assert.Equal(_issues.Count + 1, rows.Count);
        // rows[1] is the first data row in audit order, and its fourth cell (index 3) holds the
        // issue type.
        Assert.Equal(_issues[0].IssueType, rows[1].Elements<TableCell>().ElementAt(3).InnerText);
    }

    [Fact]
    public void ExcelListHasTheHeaderRowAndARowAnIssue()
    {
        var file = new ReportExportService().ExportExcel(_issues, "投标文件.docx");

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("暗标问题清单");
        Assert.Equal("序号,文件名,风险等级,内容区域,问题类型,所在位置,检测内容,实际值,标准值,读取来源,修复建议,是否可修复",
            string.Join(",", ws.Row(1).Cells(1, 12).Select(c => c.GetString())));
        Assert.Equal(_issues.Count + 1, ws.LastRowUsed()!.RowNumber());
        // Column 5 sits under the issue-type header; matching the last issue on the last row shows
        // the order is kept.
        Assert.Equal(_issues[^1].IssueType, ws.Cell(_issues.Count + 1, 5).GetString());
    }

    [Fact]
    public void AnnotatedCopyCommentsTheParagraphAndSummarisesPageIssues()
    {
        var before = File.ReadAllBytes(_path);

        var copy = new ReportExportService().ExportAnnotatedDocx(_issues, _path);

        Assert.Equal(before, File.ReadAllBytes(_path));
        using var doc = WordprocessingDocument.Open(copy, false);
        var main = doc.MainDocumentPart!;
        var body = main.Document!.Body!;
        // This paragraph holds the bold run; Single fails if the copy split or duplicated it.
        var bold = body.Elements<Paragraph>().Single(p => p.InnerText.StartsWith("我方承诺"));
        // The comment range's id links the paragraph to its entry in the comments part.
        var id = bold.Elements<CommentRangeStart>().Single().Id!.Value;
        Assert.Contains("局部加粗错误", main.WordprocessingCommentsPart!.Comments!.Elements<Comment>().Single(c => c.Id!.Value == id).InnerText);
        var texts = body.Elements<Paragraph>().Select(p => p.InnerText).ToList();
        var summary = texts.IndexOf("【标客暗标审查汇总说明】");
        // An index above 0 puts the summary heading after the document's own content, not at its
        // start.
        Assert.True(summary > 0);
        Assert.Contains(texts.Skip(summary), t => t.Contains("【中风险】页面-上边距错误"));
        // The summary must be inserted before the section properties, which stay the last child of
        // the body.
        Assert.IsType<SectionProperties>(body.LastChild);
    }
}
