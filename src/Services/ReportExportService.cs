/*
 * Turns a list of audit issues into three kinds of output, each written as a timestamped file
 * under AppFolders.ReportsDir, and returns the new file's path. ExportWordReport builds a new Word
 * report with risk counts and a detail table, and ExportExcel writes one worksheet row per issue.
 * ExportAnnotatedDocx copies the source .docx and splits its issues into document-level ones and
 * paragraph ones. Paragraph issues are grouped by file, location and detected text, matched to a
 * body paragraph by text search, and attached as one merged Word comment per group. Unmatched and
 * document-level issues go into a summary section appended at the end of the copy.
 */
using System.IO;
using ClosedXML.Excel;
using DordeTix.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;

namespace DordeTix.Services;

public class ReportExportService
{
    public string ExportWordReport(IEnumerable<AuditIssue> sourceIssues, string baseFileName, string templateName)
    {
        // The input is materialized once because it is counted four times and then passed to the
        // table builder.
        var issues = sourceIssues.ToList();
        AppFolders.EnsureAll();
        // The name is the base name without its extension, a fixed suffix, and a timestamp to the
        // second.
        var outPath = Path.Combine(AppFolders.ReportsDir, $"{Path.GetFileNameWithoutExtension(baseFileName)}_暗标审查报告_{DateTime.Now:yyyyMMddHHmmss}.docx");
        using WordprocessingDocument doc = WordprocessingDocument.Create(outPath, WordprocessingDocumentType.Document);
        MainDocumentPart main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        // The null-forgiving operator holds because a Body was placed in the Document just above.
        Body body = main.Document.Body!;
        AddPara(body, "标客暗标审查报告", 28, true);
        AddPara(body, "审查文件：" + baseFileName);
        AddPara(body, "审查模板：" + templateName);
        AddPara(body, $"审查时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        AddPara(body, "软件版本：标客暗标审查系统 V1.0");
        // An empty string still creates a paragraph, which serves as a blank spacer line.
        AddPara(body, "");
        AddPara(body, "一、审查结论汇总", 20, true);
        // Counts compare RiskLevel by exact text, so an issue with any other level is in none of
        // the four counts but still gets a table row.
        AddPara(body, $"严重风险：{issues.Count(i => i.RiskLevel == "严重风险")} 项");
        AddPara(body, $"中风险：{issues.Count(i => i.RiskLevel == "中风险")} 项");
        AddPara(body, $"低风险：{issues.Count(i => i.RiskLevel == "低风险")} 项");
        AddPara(body, $"建议项：{issues.Count(i => i.RiskLevel == "建议项")} 项");
        AddPara(body, "");
        AddPara(body, "二、问题明细", 20, true);
        // The table is appended after the headings and lists at most the first 300 issues.
        body.Append(CreateIssueTable(issues));
        main.Document.Save();
        return outPath;
    }

    public string ExportExcel(IEnumerable<AuditIssue> sourceIssues, string baseFileName)
    {
        var issues = sourceIssues.ToList();
        AppFolders.EnsureAll();
        var outPath = Path.Combine(AppFolders.ReportsDir, $"{Path.GetFileNameWithoutExtension(baseFileName)}_问题清单_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("暗标问题清单");
        string[] headers = { "序号", "文件名", "风险等级", "内容区域", "问题类型", "所在位置", "检测内容", "实际值", "标准值", "读取来源", "修复建议", "是否可修复" };
        // Row 1 holds the headers, and ClosedXML cell indexes start at 1.
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var item in issues)
        {
            // Data starts at row 2, so r - 1 gives a sequence number starting at 1.
            ws.Cell(r, 1).Value = r - 1;
            ws.Cell(r, 2).Value = item.FileName;
            ws.Cell(r, 3).Value = item.RiskLevel;
            ws.Cell(r, 4).Value = item.AreaType;
            ws.Cell(r, 5).Value = item.IssueType;
            ws.Cell(r, 6).Value = item.Location;
            ws.Cell(r, 7).Value = item.DetectedText;
            ws.Cell(r, 8).Value = item.ActualValue;
            ws.Cell(r, 9).Value = item.ExpectedValue;
            ws.Cell(r, 10).Value = item.ReadSource;
            ws.Cell(r, 11).Value = item.Suggestion;
            ws.Cell(r, 12).Value = item.CanAutoFix ? "是" : "否";
            r++;
        }
        // Sizing and the auto-filter come after all rows are written, so they cover the data as
        // well as the headers.
        ws.Columns().AdjustToContents();
        ws.RangeUsed()?.SetAutoFilter();
        wb.SaveAs(outPath);
        return outPath;
    }

    public string ExportAnnotatedDocx(IEnumerable<AuditIssue> sourceIssues, string sourceDocxPath)
    {
        // An issue belongs to this document if its full path or only its file name matches, both
        // case-insensitively, so issues from a same-named file in another folder are also
        // included.
        var issues = sourceIssues.Where(i => 
            string.Equals(i.FilePath, sourceDocxPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(i.FileName, Path.GetFileName(sourceDocxPath), StringComparison.OrdinalIgnoreCase)).ToList();

        if (!File.Exists(sourceDocxPath))
            throw new FileNotFoundException("源文件不存在", sourceDocxPath);

        AppFolders.EnsureAll();
        string outPath = Path.Combine(
            AppFolders.ReportsDir,
            $"{Path.GetFileNameWithoutExtension(sourceDocxPath)}_暗标批注版_{DateTime.Now:yyyyMMddHHmmss}.docx");

        // All edits go to this copy, which overwrites any same-named output, and the source file
        // is left unchanged.
        File.Copy(sourceDocxPath, outPath, true);

        using var doc = WordprocessingDocument.Open(outPath, true);
        var main = doc.MainDocumentPart ?? throw new InvalidOperationException("无法读取 Word 主文档结构");
        var body = main.Document.Body ?? throw new InvalidOperationException("文档正文为空");

        // An existing comments part is reused and new comments get ids above the largest numeric
        // id already present.
        var commentsPart = main.WordprocessingCommentsPart ?? main.AddNewPart<WordprocessingCommentsPart>();
        commentsPart.Comments ??= new Comments();
        int commentId = GetNextCommentId(commentsPart.Comments);

        var summaryIssues = new List<AuditIssue>();
        summaryIssues.AddRange(issues.Where(IsDocumentLevelIssue));

        // Issues that share a grouping key become one comment rather than several stacked on the
        // same paragraph.
        var paragraphIssues = issues
            .Where(i => !IsDocumentLevelIssue(i))
            .GroupBy(BuildParagraphCommentKey)
            .ToList();

        foreach (var group in paragraphIssues)
        {
            var grouped = group.ToList();
            var first = grouped.First();
            // Only the group's first issue is used to search for the paragraph.
            var target = FindTargetParagraph(body, first);
            if (target != null)
            {
                string commentText = BuildMergedCommentText(grouped);
                // commentId advances only when a comment is actually added.
                AddCommentToParagraph(target, commentsPart.Comments, commentId++, commentText);
            }
            else
            {
                // A group whose text cannot be found in the body falls back to the summary
                // section.
                summaryIssues.AddRange(grouped);
            }
        }

        AppendAuditSummarySection(body, summaryIssues);
        
        // The comments part and the main document are saved separately because each is its own
        // package part.
        commentsPart.Comments.Save();
        main.Document.Save();

        return outPath;
    }

    /// <summary>
    /// Line breaks are normalized so that, for example, detected text "abc\r\n" and "abc" at the
    /// same location produce the same key.
    /// </summary>
    private static string BuildParagraphCommentKey(AuditIssue issue)
    {
        string path = issue.FilePath;
        if (string.IsNullOrWhiteSpace(path)) path = issue.FileName;
        return $"{NormalizeKey(path)}|{NormalizeKey(issue.Location)}|{NormalizeKey(issue.DetectedText)}";
    }

    private static string NormalizeKey(string? value)
    {
        return (value ?? string.Empty)
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();
    }

    /// <summary>
    /// The input comes from a group and so is non-empty, and deduplication keeps at least one
    /// issue. After sorting by risk, the first issue supplies the header's area, location and text.
    /// </summary>
    private static string BuildMergedCommentText(List<AuditIssue> issues)
    {
        var ordered = issues
            // 先按问题内容去重：同一位置里字体大小、字体、标点等同类问题只保留 1 条
            .GroupBy(x => $"{x.IssueType}|{x.ActualValue}|{x.ExpectedValue}|{x.ReadSource}|{x.Suggestion}")
            .Select(g => g.First())
            .OrderBy(x => RiskOrder(x.RiskLevel))
            .ThenBy(x => x.IssueType)
            .ToList();

        var highest = GetHighestRiskLevel(ordered);
        var first = ordered.First();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"【{highest}】{first.AreaType}格式问题");
        sb.AppendLine($"位置：{first.Location}");
        sb.AppendLine($"定位文本：{first.DetectedText}");
        sb.AppendLine();

        for (int i = 0; i < ordered.Count; i++)
        {
            var x = ordered[i];
            sb.AppendLine($"{i + 1}. {x.IssueType}");
            sb.AppendLine($"风险等级：{x.RiskLevel}");
            sb.AppendLine($"实际值：{x.ActualValue}");
            sb.AppendLine($"标准值：{x.ExpectedValue}");
            sb.AppendLine($"读取来源：{x.ReadSource}");
            sb.AppendLine($"建议：{x.Suggestion}");
            // A blank line separates items but does not follow the last one.
            if (i < ordered.Count - 1) sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string GetHighestRiskLevel(IEnumerable<AuditIssue> issues)
    {
        // Levels are checked in fixed precedence, and any unrecognized level is reported as 建议项.
        if (issues.Any(x => x.RiskLevel == "严重风险")) return "严重风险";
        if (issues.Any(x => x.RiskLevel == "中风险")) return "中风险";
        if (issues.Any(x => x.RiskLevel == "低风险")) return "低风险";
        return "建议项";
    }

    /// <summary>
    /// Unrecognized levels sort last, together with 建议项.
    /// </summary>
    private static int RiskOrder(string riskLevel) => riskLevel switch
    {
        "严重风险" => 0,
        "中风险" => 1,
        "低风险" => 2,
        _ => 3
    };

    private static bool IsDocumentLevelIssue(AuditIssue issue)
    {
        // Page, document-property and image issues, suggestions, issues typed as summaries, and
        // collapsed "共 … 点击展开" entries are not tied to a single paragraph.
        if (issue.AreaType is "页面" or "文档属性" or "图片") return true;
        if (issue.RiskLevel == "建议项") return true;
        if ((issue.IssueType ?? string.Empty).Contains("汇总", StringComparison.OrdinalIgnoreCase)) return true;
        if ((issue.Location ?? string.Empty).Contains("共 ") && (issue.Location ?? string.Empty).Contains("点击展开")) return true;
        return false;
    }

    private static void AppendAuditSummarySection(Body body, List<AuditIssue> summaryIssues)
    {
        if (summaryIssues.Count == 0) return;
        // The body's closing section properties must stay its last child, so they are moved back
        // behind the summary.
        var sectPr = body.Elements<SectionProperties>().LastOrDefault();
        sectPr?.Remove();

        // A page break starts the summary on a new page.
        body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
        AddPara(body, "【标客暗标审查汇总说明】", 24, true);
        AddPara(body, "以下问题属于页面级、文档属性级、图片汇总级或建议项汇总问题，未强行插入正文批注，请人工统一复核。", 20);

        var groups = summaryIssues
            .GroupBy(i => new { i.RiskLevel, i.AreaType, i.IssueType, i.ActualValue, i.ExpectedValue, i.Suggestion })
            .OrderBy(g => g.Key.RiskLevel)
            .ThenBy(g => g.Key.AreaType)
            .ThenBy(g => g.Key.IssueType)
            .ToList();

        int index = 1;
        // At most 120 lines are written; with 150 groups, 120 are listed and the note below says
        // 30 were omitted.
        foreach (var g in groups.Take(120))
        {
            // A count suffix appears only when more than one issue collapsed into the line.
            string countText = g.Count() > 1 ? $"（共 {g.Count()} 项）" : string.Empty;
            string line = $"{index++}. 【{g.Key.RiskLevel}】{g.Key.AreaType}-{g.Key.IssueType}{countText}：实际值：{g.Key.ActualValue}；标准值：{g.Key.ExpectedValue}；建议：{g.Key.Suggestion}";
            AddPara(body, line, 20);
        }
        if (groups.Count > 120)
        {
            AddPara(body, $"……其余 {groups.Count - 120} 类汇总问题已省略，请查看 Word 报告或 Excel 清单。", 20);
        }
        if (sectPr != null) body.Append(sectPr);
    }

    private static int GetNextCommentId(Comments comments)
    {
        // Ids that are missing or not numeric count as -1. With no comments the result is 0, and
        // with ids 0, 1 and 5 it is 6.
        var ids = comments.Elements<Comment>()
            .Select(c => int.TryParse(c.Id?.Value, out var val) ? val : -1);
        return ids.DefaultIfEmpty(-1).Max() + 1;
    }
    private static Paragraph? FindTargetParagraph(Body body, AuditIssue issue)
    {
        // Descendants includes paragraphs nested in tables, in document order.
        var paragraphs = body.Descendants<Paragraph>().ToList();
        
        // 清洗关键字，规避回车符导致 Contains 永远为 false
        var keywords = new[] { issue.ActualValue, issue.DetectedText?.Length > 80 ? issue.DetectedText.Substring(0, 80) : issue.DetectedText }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct()
            .Where(x => x.Length >= 2 && !x.StartsWith("共") && !x.Contains("\r") && !x.Contains("\n"))
            .ToList();

        foreach (string key in keywords)
        {
            // The first paragraph whose text contains the keyword, ignoring case, is the target.
            var p = paragraphs.FirstOrDefault(x => (x.InnerText ?? string.Empty).Contains(key, StringComparison.OrdinalIgnoreCase));
            if (p != null) return p;
        }
        return null;
    }
    private static void AddCommentToParagraph(Paragraph paragraph, Comments comments, int id, string commentText)
    {
        // The comment body is stored in the comments part, while the paragraph gets only range
        // markers and a reference that share its id.
        Comment comment = new() { Id = id.ToString(), Author = "标客暗标审查系统", Date = DateTime.Now };
        comment.Append(new Paragraph(new Run(new Text(commentText) { Space = SpaceProcessingModeValues.Preserve })));
        comments.AppendChild(comment);

        // Only direct child runs are considered, so runs nested in hyperlinks or similar
        // containers are not wrapped.
        var runs = paragraph.Elements<Run>().ToList();
        if (!runs.Any())
        {
            // A paragraph without direct runs gets a single-space run so the range markers have
            // something to enclose.
            paragraph.Append(new Run(new Text(" ")));
            runs = paragraph.Elements<Run>().ToList();
        }

        Run firstRun = runs.First();
        firstRun.InsertBeforeSelf(new CommentRangeStart { Id = id.ToString() });

        Run lastRun = runs.Last();
        lastRun.InsertAfterSelf(new CommentRangeEnd { Id = id.ToString() });

        // The reference run goes at the paragraph's end, after the range end marker.
        paragraph.Append(new Run(new CommentReference { Id = id.ToString() }));
    }

    private static void AddPara(Body body, string text, int size = 22, bool bold = false)
    {
        // FontSize is in half-points, so the default 22 gives 11 pt and 28 gives 14 pt.
        RunProperties runProps = new(
            new FontSize { Val = size.ToString() },
            new RunFonts { EastAsia = "宋体", Ascii = "Times New Roman" });
        if (bold) runProps.Append(new Bold());
        body.Append(new Paragraph(new Run(runProps, new Text(text) { Space = SpaceProcessingModeValues.Preserve })));
    }

    private static Table CreateIssueTable(List<AuditIssue> issues)
    {
        // Border size is in eighths of a point, so 4 gives half-point lines on every edge and
        // inner gridline.
        Table table = new(new TableProperties(new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        AddRow(table, new[] { "序号", "风险等级", "内容区域", "问题类型", "位置", "实际值", "标准值", "建议" }, true);
        int idx = 1;
        foreach (var x in issues.Take(300))
        {
            AddRow(table, new[] { (idx++).ToString(), x.RiskLevel, x.AreaType, x.IssueType, x.Location, x.ActualValue, x.ExpectedValue, x.Suggestion }, false);
        }
        return table;
    }

    private static void AddRow(Table table, string[] values, bool bold)
    {
        TableRow row = new();
        foreach (var v in values)
        {
            // Each cell gets its own RunProperties because an Open XML element can belong to only
            // one parent. Size 18 gives 9 pt text.
            RunProperties runProps = new(
                new RunFonts { EastAsia = "宋体" },
                new FontSize { Val = "18" });
            if (bold) runProps.Append(new Bold());
            row.Append(new TableCell(new Paragraph(new Run(runProps, new Text(v ?? string.Empty)))));
        }
        table.Append(row);
    }
}
