/*
 * Audits a Word document file and returns a flat list of issues for page setup, paragraph and run
 * formatting, identity words, contact-like patterns and document-level privacy items. Audit parses
 * the file once and passes the resulting DocumentInfo through a fixed chain of checks, each gated
 * by AuditOptions, and every check reports through the shared Add helper. Paragraph and table
 * format checks share one dictionary of unresolved items, which is turned into summary issues only
 * after all paragraphs have been visited. Run-level findings are grouped per paragraph before they
 * are reported, so one paragraph yields at most one issue per distinct problem and source.
 */
using System.IO;
using System.Text.RegularExpressions;
using DordeTix.Models;

namespace DordeTix.Services;

public class AuditEngineService
{
    /// <summary>
    /// Parser that turns the file path into the DocumentInfo model every check reads; Audit uses it
    /// once per call.
    /// </summary>
    private readonly OpenXmlParserService _parser = new();
    /// <summary>
    /// Supplies the risk-word list; only CheckIdentity uses it, which is why that method is an
    /// instance method.
    /// </summary>
    private readonly DictionaryService _dictionary = new();
    /// <summary>
    /// Writes the start and finish messages of each Audit call.
    /// </summary>
    private readonly LogService _log = new();

    // 系统采用统一建议项口径：无法从 rPr/pPr 直接读取但可由默认值/样式继承推断的项，
    // 不再按用户选择拆成“严格”和“推荐”两套报告。
    private static readonly ParagraphAuditMode DefaultParagraphAuditMode = ParagraphAuditMode.Recommended;

    /// <summary>
    /// Page checks run when either page flag is set, paragraph and table formats always enter their
    /// own method where each area has its own flag, and identity and privacy checks are each
    /// optional. The list order follows this call order.
    /// </summary>
    public List<AuditIssue> Audit(string filePath, AuditTemplate template, AuditOptions options)
    {
        _log.Info("开始审查：" + filePath);
        var doc = _parser.Parse(filePath);
        var issues = new List<AuditIssue>();
        if (options.CheckPage || options.CheckHeaderFooterPageNumber) CheckPage(doc, template, options, issues);
        CheckParagraphFormats(doc, template, options, issues);
        if (options.CheckIdentity) CheckIdentity(doc, issues);
        if (options.CheckPrivacy) CheckPrivacy(doc, template, issues);
        _log.Info($"审查完成：{filePath}，问题数：{issues.Count}");
        return issues;
    }

