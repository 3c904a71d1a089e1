/*
 * Produces a normalized copy of a Word document according to an audit template and a set of
 * switches. Normalize first copies the source twice, as a timestamped backup and as the output,
 * and then edits only the output package. Document-level clean-ups run first, in a fixed order.
 * Each top-level body paragraph is then classified through the format reader and the title
 * detector and restyled by its label, and paragraphs inside top-level tables get the table rule.
 * The original file is never opened for writing.
 */
using System.IO;
using System.Text;
using DordeTix.Models;

namespace DordeTix.Services;

public class NormalizeService
{
    /// <summary>
    /// Created per service instance: Normalize calls the reader and the detector once per top-level
    /// paragraph and the logger once at the end.
    /// </summary>
    private readonly TitleDetectService _titleDetect = new();
    private readonly FormatReadService _formatReader = new();
    private readonly LogService _log = new();

    public string Normalize(string filePath, AuditTemplate template, NormalizeOptions options)
    {
        // GetDirectoryName returns null for a root path, so the reports folder is used instead.
        var dir = Path.GetDirectoryName(filePath) ?? AppFolders.ReportsDir;
        var name = Path.GetFileNameWithoutExtension(filePath);
        // The backup name carries a timestamp down to the second, so repeated runs keep earlier
        // backups, while the output name is fixed and is overwritten each time.
        var backup = Path.Combine(dir, $"{name}_备份_{DateTime.Now:yyyyMMddHHmmss}.docx");
        var output = Path.Combine(dir, name + "_暗标规范化版.docx");
        File.Copy(filePath, backup, true);
        File.Copy(filePath, output, true);

        // All edits go to the output copy, which is opened for editing; the using declaration
        // disposes the package when the method returns.
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(output, true);
        var mainPart = doc.MainDocumentPart ?? throw new InvalidOperationException("无法读取 Word 主文档结构");
        var body = mainPart.Document.Body ?? throw new InvalidOperationException("文档正文为空");
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var numbering = mainPart.NumberingDefinitionsPart;

        // RemoveHeaderFooter runs before RemovePageNumbers, so when both are enabled the header
        // and footer parts are already gone and only the body is scanned for page fields.
        if (options.NormalizePage) ApplyPageRule(body, template.Page);
        if (options.RemoveHeaderFooter) RemoveHeaderFooter(mainPart);
        if (options.RemovePageNumber) RemovePageNumbers(mainPart);
        if (options.RemoveComments) RemoveComments(mainPart);
        if (options.ClearRevisions) ClearRevisions(mainPart);
        if (options.ClearDocumentProperties) ClearDocumentProperties(doc);
        int order = 0;
        // Elements yields only direct children of the body, so paragraphs inside tables are not
        // classified here and are left to the table pass below.
        foreach (var p in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
        {
            // The order counter is 1-based and counts only top-level paragraphs.
            var info = _formatReader.ReadParagraph(p, styles, numbering, ++order, false);
            info.AreaType = _titleDetect.Detect(info);
            if (info.AreaType == "一级标题" && options.NormalizeHeading1) ApplyTextRule(p, template.Heading1, options.FullBlack);
            else if (info.AreaType == "二级标题" && options.NormalizeHeading2) ApplyTextRule(p, template.Heading2, options.FullBlack);
            else if (info.AreaType == "三级标题" && options.NormalizeHeading3) ApplyTextRule(p, template.Heading3, options.FullBlack);
            else if ((info.AreaType == "正文" || info.AreaType == "多级编号正文") && options.NormalizeBody) ApplyTextRule(p, template.Body, options.FullBlack);
        }
        if (options.NormalizeTable)
        {
            foreach (var table in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>())
                foreach (var p in table.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()) ApplyTableRule(p, template.Table, options.FullBlack);
        }
        mainPart.Document.Save();
        _log.Info("规范化完成：" + output + "，备份：" + backup);
        return output;
    }

    private static void ApplyPageRule(DocumentFormat.OpenXml.Wordprocessing.Body body, PageRule rule)
    {
        // Only the last section properties that sit directly under the body are changed; section
        // breaks stored inside paragraphs keep their own page setup.
        var sectPr = body.Elements<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>().LastOrDefault();
        if (sectPr == null) { sectPr = new DocumentFormat.OpenXml.Wordprocessing.SectionProperties(); body.Append(sectPr); }
        var pageSize = sectPr.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.PageSize>();
        if (pageSize == null) { pageSize = new DocumentFormat.OpenXml.Wordprocessing.PageSize(); sectPr.Append(pageSize); }
        // The size is fixed no matter what the rule says: 11906 by 16838 twips is about 21.0 by
        // 29.7 cm at 567 twips per cm.
        pageSize.Width = 11906; pageSize.Height = 16838;
        var margin = sectPr.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.PageMargin>();
        if (margin == null) { margin = new DocumentFormat.OpenXml.Wordprocessing.PageMargin(); sectPr.Append(margin); }
        // Centimetres are converted at 567 twips per cm and rounded to the nearest twip, so 2.54
        // cm gives 1440.18, which rounds to 1440.
        margin.Top = (int)Math.Round(rule.MarginTopCm * 567);
        margin.Bottom = (int)Math.Round(rule.MarginBottomCm * 567);
        margin.Left = (uint)Math.Round(rule.MarginLeftCm * 567);
        margin.Right = (uint)Math.Round(rule.MarginRightCm * 567);
        // The header and footer distances change only when the rule gives them; otherwise the
        // existing values stay.
        if (rule.HeaderCm.HasValue) margin.Header = (uint)Math.Round(rule.HeaderCm.Value * 567);
        if (rule.FooterCm.HasValue) margin.Footer = (uint)Math.Round(rule.FooterCm.Value * 567);
    }

    private static int CmToTwips(double cm) => (int)Math.Round(cm * 567);


    private static void ApplyTextRule(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, TextFormatRule rule, bool fullBlack)
    {
        var ppr = p.ParagraphProperties ??= new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
        // Alignment is written only when the rule names one other than "无要求". Spacing and
        // indentation below are always written.
        if (!string.IsNullOrWhiteSpace(rule.Alignment) && rule.Alignment != "无要求") ppr.Justification = new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = ToJustification(rule.Alignment) };
        ppr.SpacingBetweenLines = CreateSpacing(rule.LineSpacing, rule.SpacingBeforePt, rule.SpacingAfterPt, "1.5倍");
        // This replaces the whole indentation element, so any left or hanging indent the paragraph
        // had is dropped. One character counts as 240 twips, so 2 characters give 480.
        ppr.Indentation = new DocumentFormat.OpenXml.Wordprocessing.Indentation { FirstLine = ((int)(rule.FirstLineIndentChars * 240)).ToString() };
        // Descendants also reaches runs nested in hyperlinks or other wrappers, not just the
        // paragraph's direct runs.
        foreach (var run in p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>())
            ApplyRunRule(run, rule.FontName, rule.FontSizePt, rule.Bold, rule.Italic, rule.Underline, fullBlack ? "000000" : rule.Color);
    }

