/*
 * Reads a Word .docx file read-only and gathers its content and metadata into one DocumentInfo.
 * Parse first walks the body's top-level paragraphs, letting the format reader build each entry
 * and the title detector label it, then walks each table's paragraphs with the same running
 * counter. After that it runs a fixed list of extra readers, each wrapped by SafeRead so that one
 * failing step is logged and the rest still run. Those readers look at headers, footers, package
 * and custom properties, comments, tracked changes, hyperlinks, hidden runs, image alt text,
 * colour images and page-number fields, and two static helpers convert twips to centimetres.
 */
using System.IO;
using System.IO.Packaging;
using DordeTix.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DordeTix.Services;

public partial class OpenXmlParserService
{
    private readonly FormatReadService _format = new();
    private readonly TitleDetectService _titleDetect = new();
    private readonly LogService _log = new();

    /// <summary>
    /// Only a failure to open the file or a missing main part or body reaches the caller; paragraph
    /// and step failures are logged and skipped. The extra reads below run before the using scope
    /// closes the document.
    /// </summary>
    public DocumentInfo Parse(string filePath)
    {
        var info = new DocumentInfo { FilePath = filePath, FileName = Path.GetFileName(filePath) };
        using var doc = WordprocessingDocument.Open(filePath, false);
        var main = doc.MainDocumentPart ?? throw new InvalidOperationException("无法读取 Word 主文档结构");
        var body = main.Document.Body ?? throw new InvalidOperationException("文档正文为空");
        var styles = main.StyleDefinitionsPart?.Styles;
        var numbering = main.NumberingDefinitionsPart;

        int idx = 0;
        // Elements takes direct children only, so paragraphs inside tables are not seen here and
        // are handled by the table loop.
        foreach (var p in body.Elements<Paragraph>())
        {
            try
            {
                DocumentParagraphInfo item = _format.ReadParagraph(p, styles, numbering, ++idx, false);
                item.AreaType = _titleDetect.Detect(item);
                info.Paragraphs.Add(item);
            }
            catch (Exception ex)
            {
                // ++idx has already run as the argument, so a skipped paragraph keeps its own
                // number and later paragraphs keep their positions.
                _log.Warn($"段落解析跳过：第 {idx} 段。原因：{ex.Message}");
            }
        }

        // idx is not reset, so table paragraphs are numbered after every body paragraph: with 10
        // body paragraphs the first table paragraph gets 11, wherever the table sits in the
        // document.
        int tableIndex = 0;
        foreach (var t in body.Elements<Table>())
        {
            var table = new DocumentTableInfo { Index = ++tableIndex };
            // Descendants also reaches paragraphs of nested tables, which land in the outer
            // table's entry; title detection is not run and the area type is fixed.
            foreach (var p in t.Descendants<Paragraph>())
            {
                try
                {
                    var item = _format.ReadParagraph(p, styles, numbering, ++idx, true);
                    item.AreaType = "表格";
                    table.Paragraphs.Add(item);
                }
                catch (Exception ex)
                {
                    _log.Warn($"表格段落解析跳过：第 {idx} 段。原因：{ex.Message}");
                }
            }
            // A table is added even when all its paragraphs failed, so table indexes stay
            // consecutive.
            info.Tables.Add(table);
        }

        SafeRead("页面设置", () => ReadPageInfo(info, body));
        SafeRead("页眉页脚", () => ReadHeadersFooters(info, main));
        SafeRead("文档属性", () => ReadProperties(info, doc));
        SafeRead("批注", () => ReadComments(info, main));
        SafeRead("修订记录", () => ReadRevisions(info, main));
        SafeRead("超链接/隐藏文本/图片", () => ReadLinksAndHiddenAndImages(info, main));
        SafeRead("页码字段", () => info.HasPageNumber = DetectPageNumber(main));
        return info;
    }

    /// <summary>
    /// Anything the action wrote to info before throwing is kept.
    /// </summary>
    private void SafeRead(string step, Action action)
    {
        try { action(); }
        catch (Exception ex) { _log.Warn("解析步骤跳过：" + step + "。原因：" + ex.Message); }
    }