    /// <summary>
    /// Compares the parsed page size, margins, header and footer distances and header, footer and
    /// page-number presence against the template's page rule; the two option flags gate the two
    /// halves independently.
    /// </summary>
    private static void CheckPage(DocumentInfo doc, AuditTemplate template, AuditOptions options, List<AuditIssue> issues)
    {
        var r = template.Page;
        if (options.CheckPage)
        {
            // A4 is accepted within a band of about half a centimetre around 21 × 29.7 cm, so a
            // parsed 21.0 × 29.7 passes and a US Letter page of 21.59 × 27.94 fails both tests.
            bool isA4 = doc.PageWidthCm > 20.5 && doc.PageWidthCm < 21.5 && doc.PageHeightCm > 29.2 && doc.PageHeightCm < 30.2;
            if (!isA4) Add(issues, doc, "中风险", "页面", "纸张大小异常", "页面设置", "", $"{doc.PageWidthCm}cm × {doc.PageHeightCm}cm", "A4", "OpenXML页面设置", "请统一设置为 A4 纸张。", true);
            CheckCm(issues, doc, "上边距", doc.MarginTopCm, r.MarginTopCm);
            CheckCm(issues, doc, "下边距", doc.MarginBottomCm, r.MarginBottomCm);
            CheckCm(issues, doc, "左边距", doc.MarginLeftCm, r.MarginLeftCm);
            CheckCm(issues, doc, "右边距", doc.MarginRightCm, r.MarginRightCm);
        }
        if (options.CheckHeaderFooterPageNumber)
        {
            CheckCm(issues, doc, "页眉距顶端", doc.HeaderCm, r.HeaderCm);
            CheckCm(issues, doc, "页脚距底端", doc.FooterCm, r.FooterCm);
            // Up to three header texts are joined as the detected text, so the issue shows a
            // sample of what the header contains.
            if (!r.AllowHeader && doc.HasHeader) Add(issues, doc, "严重风险", "页眉", "存在页眉", "页眉", string.Join("；", doc.HeaderTexts.Take(3)), "存在页眉", "不得存在页眉", "header*.xml", "请删除页眉内容。", true);
            if (!r.AllowFooter && doc.HasFooter) Add(issues, doc, "严重风险", "页脚", "存在页脚", "页脚", string.Join("；", doc.FooterTexts.Take(3)), "存在页脚", "不得存在页脚", "footer*.xml", "请删除页脚内容。", true);
            if (!r.AllowPageNumber && doc.HasPageNumber) Add(issues, doc, "严重风险", "页面", "存在页码", "页眉/页脚/正文", "PAGE字段或页码文本", "存在页码", "不得存在页码", "字段检测", "请删除页码。", true);
        }
    }
    /// <summary>
    /// Skips the check when the template leaves the value unset; a missing actual value is reported
    /// as "无". The tolerance is 0.05 cm, so expected 2.54 accepts 2.50 to 2.59 but reports 2.6.
    /// </summary>
    private static void CheckCm(List<AuditIssue> issues, DocumentInfo doc, string name, double? actual, double? expected)
    {
        if (!expected.HasValue) return;
        if (!actual.HasValue || Math.Abs(actual.Value - expected.Value) > 0.05) Add(issues, doc, "中风险", "页面", name + "错误", "页面设置", "", actual.HasValue ? actual.Value.ToString("0.##") + "cm" : "无", expected.Value.ToString("0.##") + "cm", "OpenXML页面设置", $"请将{name}设置为 {expected.Value:0.##}cm。", true);
    }
    /// <summary>
    /// Only paragraphs with visible text are checked, each against the rule for its AreaType;
    /// unknown area types are ignored. Numbered body paragraphs use the body rule but skip the
    /// first-line indent. The summaries must be built last, because both loops add into
    /// paragraphUnresolved.
    /// </summary>
    private static void CheckParagraphFormats(DocumentInfo doc, AuditTemplate template, AuditOptions options, List<AuditIssue> issues)
    {
        var paragraphUnresolved = new Dictionary<string, UnresolvedFormatIssue>();
        foreach (var p in doc.Paragraphs.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
        {
            if (p.AreaType == "一级标题" && options.CheckHeading1) CheckTextRule(doc, p, template.Heading1, issues, "一级标题", true, paragraphUnresolved, false, template.Risk.TextColorPolicy);
            else if (p.AreaType == "二级标题" && options.CheckHeading2) CheckTextRule(doc, p, template.Heading2, issues, "二级标题", true, paragraphUnresolved, false, template.Risk.TextColorPolicy);
            else if (p.AreaType == "三级标题" && options.CheckHeading3) CheckTextRule(doc, p, template.Heading3, issues, "三级标题", true, paragraphUnresolved, false, template.Risk.TextColorPolicy);
            else if (p.AreaType == "正文" && options.CheckBody) CheckTextRule(doc, p, template.Body, issues, "正文", false, paragraphUnresolved, false, template.Risk.TextColorPolicy);
            else if (p.AreaType == "多级编号正文" && options.CheckBody)
                CheckTextRule(doc, p, template.Body, issues, "多级编号正文", false, paragraphUnresolved, true, template.Risk.TextColorPolicy);
        }
        if (options.CheckTable)
        {
            // Table paragraphs come from doc.Tables, not from doc.Paragraphs, and are checked only
            // when CheckTable is set.
            foreach (var table in doc.Tables)
                foreach (var p in table.Paragraphs.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
                    CheckTableRule(doc, p, template.Table, issues, paragraphUnresolved, template.Risk.TextColorPolicy);
        }
        AddUnresolvedFormatSummaries(doc, issues, paragraphUnresolved);
    }

    /// <summary>
    /// Checks the paragraph-level properties first, then collects one candidate finding per
    /// offending run and hands them to AddGroupedRunIssues. Title areas compare italic and
    /// underline exactly, while body areas only forbid them.
    /// </summary>
    private static void CheckTextRule(DocumentInfo doc, DocumentParagraphInfo p, TextFormatRule rule, List<AuditIssue> issues, string area, bool title, Dictionary<string, UnresolvedFormatIssue> unresolved, bool skipFirstLineIndent, string textColorPolicy)
    {
        // 多级编号正文不再使用左右缩进审查，也不参与首行缩进字符检查；
        // 仅保留行距、对齐等常规格式审查，避免把本应跳过的项目误判为首行缩进错误。
        // 默认模式：不做首行缩进检查；仅当用户在模板中选择“指定字符”时才检查。
        // 该策略对 OOXML firstLineChars 与 firstLine twips 两种表达方式均适用。
        var firstLinePolicy = NormalizeFirstLineIndentPolicy(rule.FirstLineIndentPolicy);
        // The indent check is enabled only when the normalized policy is "指定字符" and the area is
        // not multi-level numbered; in every other case a null expectation makes
        // CheckParagraphRule skip the indent branch.
        double? expectedIndent = skipFirstLineIndent || firstLinePolicy != "指定字符" ? null : rule.FirstLineIndentChars;

        CheckParagraphRule(doc, p, issues, unresolved, area, rule.LineSpacing, rule.Alignment, expectedIndent, rule.FontSizePt, rule.SpacingBeforePt, rule.SpacingAfterPt);

        var runIssues = new List<(string IssueType, string ActualValue, string ExpectedValue, string Source, string Suggestion, string RunSample)>();
        foreach (var r in p.Runs.Where(r => !string.IsNullOrWhiteSpace(r.RunText)))
        {
            // The font match is a case-insensitive substring test, so a run font of "Times New
            // Roman" passes a rule font of "Times"; runs with no resolved font name are not
            // checked.
            if (!string.IsNullOrWhiteSpace(r.FontName) && !r.FontName.Contains(rule.FontName, StringComparison.OrdinalIgnoreCase)) runIssues.Add(("局部字体错误", r.FontName, rule.FontName, r.FontSource, $"请将{area}字体统一为 {rule.FontName}。", r.RunText));
            // Font sizes within 0.2 pt pass, so 15.9 pt against a 16 pt rule is accepted, but the
            // reported values are the size names rather than the points.
            if (r.FontSizePt.HasValue && Math.Abs(r.FontSizePt.Value - rule.FontSizePt) > 0.2) runIssues.Add(("局部字号错误", r.FontSizeName, rule.FontSizeName, r.FontSizeSource, $"请将{area}字号统一为 {rule.FontSizeName}。", r.RunText));

            var boldPolicy = NormalizeBoldPolicy(rule.BoldPolicy, false);
            if (IsBoldViolation(r.Bold, boldPolicy))
                runIssues.Add(("局部加粗错误", "加粗", "不得加粗（当前规则：不得加粗）", string.IsNullOrWhiteSpace(r.BoldSource) ? "Run属性" : r.BoldSource, $"当前规则为“不得加粗”，请取消{area}中的局部加粗。", r.RunText));

            if (title)
            {
                // For titles, a run that explicitly sets italic or underline must match the rule
                // value either way; runs that leave the property unset are not judged.
                if (r.Italic.HasValue && r.Italic.Value != rule.Italic) runIssues.Add(("局部斜体错误", r.Italic.Value ? "斜体" : "未斜体", rule.Italic ? "斜体" : "不斜体", "Run属性", $"请调整{area}斜体状态。", r.RunText));
                if (r.Underline.HasValue && r.Underline.Value != rule.Underline) runIssues.Add(("局部下划线错误", r.Underline.Value ? "下划线" : "无下划线", rule.Underline ? "下划线" : "无下划线", "Run属性", $"请调整{area}下划线状态。", r.RunText));
            }
            else
            {
                if (r.Italic == true && !rule.AllowItalic) runIssues.Add(("局部斜体错误", "斜体", "不允许斜体", "Run属性", $"请取消{area}中的局部斜体。", r.RunText));
                if (r.Underline == true && !rule.AllowUnderline) runIssues.Add(("局部下划线错误", "下划线", "不允许下划线", "Run属性", $"请取消{area}中的局部下划线。", r.RunText));
            }

            // With the black-only policy, colors that IsBlackOrAutoColor rejects are reported;
            // blank or "auto" colors count as black.
            if (ShouldCheckTextColor(textColorPolicy) && !IsBlackOrAutoColor(r.Color))
                runIssues.Add(("局部颜色错误", string.IsNullOrWhiteSpace(r.Color) ? "未设置/自动" : r.Color, "只允许黑色文字（当前规则：只允许黑色文字）", "Run颜色属性", $"当前文字颜色规则为“只允许黑色文字”，请将{area}文字颜色修改为黑色。", r.RunText));
        }
        AddGroupedRunIssues(doc, p, issues, "中风险", area, runIssues);
    }
    /// <summary>
    /// Any value other than the three known policy strings, including null or blank, becomes
    /// "不做要求"; the second parameter does not affect the result.
    /// </summary>
    private static string NormalizeBoldPolicy(string? policy, bool legacyAllowBold)
    {
        var p = (policy ?? string.Empty).Trim();
        return p is "不做要求" or "允许加粗" or "不得加粗" ? p : "不做要求";
    }

    /// <summary>
    /// Only the "不得加粗" policy with a run explicitly bold produces a violation; "允许加粗" and "不做要求"
    /// never do.
    /// </summary>
    private static bool IsBoldViolation(bool? runBold, string? boldPolicy)
    {
        var policy = NormalizeBoldPolicy(boldPolicy, false);
        return policy == "不得加粗" && runBold == true;
    }

    /// <summary>
    /// Only the exact trimmed string "指定字符" enables the indent check; everything else maps to
    /// "不做要求".
    /// </summary>
    private static string NormalizeFirstLineIndentPolicy(string? policy)
    {
        var p = (policy ?? string.Empty).Trim();
        return p == "指定字符" ? "指定字符" : "不做要求";
    }

    private static string NormalizeTextColorPolicy(string? policy)
    {
        var p = (policy ?? string.Empty).Trim();
        return p == "只允许黑色文字" ? "只允许黑色文字" : "不做要求";
    }

    private static string NormalizeImageColorPolicy(string? policy)
    {
        var p = (policy ?? string.Empty).Trim();
        return p == "不得出现彩色图片" ? "不得出现彩色图片" : "不做要求";
    }

    private static bool ShouldCheckTextColor(string? textColorPolicy) => NormalizeTextColorPolicy(textColorPolicy) == "只允许黑色文字";

    /// <summary>
    /// Treats blank, "auto", "000000" and near-black greys as black. A leading "#" and case are
    /// ignored, and any other string that is not six characters is rejected.
    /// </summary>
    private static bool IsBlackOrAutoColor(string? color)
    {
        var c = (color ?? string.Empty).Trim().TrimStart('#').ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(c)) return true;
        if (c == "AUTO" || c == "000000") return true;
        if (c.Length == 6)
        {
            try
            {
                var r = Convert.ToInt32(c.Substring(0, 2), 16);
                var g = Convert.ToInt32(c.Substring(2, 2), 16);
                var b = Convert.ToInt32(c.Substring(4, 2), 16);
                // Each channel must be at most 35 and neighbouring channels within 12 of each
                // other: "1A1A1A" gives 26, 26, 26 and passes, while "230000" gives 35, 0, 0 and
                // fails on the red-green gap.
                return r <= 35 && g <= 35 && b <= 35 && Math.Abs(r - g) <= 12 && Math.Abs(g - b) <= 12;
            }
            catch { return false; }
        }
        return false;
    }

    /// <summary>
    /// Same flow as CheckTextRule for table paragraphs, with the area fixed to "表格", no first-line
    /// indent check, and italic and underline only forbidden.
    /// </summary>
    private static void CheckTableRule(DocumentInfo doc, DocumentParagraphInfo p, TableFormatRule rule, List<AuditIssue> issues, Dictionary<string, UnresolvedFormatIssue> unresolved, string textColorPolicy)
    {
        CheckParagraphRule(doc, p, issues, unresolved, "表格", rule.LineSpacing, rule.Alignment, null, rule.FontSizePt, rule.SpacingBeforePt, rule.SpacingAfterPt);
        var runIssues = new List<(string IssueType, string ActualValue, string ExpectedValue, string Source, string Suggestion, string RunSample)>();
        foreach (var r in p.Runs.Where(r => !string.IsNullOrWhiteSpace(r.RunText)))
        {
            if (!string.IsNullOrWhiteSpace(r.FontName) && !r.FontName.Contains(rule.FontName, StringComparison.OrdinalIgnoreCase)) runIssues.Add(("局部字体错误", r.FontName, rule.FontName, r.FontSource, "请统一表格字体。", r.RunText));
            if (r.FontSizePt.HasValue && Math.Abs(r.FontSizePt.Value - rule.FontSizePt) > 0.2) runIssues.Add(("局部字号错误", r.FontSizeName, rule.FontSizeName, r.FontSizeSource, "请统一表格字号。", r.RunText));
            var boldPolicy = NormalizeBoldPolicy(rule.BoldPolicy, false);
            if (IsBoldViolation(r.Bold, boldPolicy))
                runIssues.Add(("局部加粗错误", "加粗", "不得加粗（当前规则：不得加粗）", string.IsNullOrWhiteSpace(r.BoldSource) ? "Run属性" : r.BoldSource, "当前规则为“不得加粗”，请取消表格内局部加粗。", r.RunText));
            if (r.Italic == true && !rule.AllowItalic) runIssues.Add(("局部斜体错误", "斜体", "不允许斜体", "Run属性", "请取消表格内局部斜体。", r.RunText));
            if (r.Underline == true && !rule.AllowUnderline) runIssues.Add(("局部下划线错误", "下划线", "不允许下划线", "Run属性", "请取消表格内局部下划线。", r.RunText));
            if (ShouldCheckTextColor(textColorPolicy) && !IsBlackOrAutoColor(r.Color))
                runIssues.Add(("局部颜色错误", string.IsNullOrWhiteSpace(r.Color) ? "未设置/自动" : r.Color, "只允许黑色文字（当前规则：只允许黑色文字）", "Run颜色属性", "当前文字颜色规则为“只允许黑色文字”，请将表格文字颜色修改为黑色。", r.RunText));
        }
        AddGroupedRunIssues(doc, p, issues, "中风险", "表格", runIssues);
    }
    /// <summary>
    /// Shared paragraph-level check for text and table rules. A property the parser could not read
    /// is recorded as unresolved instead of as an error, and a rule value of blank or "无要求"
    /// switches that property off.
    /// </summary>
    private static void CheckParagraphRule(
        DocumentInfo doc,
        DocumentParagraphInfo p,
        List<AuditIssue> issues,
        Dictionary<string, UnresolvedFormatIssue> unresolved,
        string area,
        string expectedLine,
        string expectedAlign,
        double? expectedIndent,
        double ruleFontSizePt,
        double expectedBefore,
        double expectedAfter)
    {
        // The location string is built once and reused by every issue this paragraph raises here.
        var location = BuildParagraphLocation(p);

        // 行距：只有 OOXML 明确给出 w:spacing w:line 或 Word 自动行距时才判定。
        if (!string.IsNullOrWhiteSpace(expectedLine) && expectedLine != "无要求")
        {
            if (string.IsNullOrWhiteSpace(p.LineSpacing))
            {
                AddUnresolved(unresolved, p, area, "行距来源未识别", expectedLine);
            }
            else if (!LineSpacingEquals(p.LineSpacing, expectedLine))
            {
                Add(issues, doc, "中风险", area, "行距错误", location, p.Text, p.LineSpacing, expectedLine,
                    string.IsNullOrWhiteSpace(p.LineSpacingSource) ? "段落属性" : p.LineSpacingSource,
                    $"请将{area}行距统一为 {expectedLine}。", true);
            }
        }

        // 对齐方式：只有段落 w:jc 或 Word 枚举能明确读取时才判定。
        if (!string.IsNullOrWhiteSpace(expectedAlign) && expectedAlign != "无要求")
        {
            if (string.IsNullOrWhiteSpace(p.Alignment))
            {
                AddUnresolved(unresolved, p, area, "对齐方式无法识别", expectedAlign);
            }
            else if (p.Alignment != expectedAlign)
            {
                Add(issues, doc, "中风险", area, "对齐方式错误", location, p.Text, p.Alignment, expectedAlign,
                    "段落属性",
                    $"请将{area}对齐方式设置为 {expectedAlign}。", true);
            }
        }

        // 首行缩进：
        // 1. 优先按 w:firstLineChars 判断；该属性本身就是按“字符”表达，和模板中的“首行缩进X字符”最匹配。
        // 2. 只有 Word/样式没有显式写字符字段、仅写 firstLine twips 时，才换算为字符判断。
        if (expectedIndent.HasValue)
        {
            if (string.Equals(p.FirstLineIndentSource, "FirstLineChars", StringComparison.OrdinalIgnoreCase) && p.FirstLineIndentChars.HasValue)
            {
                // The character-based value is compared with a 0.2-character tolerance, so 1.9
                // characters passes an expected 2.
                if (Math.Abs(p.FirstLineIndentChars.Value - expectedIndent.Value) > 0.2)
                    Add(issues, doc, "中风险", area, "首行缩进错误", location, p.Text, p.FirstLineIndentChars.Value.ToString("0.#") + "字符", "指定 " + expectedIndent.Value.ToString("0.#") + "字符", "段落属性/FirstLineChars", $"请将{area}首行缩进设置为 {expectedIndent.Value.ToString("0.#")} 字符。", true);
            }
            else if (p.FirstLineIndentTwips.HasValue && ruleFontSizePt > 0)
            {
                // One character is taken as the rule font size in points, at 20 twips per point.
                // For 2 characters at 16 pt the standard is 640 twips, and an actual 600 twips
                // differs by 40, beyond the 20-twip tolerance, so it is reported.
                var standardTwips = expectedIndent.Value * ruleFontSizePt * 20.0;
                if (Math.Abs(p.FirstLineIndentTwips.Value - standardTwips) > 20.0)
                {
                    var chars = p.FirstLineIndentChars.HasValue ? p.FirstLineIndentChars.Value.ToString("0.#") + "字符" : null;
                    // When no character value was parsed, the displayed character count is derived
                    // back from twips: 600 / (16 × 20) shows as "1.9字符".
                    if (string.IsNullOrWhiteSpace(chars)) chars = (p.FirstLineIndentTwips!.Value / (ruleFontSizePt * 20.0)).ToString("0.#") + "字符";
                    Add(issues, doc, "中风险", area, "首行缩进错误", location, p.Text,
                        $"{chars} / 原始值：{p.FirstLineIndentTwips.Value:0.#}twips",
                        $"指定 {expectedIndent.Value:0.#}字符 / 标准值：{standardTwips:0.#}twips",
                        "段落属性/FirstLineTwips",
                        $"请将{area}首行缩进设置为 {expectedIndent.Value:0.#} 字符。", true);
                }
            }
            else
            {
                // 只有期望值足够明确时才提示无法识别；期望值为 0/0.0 时不提示，避免误报。
                if (Math.Abs(expectedIndent.Value) > 0.2) AddUnresolved(unresolved, p, area, "首行缩进无法识别", expectedIndent.Value.ToString("0.#") + "字符");
            }
        }

        // Spacing before and after are always checked, including for tables.
        CheckBeforeAfter(doc, p, issues, unresolved, area, "段前", p.SpacingBeforePt, expectedBefore);
        CheckBeforeAfter(doc, p, issues, unresolved, area, "段后", p.SpacingAfterPt, expectedAfter);
    }
    /// <summary>
    /// Missing values become unresolved only when more than 0.5 pt is expected; present values are
    /// errors only when they differ by more than 0.5 pt, so 6 pt expected accepts 5.5 to 6.5.
    /// </summary>
    private static void CheckBeforeAfter(DocumentInfo doc, DocumentParagraphInfo p, List<AuditIssue> issues, Dictionary<string, UnresolvedFormatIssue> unresolved, string area, string name, double? actual, double expected)
    {
        if (!actual.HasValue)
        {
            // 段前/段后常见于样式继承，默认作为统一建议项汇总提醒；
            // 但 0/0.0 不确定时不误报。
            if (Math.Abs(expected) <= 0.5) return;
            AddUnresolved(unresolved, p, area, name + "无法识别", expected.ToString("0.#") + "磅");
        }
        else if (Math.Abs(actual.Value - expected) > 0.5)
        {
            Add(issues, doc, "中风险", area, name + "错误", BuildParagraphLocation(p), p.Text, actual.Value.ToString("0.#") + "磅", expected.ToString("0.#") + "磅", "段落属性", $"请将{area}{name}设置为 {expected:0.#} 磅。", true);
        }
    }

    /// <summary>
    /// Entries are merged by area, issue type and expected value, so every paragraph missing the
    /// same property under the same expectation adds its location to one entry rather than creating
    /// a new one.
    /// </summary>
    private static void AddUnresolved(Dictionary<string, UnresolvedFormatIssue> unresolved, DocumentParagraphInfo p, string area, string issueType, string expected)
    {
        // 无法从 rPr/pPr 直接读取，但可由默认值、文档样式或样式继承识别的项，
        // 默认并入统一汇总项 + Excel 清单；不再要求用户在界面中切换“严格/宽松”。
        if (DefaultParagraphAuditMode == ParagraphAuditMode.Loose) return;
        var key = $"{area}|{issueType}|{expected}";
        if (!unresolved.TryGetValue(key, out var item))
        {
            item = new UnresolvedFormatIssue { AreaType = area, IssueType = issueType, ExpectedValue = expected };
            unresolved[key] = item;
        }
        item.Locations.Add(BuildParagraphLocation(p));
    }
    /// <summary>
    /// Turns each merged unresolved entry into output. In Recommended mode each entry becomes one
    /// summary issue, marked not auto-fixable, with its locations listed up to a cap.
    /// </summary>
    private static void AddUnresolvedFormatSummaries(DocumentInfo doc, List<AuditIssue> issues, Dictionary<string, UnresolvedFormatIssue> unresolved)
    {
        if (DefaultParagraphAuditMode == ParagraphAuditMode.Loose) return;
        foreach (var item in unresolved.Values.Where(x => x.Locations.Count > 0))
        {
            bool isLineSpacing = item.IssueType.Contains("行距", StringComparison.OrdinalIgnoreCase);
            if (DefaultParagraphAuditMode == ParagraphAuditMode.Strict && !isLineSpacing)
            {
                foreach (var loc in item.Locations)
                    Add(issues, doc, "中风险", item.AreaType, item.IssueType, loc, loc, "未设置/未识别", item.ExpectedValue, "段落属性/样式继承未完全解析", "系统未能直接读取" + item.AreaType + item.IssueType.Replace("无法识别", "").Replace("来源未识别", "") + "，建议人工复核或统一规范化。", true);
                continue;
            }

            // Line-spacing summaries list up to 30 locations and others up to 20. With 45
            // unresolved indent locations, 20 are shown and the detail ends with a note that 25
            // more are omitted.
            int maxShow = isLineSpacing ? 30 : 20;
            var shown = item.Locations.Take(maxShow).ToList();
            string omitted = item.Locations.Count > maxShow ? $"\r\n……其余 {item.Locations.Count - maxShow} 段已省略，Excel 清单可查看完整明细" : string.Empty;
            string detail = string.Join("\r\n", shown) + omitted;
            string source = isLineSpacing ? "段落/样式链/表格样式/编号样式未能完整解析" : "段落属性/样式继承未完全解析";
            string suggestion = isLineSpacing
                ? "行距来源未能完全确认，该项不直接判定为格式错误。建议人工抽查，或使用一键规范化统一行距。"
                : "部分段落" + item.IssueType.Replace("无法识别", "").Replace("来源未识别", "") + "来源于样式或默认设置，系统未能直接读取。建议人工抽查，或使用一键规范化统一格式。";

            Add(issues, doc, "建议项", item.AreaType, item.IssueType + "汇总",
                $"共 {item.Locations.Count} 段，点击展开查看",
                detail, "未设置/未识别", item.ExpectedValue, source, suggestion, false);
        }
    }

    /// <summary>
    /// Findings are merged when issue type, actual value, expected value and source all match; each
    /// group yields one issue that keeps the first entry's suggestion and appends up to three
    /// distinct cleaned run samples to the location.
    /// </summary>
    private static void AddGroupedRunIssues(
        DocumentInfo doc,
        DocumentParagraphInfo p,
        List<AuditIssue> issues,
        string risk,
        string area,
        List<(string IssueType, string ActualValue, string ExpectedValue, string Source, string Suggestion, string RunSample)> runIssues)
    {
        // 局部字体/字号/加粗等问题如果按 Run 逐条输出，在超长标题或表格段落中会出现数百条重复问题。
        // 这里按“同一段落 + 同一格式问题 + 期望值 + 读取位置”聚合，只保留 1 条，并附带若干异常文字样例。
        foreach (var group in runIssues.GroupBy(x => new { x.IssueType, x.ActualValue, x.ExpectedValue, x.Source }))
        {
            var samples = group
                .Select(x => CleanRunSample(x.RunSample))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .Take(3)
                .ToList();

            string sampleText = samples.Count == 0
                ? string.Empty
                : "｜异常文字：" + string.Join("、", samples);

            var first = group.First();
            Add(issues, doc, risk, area, first.IssueType,
                BuildParagraphLocation(p) + sampleText,
                p.Text,
                first.ActualValue,
                first.ExpectedValue,
                first.Source,
                first.Suggestion,
                true);
        }
    }

    /// <summary>
    /// Removes line breaks and shortens samples longer than 18 characters to 18 characters plus
    /// "...".
    /// </summary>
    private static string CleanRunSample(string? text)
    {
        var t = (text ?? string.Empty).Replace("\r", "").Replace("\n", "").Trim();
        return t.Length > 18 ? t.Substring(0, 18) + "..." : t;
    }
    /// <summary>
    /// The location names the table or body scope and the paragraph index, plus up to 45 characters
    /// of flattened text; a blank paragraph gets only the scope and index.
    /// </summary>
    private static string BuildParagraphLocation(DocumentParagraphInfo p)
    {
        var scope = p.IsInTable ? "表格段落" : "正文段落";
        var text = (p.Text ?? string.Empty).Replace("\r", "").Replace("\n", "").Trim();
        if (text.Length > 45) text = text.Substring(0, 45) + "...";
        return string.IsNullOrWhiteSpace(text)
            ? $"{scope} 第 {p.Index} 段"
            : $"{scope} 第 {p.Index} 段｜定位文本：{text}";
    }
    /// <summary>
    /// Words shorter than two characters are dropped before matching. Each paragraph, body and
    /// table alike, raises one issue per risk word it contains, regardless of how often the word
    /// appears, and then gets the regex checks. Finally the file name without extension is matched
    /// against the same words.
    /// </summary>
    private void CheckIdentity(DocumentInfo doc, List<AuditIssue> issues)
    {
        var words = _dictionary.LoadAllRiskWords().Where(x => x.Length >= 2).ToList();
        foreach (var p in doc.Paragraphs.Concat(doc.Tables.SelectMany(t => t.Paragraphs)))
        {
            foreach (var w in words)
                if (p.Text.Contains(w, StringComparison.OrdinalIgnoreCase)) Add(issues, doc, "严重风险", p.IsInTable ? "表格" : p.AreaType, "身份词风险", BuildParagraphLocation(p), p.Text, w, "暗标不得出现身份信息", "词库匹配", "请人工确认是否需要删除或替换，系统不默认删除正文身份信息。");
            CheckRegex(doc, p, issues);
        }
        var name = Path.GetFileNameWithoutExtension(doc.FileName);
        foreach (var w in words) if (name.Contains(w, StringComparison.OrdinalIgnoreCase)) Add(issues, doc, "严重风险", "文件名", "文件名身份风险", "文件名", name, w, "文件名不得暴露身份", "词库匹配", "请修改文件名。");
    }
    /// <summary>
    /// Runs the fixed contact and identity patterns over the paragraph text, then the separate
    /// landline check. Texts that ShouldSkipPrivacyCheck classifies as technical IDs are skipped as
    /// a whole.
    /// </summary>
    private static void CheckRegex(DocumentInfo doc, DocumentParagraphInfo p, List<AuditIssue> issues)
    {
        // 兜底查重时统一忽略图片/OLE对象 ID、媒体 ID、连续长数字等技术编号；
        // 这些编号即使长度像手机号，也不属于投标文件中的联系方式。
        var text = p.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (ShouldSkipPrivacyCheck(text, p.IsInTable ? "table-visible-text" : "body-visible-text")) return;

        // A mobile number is 11 digits starting with 1 and a digit from 3 to 9, with no digit or
        // hyphen on either side. An 18-character digit run matches both the credit-code and the
        // bank-account patterns, so it is reported under both.
        var rules = new Dictionary<string, string>
        {
            ["手机号"] = @"(?<![\d-])1[3-9]\d{9}(?!\d)",
            ["邮箱"] = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            ["网址"] = @"(https?://|www\.)[A-Za-z0-9\.-]+",
            ["统一社会信用代码"] = @"(?<![0-9A-Z])[0-9A-Z]{18}(?![0-9A-Z])",
            ["银行账号"] = @"(?<!\d)\d{16,19}(?!\d)"
        };
        foreach (var r in rules)
        {
            foreach (Match m in Regex.Matches(text, r.Value))
            {
                // Only mobile and bank-account matches go through the numeric-context filter;
                // email, web address and credit-code matches are always reported.
                if ((r.Key == "手机号" || r.Key == "银行账号") && ShouldSkipNumericRisk(text, m.Index, m.Length))
                    continue;

                Add(issues, doc, "严重风险", p.IsInTable ? "表格" : p.AreaType, r.Key + "风险", BuildParagraphLocation(p), text, m.Value, "暗标不得出现联系方式/身份信息", "正则检测", "请人工确认后删除或替换。");
            }
        }
        CheckTelephoneRegex(doc, p, issues, text);
    }

    /// <summary>
    /// Matches a 0 followed by 2 or 3 digits, an optional hyphen or space and 7 or 8 digits.
    /// "010-12345678" is reported because of its separator, while "01012345678" is reported only
    /// with a contact keyword within 20 characters.
    /// </summary>
    private static void CheckTelephoneRegex(DocumentInfo doc, DocumentParagraphInfo p, List<AuditIssue> issues, string text)
    {
        // 座机号误报控制：
        // 1. 带横线/空格的座机号视为明显固定电话，可审查。
        // 2. 纯连续 8-11 位数字默认视为图片映射 ID、内部编号或项目编号，不按联系方式处理。
        // 3. 只有明显联系方式语境下，连续数字才提示核查，避免“工期/工日/电话”等词后面的普通数字被误判。
        var telephonePattern = @"(?<![\d-])(0\d{2,3}[- ]?\d{7,8})(?!\d)";
        foreach (Match m in Regex.Matches(text, telephonePattern))
        {
            var matched = m.Value.Trim();
            bool hasSeparator = matched.Contains('-') || matched.Contains(' ');
            bool hasContactContext = HasContactKeywordContext(text, m.Index, m.Length);

            // 内部连续数字不报，即便它长度像座机号。
            if (IsInternalNumericToken(matched) && !hasContactContext)
                continue;

            if (ShouldSkipNumericRisk(text, m.Index, m.Length))
                continue;

            // 连续数字无明确电话语境，也不报；这样能避免内部输出数字被误报。
            if (!hasSeparator && !hasContactContext)
                continue;

            Add(issues, doc, "严重风险", p.IsInTable ? "表格" : p.AreaType, "固定电话风险", BuildParagraphLocation(p), text, matched, "暗标不得出现联系方式/身份信息", "正则检测", "请人工确认后删除或替换。");
        }
    }

    /// <summary>
    /// The window reaches 20 characters on each side of the match, clamped to the text bounds, and
    /// is searched case-insensitively for any of the fixed keywords.
    /// </summary>
    private static bool HasContactKeywordContext(string text, int index, int length)
    {
        int start = Math.Max(0, index - 20);
        int end = Math.Min(text.Length, index + length + 20);
        var context = text[start..end];
        string[] keywords = ["电话", "联系电话", "联系方式", "手机", "座机", "传真", "联系人", "咨询电话", "服务热线"];
        return keywords.Any(k => context.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any string of eight or more digits, optionally with a leading minus, counts as an internal
    /// number, so every unseparated landline match qualifies.
    /// </summary>
    private static bool IsInternalNumericToken(string text)
    {
        var t = (text ?? string.Empty).Trim();
        // 仅连续数字，且长度不是电话号码时，按内部编号/项目编号处理。
        return Regex.IsMatch(t, @"^-?\d{8,}$");
    }

    /// <summary>
    /// Skips blank text, source labels naming drawing, shape or object origins, texts that are only
    /// a long number, and texts that are only an image or object label followed by six or more
    /// digits.
    /// </summary>
    private static bool ShouldSkipPrivacyCheck(string text, string source)
    {
        var t = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(t)) return true;

        // 排除图片、形状、OLE 对象替代文本中的纯 ID。
        if (source.Contains("drawing", StringComparison.OrdinalIgnoreCase)
            || source.Contains("docPr", StringComparison.OrdinalIgnoreCase)
            || source.Contains("shape", StringComparison.OrdinalIgnoreCase)
            || source.Contains("object", StringComparison.OrdinalIgnoreCase)
            || source.Contains("image-id", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IsInternalNumericToken(t)) return true;

        // 常见图片 ID / object ID 表达式，例如“图片 + 数字”、“shape id=数字”。
        if (Regex.IsMatch(t, @"^(图片|图像|shapeId|objectId|drawing\s*id|id)[:：=\s-]*\d{6,}$", RegexOptions.IgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Checks in turn whether the whole trimmed paragraph is a bare number, whether the ±12
    /// character window around the match is a bare number, and whether that window holds an ID-like
    /// label followed by digits. Each test skips the match only when no contact keyword is nearby.
    /// </summary>
    private static bool ShouldSkipNumericRisk(string text, int index, int length)
    {
        var token = (text ?? string.Empty).Trim();
        if (IsInternalNumericToken(token) && !HasContactKeywordContext(text, index, length)) return true;

        // 纯数字前后有编号、坐标、图片ID等语境时，不按手机号/账号处理。
        int start = Math.Max(0, index - 12);
        int end = Math.Min(text.Length, index + length + 12);
        var context = text[start..end].Trim();
        if (Regex.IsMatch(context, @"^-?\d{8,}$") && !HasContactKeywordContext(text, index, length)) return true;
        if (Regex.IsMatch(context, @"(图片|图像|shape|object|drawing|docPr|编号|坐标|id)[:：=\s-]*\d{6,}", RegexOptions.IgnoreCase) && !HasContactKeywordContext(text, index, length)) return true;

        return false;
    }

    /// <summary>
    /// Reports each document property, hidden text and hyperlink separately, and comments and
    /// revisions once each. Image alt texts and color images are each collapsed into one numbered
    /// summary, and the color summary needs the "不得出现彩色图片" policy.
    /// </summary>
    private static void CheckPrivacy(DocumentInfo doc, AuditTemplate template, List<AuditIssue> issues)
    {
        foreach (var prop in doc.Properties) Add(issues, doc, "严重风险", "文档属性", prop.Key + "暴露", "docProps", prop.Value, prop.Value, "不得暴露文档作者/公司等属性", "docProps", "请清理文档属性。", true);
        if (doc.HasComments) Add(issues, doc, "严重风险", "批注修订", "存在批注", "comments.xml", string.Join("；", doc.CommentTexts.Take(3)), "存在批注", "不得存在批注", "comments.xml", "请删除批注。", true);
        if (doc.HasRevisions) Add(issues, doc, "严重风险", "批注修订", "存在修订记录", "document.xml", "修订痕迹", "存在修订记录", "不得存在修订记录", "修订检测", "请确认后清理修订记录。", true);
        foreach (var h in doc.HiddenTexts) Add(issues, doc, "中风险", "正文", "隐藏文本", "隐藏文本", h, h, "不得存在隐藏文本", "w:vanish", "请人工确认隐藏文本。");
        foreach (var u in doc.Hyperlinks) Add(issues, doc, "中风险", "正文", "超链接", "超链接", u, u, "暗标中建议避免超链接", "hyperlink", "请人工确认超链接。");

        if (doc.ImageAltTexts.Any())
        {
            string detail = string.Join("\r\n", doc.ImageAltTexts.Select((x, idx) => $"{idx + 1}. {x}"));
            Add(issues, doc, "中风险", "图片", "图片问题汇总", $"图片替代文本汇总，共 {doc.ImageAltTexts.Count} 项（点击展开查看）", detail, $"共 {doc.ImageAltTexts.Count} 处图片替代文本", "图片说明不得暴露身份", "drawing docPr", "图片问题已汇总；请展开查看明细，重点检查图片替代文本是否包含单位、人员、品牌等身份信息。");
        }

        // 图片颜色深度只来自图片像素/元数据，不按 Word 文本颜色判断。
        // 模板固定选项：不做要求 / 不得出现彩色图片；默认不做要求，避免误报。
        var imageColorPolicy = NormalizeImageColorPolicy(template.Risk.ImageColorPolicy);
        if (imageColorPolicy == "不得出现彩色图片" && doc.ColorImageDetails.Any())
        {
            string detail = string.Join("\r\n", doc.ColorImageDetails.Select((x, idx) => $"{idx + 1}. {x}"));
            Add(issues, doc, "中风险", "图片", "彩色图片风险", $"彩色图片汇总，共 {doc.ColorImageDetails.Count} 项（点击展开查看）", detail, "检测到彩色图片", "不得出现彩色图片（当前规则：不得出现彩色图片）", "图片像素检测", "当前图片颜色规则为“不得出现彩色图片”，请将图片处理为黑白图片或按招标文件要求调整。");
        }

        if (doc.HasEmbeddedObjects) Add(issues, doc, "中风险", "正文", "存在嵌入对象", "嵌入对象", "嵌入对象", "存在嵌入对象", "建议避免嵌入对象", "oleObject", "请人工确认嵌入对象是否合规。");
    }
    /// <summary>
    /// A blank expectation always matches. Both sides are normalized, then compared for equality,
    /// with looser substring tests for the 1.5-times, single and double presets: "1.5倍（自动）"
    /// normalizes to "1.5倍" and matches "1.5倍".
    /// </summary>
    private static bool LineSpacingEquals(string? actual, string expected)
    {
        if (string.IsNullOrWhiteSpace(expected)) return true;
        var a = NormalizeLineText(actual);
        var e = NormalizeLineText(expected);

        // 交付文件常见值：1.25、1.3、1.35、1.5、2（单位磅/twips）。
        // 现有审查模板兼容常见中文选项：无要求 / 1.0倍 / 1.5倍 / 2倍 / 单倍 / 自动。
        // 这里保持向后兼容：模板保存“1.25”时严格判断；其它旧选项仍按页面文案判断。
        if (a == e) return true;
        if (e == "1.5倍" && a.Contains("1.5")) return true;
        if ((e == "单倍" || e == "1.0倍") && (a.Contains("单倍") || a.Contains("1.0倍") || a == "1倍")) return true;
        if (e == "2倍" && a.Contains("2倍")) return true;
        return false;
    }

    private static string NormalizeLineText(string? value)
    {
        // Removes spaces and both full-width and ASCII "(自动)" markers so parser and template
        // spellings compare equal.
        return (value ?? string.Empty).Trim().Replace(" ", "").Replace("（自动）", string.Empty).Replace("(自动)", string.Empty);
    }
    /// <summary>
    /// Stamps the file name and path on every issue and cuts detected text longer than 2000
    /// characters to 2000 plus "..."; issues are marked auto-fixable only when the caller passes
    /// true.
    /// </summary>
    private static void Add(List<AuditIssue> issues, DocumentInfo doc, string level, string area, string type, string location, string text, string actual, string expected, string source, string suggestion, bool fix = false) => issues.Add(new AuditIssue { FileName = doc.FileName, FilePath = doc.FilePath, RiskLevel = level, AreaType = area, IssueType = type, Location = location, DetectedText = text.Length > 2000 ? text.Substring(0, 2000) + "..." : text, ActualValue = actual, ExpectedValue = expected, ReadSource = source, Suggestion = suggestion, CanAutoFix = fix });
    /// <summary>
    /// Selects how AddUnresolved and AddUnresolvedFormatSummaries treat unreadable properties; the
    /// active value is the static field near the top of the class.
    /// </summary>
    private enum ParagraphAuditMode { Strict, Recommended, Loose }
    /// <summary>
    /// One merged unresolved entry keyed by area, issue type and expected value; Locations holds
    /// one string per paragraph, in the order the checks reached them.
    /// </summary>
    private sealed class UnresolvedFormatIssue
    {
        public string AreaType { get; set; } = string.Empty;
        public string IssueType { get; set; } = string.Empty;
        public string ExpectedValue { get; set; } = string.Empty;
        public List<string> Locations { get; set; } = new();
    }
}