    /// <summary>
    /// Unlike body text, table paragraphs keep their indentation, fall back to single spacing and
    /// always have bold, italic and underline turned off.
    /// </summary>
    private static void ApplyTableRule(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, TableFormatRule rule, bool fullBlack)
    {
        var ppr = p.ParagraphProperties ??= new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
        if (!string.IsNullOrWhiteSpace(rule.Alignment) && rule.Alignment != "无要求") ppr.Justification = new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = ToJustification(rule.Alignment) };
        ppr.SpacingBetweenLines = CreateSpacing(rule.LineSpacing, rule.SpacingBeforePt, rule.SpacingAfterPt, "单倍");
        foreach (var run in p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>()) ApplyRunRule(run, rule.FontName, rule.FontSizePt, false, false, false, fullBlack ? "000000" : rule.Color);
    }

    private static void ApplyRunRule(DocumentFormat.OpenXml.Wordprocessing.Run run, string font, double sizePt, bool bold, bool italic, bool underline, string color)
    {
        var rp = run.RunProperties ??= new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
        rp.RunFonts = new DocumentFormat.OpenXml.Wordprocessing.RunFonts { EastAsia = font, Ascii = font, HighAnsi = font };
        // Word stores sizes in half-points. The value is truncated rather than rounded, so 10.5 pt
        // gives 21 and 10.25 pt gives 20.
        rp.FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = ((int)(sizePt * 2)).ToString() };
        rp.FontSizeComplexScript = new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript { Val = ((int)(sizePt * 2)).ToString() };
        // A false flag removes the element, so the run inherits from its style; underline, by
        // contrast, is always written, either as single or as none.
        if (bold) rp.Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold(); else rp.Bold = null;
        if (italic) rp.Italic = new DocumentFormat.OpenXml.Wordprocessing.Italic(); else rp.Italic = null;
        rp.Underline = underline ? new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single } : new DocumentFormat.OpenXml.Wordprocessing.Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.None };
        rp.Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color };
    }

    private static DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines CreateSpacing(string lineSpacing, double beforePt, double afterPt, string fallback)
    {
        // Only the ends are trimmed and inner spaces removed, so "固定值 20 磅" becomes "固定值20磅"
        // before the prefix checks.
        var s = string.IsNullOrWhiteSpace(lineSpacing) ? fallback : lineSpacing.Trim().Replace(" ", "");
        // Before and after spacing is stored in twentieths of a point and truncated: 6 pt gives
        // 120.
        var spacing = new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = ((int)(beforePt * 20)).ToString(), After = ((int)(afterPt * 20)).ToString() };
        if (s.StartsWith("固定值", StringComparison.OrdinalIgnoreCase))
        {
            spacing.LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Exact;
            // An exact or at-least height is also in twentieths of a point, so "固定值28磅" extracts
            // 28 and gives 560.
            spacing.Line = ((int)(ExtractNumber(s) * 20)).ToString();
        }
        else if (s.StartsWith("最小值", StringComparison.OrdinalIgnoreCase))
        {
            spacing.LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.AtLeast;
            spacing.Line = ((int)(ExtractNumber(s) * 20)).ToString();
        }
        else
        {
            spacing.LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Auto;
            // In auto mode the line value is in 240ths of a line: 480 is double, 360 is one and a
            // half, 240 is single. Unrecognized text such as "3倍" uses the caller's fallback,
            // giving 360 for body text and 240 for tables.
            if (s.Contains("2倍")) spacing.Line = "480";
            else if (s.Contains("1.5")) spacing.Line = "360";
            else if (s.Contains("单倍")) spacing.Line = "240";
            else spacing.Line = fallback.Contains("单倍") ? "240" : "360";
        }
        return spacing;
    }

    private static double ExtractNumber(string text)
    {
        // All digits and dots are joined, so text with several numbers or dots, such as "1.5.2",
        // does not parse.
        string digits = new(text.Where(c => char.IsDigit(c) || c == '.').ToArray());
        // A failed parse, zero or a negative value yields 25.
        return double.TryParse(digits, out var v) && v > 0 ? v : 25;
    }

    private static DocumentFormat.OpenXml.Wordprocessing.JustificationValues ToJustification(string alignment) => alignment switch
    {
        "居中" => DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center,
        "右对齐" => DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right,
        "两端对齐" => DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Both,
        _ => DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Left
    };

    private static void RemoveHeaderFooter(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        // Descendants also covers section properties stored inside paragraphs, so every section
        // loses its references before the parts are deleted and no relationship id is left
        // dangling.
        foreach (var sect in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>())
        {
            sect.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.HeaderReference>();
            sect.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.FooterReference>();
        }
        // ToList takes a snapshot, because deleting parts while enumerating the live collection
        // would change it mid-loop.
        foreach (var h in main.HeaderParts.ToList()) main.DeletePart(h);
        foreach (var f in main.FooterParts.ToList()) main.DeletePart(f);
    }

    private static void RemovePageNumbers(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        // Page numbers usually live in the footers and headers, so their parts are scanned as well
        // as the body.
        foreach (var root in new DocumentFormat.OpenXml.OpenXmlPartRootElement[] { main.Document }.Concat(main.HeaderParts.Select(h => h.Header)).Concat(main.FooterParts.Select(f => f.Footer)))
        {
            var fields = root.Descendants<DocumentFormat.OpenXml.Wordprocessing.SimpleField>()
                .Where(f => (f.Instruction?.Value ?? "").Contains("PAGE", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var f in fields) f.Remove();
            // Complex fields are not removed: only their instruction text is emptied, and their
            // runs stay in place.
            foreach (var inst in root.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldCode>()
                .Where(i => (i.Text ?? "").Contains("PAGE", StringComparison.OrdinalIgnoreCase)).ToList()) inst.Text = string.Empty;
        }
    }

    private static void RemoveComments(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        // Removing the comments part alone would leave anchors in the body that point to missing
        // comments, so the range markers and references are stripped as well.
        if (main.WordprocessingCommentsPart != null) main.DeletePart(main.WordprocessingCommentsPart);
        foreach (var r in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.CommentRangeStart>().ToList()) r.Remove();
        foreach (var r in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.CommentRangeEnd>().ToList()) r.Remove();
        foreach (var r in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.CommentReference>().ToList()) r.Remove();
    }

    private static void ClearRevisions(DocumentFormat.OpenXml.Packaging.MainDocumentPart main)
    {
        // Deleted runs are dropped and inserted runs are unwrapped, which keeps the document's
        // current text; only the main document is processed, not headers or footers.
        foreach (var del in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.DeletedRun>().ToList()) del.Remove();
        foreach (var ins in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.InsertedRun>().ToList())
        {
            // Each child is cloned and placed before the wrapper before the wrapper is removed, so
            // the order of the inserted content is kept.
            foreach (var child in ins.ChildElements.ToList()) ins.InsertBeforeSelf(child.CloneNode(true));
            ins.Remove();
        }
        // Dropping the change records keeps the formatting that is currently applied.
        foreach (var change in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunPropertiesChange>().ToList()) change.Remove();
        foreach (var change in main.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.ParagraphPropertiesChange>().ToList()) change.Remove();
    }

    private static void ClearDocumentProperties(DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc)
    {
        // Core properties are set to empty strings, not removed.
        doc.PackageProperties.Creator = "";
        doc.PackageProperties.LastModifiedBy = "";
        doc.PackageProperties.Title = "";
        doc.PackageProperties.Subject = "";
        doc.PackageProperties.Keywords = "";
        doc.PackageProperties.Description = "";
        // The custom properties part is deleted as a whole.
        if (doc.CustomFilePropertiesPart != null) doc.DeletePart(doc.CustomFilePropertiesPart);
    }
}