    /// <summary>
    /// Each header or footer part gives at most one trimmed entry; whitespace-only parts are
    /// dropped.
    /// </summary>
    private static void ReadHeadersFooters(DocumentInfo info, MainDocumentPart main)
    {
        foreach (var h in main.HeaderParts)
        {
            var text = h.Header?.InnerText?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text)) info.HeaderTexts.Add(text);
        }
        foreach (var f in main.FooterParts)
        {
            var text = f.Footer?.InnerText?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text)) info.FooterTexts.Add(text);
        }
    }

    private static void ReadProperties(DocumentInfo info, WordprocessingDocument doc)
    {
        var p = doc.PackageProperties;
        AddProp(info, "作者", p.Creator);
        AddProp(info, "最后修改人", p.LastModifiedBy);
        AddProp(info, "标题", p.Title);
        AddProp(info, "主题", p.Subject);
        AddProp(info, "关键词", p.Keywords);
        AddProp(info, "说明", p.Description);

        // The extended-properties text is stored as one concatenated string, and only when it
        // contains Company in any letter case.
        var extended = doc.ExtendedFilePropertiesPart?.Properties?.InnerText;
        if (!string.IsNullOrWhiteSpace(extended) && extended.Contains("Company", StringComparison.OrdinalIgnoreCase))
            AddProp(info, "扩展属性", extended);

        var custom = doc.CustomFilePropertiesPart?.Properties;
        if (custom is not null)
        {
            // Every custom property's text is passed under the same key.
            foreach (var child in custom.Elements())
            {
                var text = child.InnerText?.Trim();
                if (!string.IsNullOrWhiteSpace(text)) AddProp(info, "自定义属性", text);
            }
        }
    }

    private static void ReadComments(DocumentInfo info, MainDocumentPart main)
    {
        // A failure is left to SafeRead, which logs it.
        var comments = main.WordprocessingCommentsPart?.Comments;
        if (comments is null) return;
        foreach (var c in comments.Elements<Comment>())
        {
            var text = c.InnerText?.Trim();
            var author = c.Author?.Value;
            // Author and text are joined by the colon separator with blank parts left out, so an
            // author with no comment text yields just the author.
            var item = string.Join("：", new[] { author, text }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(item)) info.CommentTexts.Add(item);
        }
    }

    private static void ReadRevisions(DocumentInfo info, MainDocumentPart main)
    {
        var doc = main.Document;
        // Only the main document part is searched, so tracked changes that exist only in headers
        // or footers leave this false.
        info.HasRevisions = doc.Descendants<InsertedRun>().Any()
            || doc.Descendants<DeletedRun>().Any()
            || doc.Descendants<RunPropertiesChange>().Any()
            || doc.Descendants<ParagraphPropertiesChange>().Any();
    }

    private static void ReadLinksAndHiddenAndImages(DocumentInfo info, MainDocumentPart main)
    {
        foreach (var hyperlink in main.Document.Descendants<Hyperlink>())
        {
            var txt = hyperlink.InnerText?.Trim();
            if (!string.IsNullOrWhiteSpace(txt)) info.Hyperlinks.Add(txt);
        }
        foreach (var r in main.Document.Descendants<Run>())
        {
            // A run counts as hidden when its properties hold a vanish element at all.
            if (r.RunProperties?.Vanish is not null)
            {
                var txt = r.InnerText?.Trim();
                if (!string.IsNullOrWhiteSpace(txt)) info.HiddenTexts.Add(txt);
            }
        }

        foreach (var docProp in main.Document.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>())
        {
            // The first non-null of description, title and name is used.
            var alt = docProp.Description?.Value ?? docProp.Title?.Value ?? docProp.Name?.Value ?? string.Empty;
            var text = alt.Trim();
            if (!string.IsNullOrWhiteSpace(text) && !info.ImageAltTexts.Contains(text)) info.ImageAltTexts.Add(text);
            // The check follows the add, so the list stops at 200 distinct entries.
            if (info.ImageAltTexts.Count >= 200) break;
        }

        ReadColorImages(info, main);

        try
        {
            // A case-insensitive substring search of the serialized XML; any failure reports no
            // embedded objects.
            var xml = main.Document.InnerXml ?? string.Empty;
            info.HasEmbeddedObjects = xml.Contains("oleObject", StringComparison.OrdinalIgnoreCase);
        }
        catch { info.HasEmbeddedObjects = false; }
    }

    private static void ReadColorImages(DocumentInfo info, MainDocumentPart main)
    {
        // Take stops the lazy enumeration after 200 parts.
        var images = GetAllImageParts(main).Take(200);
        int index = 1;
        foreach (var part in images)
        {
            try
            {
                if (IsLikelyColorImage(part))
                    info.ColorImageDetails.Add($"图片{index}：{part.Uri?.ToString() ?? $"图片{index}"} 检测到彩色像素");
            }
            catch { }
            // index advances even after a failed decode, so numbers follow enumeration order; the
            // loop ends once 100 colour images are listed.
            index++;
            if (info.ColorImageDetails.Count >= 100) break;
        }
    }

    /// <summary>
    /// Yields body images, then each header's, then each footer's, lazily.
    /// </summary>
    private static IEnumerable<ImagePart> GetAllImageParts(MainDocumentPart main)
    {
        foreach (var p in main.ImageParts) yield return p;
        foreach (var h in main.HeaderParts)
            foreach (var p in h.ImageParts) yield return p;
        foreach (var f in main.FooterParts)
            foreach (var p in f.ImageParts) yield return p;
    }

    private static bool IsLikelyColorImage(ImagePart part)
    {
        // OnLoad makes EndInit read the whole stream before the using disposes it at method end.
        using var s = part.GetStream(FileMode.Open, FileAccess.Read);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Decoding at 320 pixels wide keeps the pixel buffer small; with only the width set, the
        // height follows the aspect ratio.
        bitmap.DecodePixelWidth = 320;
        bitmap.StreamSource = s;
        bitmap.EndInit();
        bitmap.Freeze();
        // Converting to Bgra32 fixes four bytes per pixel in B, G, R, A order, which the stride
        // and offsets below assume.
        var fc = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight;
        if (w <= 0 || h <= 0) return false;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        fc.CopyPixels(pixels, stride, 0);
        // The steps give about 80 samples per axis: a 320x240 image uses steps 4 and 3, up to 6400
        // samples, while sides under 160 pixels use step 1.
        int sampleX = Math.Max(1, w / 80);
        int sampleY = Math.Max(1, h / 80);
        int sampled = 0, colored = 0;
        for (int y = 0; y < h; y += sampleY)
            for (int x = 0; x < w; x += sampleX)
            {
                int offset = y * stride + x * 4;
                byte b = pixels[offset], g = pixels[offset + 1], r = pixels[offset + 2], a = pixels[offset + 3];
                // Nearly transparent pixels are skipped and not counted as sampled.
                if (a < 32) continue;
                byte max = Math.Max(r, Math.Max(g, b));
                byte min = Math.Min(r, Math.Min(g, b));
                sampled++;
                // A pixel is coloured when its channels differ by more than 28 and the brightest
                // exceeds 50, so greys and very dark tints don't count.
                if (max - min > 28 && max > 50) colored++;
            }
        if (sampled == 0) return false;
        // Both 8 coloured samples and 3% are required: 6400 samples need 192, while 100 samples
        // still need 8.
        return colored >= Math.Max(8, sampled * 0.03);
    }

    private static bool DetectPageNumber(MainDocumentPart main)
    {
        static bool HasPageField(OpenXmlPart part)
        {
            try
            {
                // A part without a root element throws here and is reported as having no page
                // field.
                var root = part.RootElement!;
                // Only field instructions (w:fldSimple w:instr, w:instrText) are tested for PAGE,
                // which NUMPAGES holds too, and only the text for 第 … 页; element and attribute
                // names such as w:type="page" or w:lastRenderedPageBreak are not looked at.
                var fields = string.Join(" ", root.Descendants<SimpleField>().Select(f => f.Instruction?.Value).Concat(root.Descendants<FieldCode>().Select(c => c.Text)));
                // The two text checks are independent, so they may match in different places of
                // the part.
                var text = root.InnerText;
                return fields.Contains("PAGE", StringComparison.OrdinalIgnoreCase)
                    || fields.Contains("NUMPAGES", StringComparison.OrdinalIgnoreCase)
                    || (text.Contains("第 ", StringComparison.OrdinalIgnoreCase) && text.Contains("页", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        // The main part is checked first, then headers, then footers, stopping at the first match.
        if (HasPageField(main)) return true;
        if (main.HeaderParts.Any(HasPageField)) return true;
        if (main.FooterParts.Any(HasPageField)) return true;
        return false;
    }

    private static void AddProp(DocumentInfo info, string key, string value)
    {
        // Blank values are ignored and stored values are trimmed.
        if (!string.IsNullOrWhiteSpace(value)) info.Properties[key] = value.Trim();
    }

    /// <summary>
    /// Divides by 567 twips per centimetre and rounds to two places: 1134 gives 2.0 and 1000 gives
    /// 1.76.
    /// </summary>
    public static double? TwipsToCm(long? twips) => twips.HasValue ? Math.Round(twips.Value / 567.0, 2) : null;
    /// <summary>
    /// A null or non-numeric string gives null instead of throwing.
    /// </summary>
    public static double? TwipsToCm(string? twips) => long.TryParse(twips, out var v) ? TwipsToCm(v) : null;
}
