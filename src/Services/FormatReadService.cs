/*
 * Reads one Word paragraph into a DocumentParagraphInfo. It builds ordered lists of levels, each a
 * source label with a properties element, and takes each value from the first level that holds it.
 * For the paragraph, ReadParagraph chains the direct properties, the numbering level, the style
 * and its basedOn ancestors, the enclosing table's style chain and the document defaults. Each run
 * gets its own chain for fonts and run formatting. Find does every lookup, so the label it returns
 * becomes the value's source field, and the paragraph-wide font values are copied from the first
 * run that has text.
 */
using System.Globalization;
using DordeTix.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DordeTix.Services;

/// <summary>
/// Resolves a paragraph's formatting in Word's order: direct formatting, numbering level,
/// paragraph style and its basedOn chain, table style, document defaults. A value that none of
/// them gives stays unresolved (null or empty); Word's built-in defaults are never filled in, so
/// the audit can gather such values into its 建议项 summaries.
/// </summary>
public class FormatReadService
{
    /// <summary>
    /// Named Chinese font sizes in points. ToChineseFontSize compares the size with each entry
    /// within 0.01pt, and since all sizes differ, at most one name fits.
    /// </summary>
    private static readonly (string Name, double Pt)[] ChineseSizes =
    {
        ("小初", 36), ("一号", 26), ("小一", 24), ("二号", 22), ("小二", 18), ("三号", 16), ("小三", 15),
        ("四号", 14), ("小四", 12), ("五号", 10.5), ("小五", 9), ("六号", 7.5), ("小六", 6.5)
    };

    /// <summary>
    /// styles and numbering may be null; the levels they would supply are then empty and add
    /// nothing.
    /// </summary>
    public DocumentParagraphInfo ReadParagraph(Paragraph p, Styles? styles, NumberingDefinitionsPart? numbering, int index, bool isInTable)
    {
        // Without a direct style, the default paragraph style stands in. With neither, styleId is
        // null, the chain is empty, and StyleId and StyleName come out empty.
        var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value
            ?? styles?.Elements<Style>().FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)?.StyleId?.Value;
        // Nearest first: the paragraph's own style, then each basedOn ancestor, so StyleName below
        // names the paragraph's own style.
        var paragraphStyles = StyleChain(styles, styleId).ToList();
        // Only the nearest enclosing table's style is followed; outside a table this list is
        // empty.
        var tableStyles = StyleChain(styles, p.Ancestors<Table>().FirstOrDefault()?.GetFirstChild<TableProperties>()?.TableStyle?.Val?.Value).ToList();

        var info = new DocumentParagraphInfo
        {
            Index = index,
            IsInTable = isInTable,
            Text = string.Concat(p.Descendants<Text>().Select(t => t.Text)),
            StyleId = styleId ?? string.Empty,
            StyleName = paragraphStyles.FirstOrDefault()?.StyleName?.Val?.Value ?? string.Empty
        };

        // Numbering comes from the paragraph's own numPr, or else from the first style in the
        // chain that has one.
        var numPr = p.ParagraphProperties?.NumberingProperties
            ?? paragraphStyles.Select(s => s.StyleParagraphProperties?.NumberingProperties).FirstOrDefault(n => n is not null);
        // The list order is the precedence: the first level holding an element wins, so moving an
        // entry changes which value and source are reported.
        var chain = new List<(string Source, OpenXmlElement? Props)>
        {
            ("段落属性", p.ParagraphProperties),
            ("编号样式", NumberingLevelProperties(numPr, numbering))
        };
        chain.AddRange(paragraphStyles.Select(s => ("段落样式：" + StyleName(s), (OpenXmlElement?)s.StyleParagraphProperties)));
        chain.AddRange(tableStyles.Select(s => ("表格样式", (OpenXmlElement?)s.StyleParagraphProperties)));
        chain.Add(("文档默认", styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle));

        var (jc, _) = Find<Justification>(chain, j => j.Val is not null);
        // Values not listed here pass through as their raw text; with no Justification anywhere,
        // Alignment stays empty.
        info.Alignment = jc?.Val?.InnerText switch
        {
            null => string.Empty,
            "left" or "start" => "左对齐",
            "center" => "居中",
            "right" or "end" => "右对齐",
            "both" => "两端对齐",
            "distribute" => "分散对齐",
            var other => other
        };

        // LineSpacing and its source are set only when some level has a numeric Line; otherwise
        // both keep their defaults.
        var line = ResolveLineSpacing(chain);
        if (line.IsRecognized)
        {
            info.LineSpacing = LineSpacingLabel(line.Spacing!);
            info.LineSpacingSource = line.Source;
        }
        // Before and After are looked up separately and may come from different levels. Twips over
        // 20 give points, so Before 240 is 12pt, and a value found nowhere stays null.
        info.SpacingBeforePt = Twips(Find<SpacingBetweenLines>(chain, s => s.Before is not null).Element?.Before) / 20;
        info.SpacingAfterPt = Twips(Find<SpacingBetweenLines>(chain, s => s.After is not null).Element?.After) / 20;

        // The first level with any of the three attributes decides alone; a lower level's
        // FirstLineChars is not consulted once a higher level has FirstLine.
        var (ind, _) = Find<Indentation>(chain, i => i.FirstLineChars is not null || i.FirstLine is not null || i.Hanging is not null);
        if (ind?.FirstLineChars?.Value is int chars)
        {
            // FirstLineChars counts hundredths of a character, so 200 gives 2.0.
            info.FirstLineIndentChars = chars / 100.0;
            info.FirstLineIndentSource = "FirstLineChars";
        }
        else if (ind is not null)
        {
            // A hanging indent is stored as a negative first-line indent, so Hanging 360 gives
            // -360. With neither value parseable, the twips stay null.
            info.FirstLineIndentTwips = Twips(ind.FirstLine) ?? -Twips(ind.Hanging);
            info.FirstLineIndentSource = "FirstLineTwips";
        }

        // Numbering-level run properties format only the number itself, so runs take theirs from
        // the run, its character style, then the paragraph and table styles and the defaults.
        var styleRunChain = paragraphStyles.Select(s => ("段落样式：" + StyleName(s), (OpenXmlElement?)s.StyleRunProperties))
            .Concat(tableStyles.Select(s => ("表格样式", (OpenXmlElement?)s.StyleRunProperties)))
            .Append(("文档默认", styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle))
            .ToList();
        // Only a run's direct Text children are read; runs without text, such as page breaks, add
        // no entry.
        foreach (var r in p.Descendants<Run>())
        {
            var runText = string.Concat(r.Elements<Text>().Select(t => t.Text));
            if (runText.Length == 0) continue;
            // Each run's chain is its direct properties, then its character style and that style's
            // basedOn ancestors, then the shared paragraph, table and default levels.
            var runChain = new List<(string Source, OpenXmlElement? Props)> { ("Run属性", r.RunProperties) };
            runChain.AddRange(StyleChain(styles, r.RunProperties?.RunStyle?.Val?.Value).Select(s => ("字符样式：" + StyleName(s), (OpenXmlElement?)s.StyleRunProperties)));
            runChain.AddRange(styleRunChain);
            info.Runs.Add(ReadRun(runChain, info, runText));
        }

        // If no run holds text, the paragraph's font fields keep their defaults.
        var first = info.Runs.FirstOrDefault();
        if (first is not null)
        {
            info.FontName = first.FontName;
            info.FontSource = first.FontSource;
            info.FontSizePt = first.FontSizePt;
            info.FontSizeName = first.FontSizeName;
            info.FontSizeSource = first.FontSizeSource;
            info.Bold = first.Bold;
            info.Italic = first.Italic;
            info.Underline = first.Underline;
            info.Color = first.Color;
        }
        return info;
    }

    /// <summary>
    /// The names of the Chinese font sizes, as the template page lists them; other sizes are given
    /// in points, such as 13磅.
    /// </summary>
    public static string ToChineseFontSize(double pt)
    {
        // For example, 10.5 gives 五号, while 13 matches no entry and falls through to points.
        foreach (var (name, size) in ChineseSizes)
            if (Math.Abs(size - pt) < 0.01) return name;
        return $"{pt:0.#}磅";
    }

    private static RunFormatInfo ReadRun(List<(string Source, OpenXmlElement? Props)> chain, DocumentParagraphInfo paragraph, string runText)
    {
        // Each attribute is found independently, so font and size may come from different levels.
        var (fonts, fontSource) = Find<RunFonts>(chain, f => FontOf(f) is not null);
        var (size, sizeSource) = Find<FontSize>(chain, s => Twips(s.Val) is not null);
        // A Bold element counts even without Val, which then means bold; none anywhere leaves Bold
        // null rather than false. Italic works the same way, and Underline is on for any value
        // except none.
        var (bold, boldSource) = Find<Bold>(chain);
        var italic = Find<Italic>(chain).Element;
        var underline = Find<Underline>(chain).Element;
        var color = Find<Color>(chain, c => c.Val is not null).Element;
        // FontSize holds half-points: 21 gives 10.5pt, named 五号.
        var pt = Twips(size?.Val) / 2;
        return new RunFormatInfo
        {
            ParagraphIndex = paragraph.Index,
            ParagraphText = paragraph.Text,
            RunText = runText,
            FontName = fonts is null ? string.Empty : FontOf(fonts)!,
            FontSource = fontSource,
            FontSizePt = pt,
            FontSizeName = pt.HasValue ? ToChineseFontSize(pt.Value) : string.Empty,
            FontSizeSource = sizeSource,
            Bold = bold is null ? null : bold.Val?.Value ?? true,
            BoldSource = boldSource,
            Italic = italic is null ? null : italic.Val?.Value ?? true,
            Underline = underline is null ? null : underline.Val?.InnerText != "none",
            Color = color?.Val?.Value ?? string.Empty
        };
    }

    private static LineSpacingResolveResult ResolveLineSpacing(List<(string Source, OpenXmlElement? Props)> chain)
    {
        // The first level whose Line parses as a number supplies both the spacing element and its
        // source.
        var (spacing, source) = Find<SpacingBetweenLines>(chain, s => Twips(s.Line) is not null);
        return spacing is null ? new LineSpacingResolveResult() : new LineSpacingResolveResult { Source = source, Spacing = spacing };
    }

    /// <summary>
    /// The labels of the template page: auto 240 / 360 / 480 are 单倍 / 1.5倍 / 2倍 and other auto
    /// values their multiple; exact and atLeast give 固定值 / 最小值 in points.
    /// </summary>
    private static string LineSpacingLabel(SpacingBetweenLines spacing)
    {
        // Line is numeric here because ResolveLineSpacing returns only spacing whose Line parses.
        // exact and atLeast divide the twips by 20, so exact 400 gives 固定值20磅. Any other or
        // missing rule counts multiples of 240, so 300 gives 1.25倍.
        var line = Twips(spacing.Line)!.Value;
        return spacing.LineRule?.InnerText switch
        {
            "exact" => $"固定值{line / 20:0.#}磅",
            "atLeast" => $"最小值{line / 20:0.#}磅",
            _ => line switch { 240 => "单倍", 360 => "1.5倍", 480 => "2倍", _ => $"{line / 240:0.##}倍" }
        };
    }

    /// <summary>
    /// The first level of the chain that holds the element, and holds it with a value where
    /// hasValue says so.
    /// </summary>
    private static (T? Element, string Source) Find<T>(List<(string Source, OpenXmlElement? Props)> chain, Func<T, bool>? hasValue = null) where T : OpenXmlElement
    {
        // Levels with null properties are skipped; with no match the source is empty.
        foreach (var (source, props) in chain)
        {
            var element = props?.GetFirstChild<T>();
            if (element is not null && (hasValue is null || hasValue(element))) return (element, source);
        }
        return (null, string.Empty);
    }

    private static IEnumerable<Style> StyleChain(Styles? styles, string? styleId)
    {
        var seen = new HashSet<string>();
        // The seen set stops a basedOn cycle after one round, and an unknown id ends the chain.
        // The sequence is lazy and only runs when enumerated.
        while (styles is not null && styleId is not null && seen.Add(styleId))
        {
            var style = styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
            if (style is null) yield break;
            yield return style;
            styleId = style.BasedOn?.Val?.Value;
        }
    }

    private static OpenXmlElement? NumberingLevelProperties(NumberingProperties? numPr, NumberingDefinitionsPart? numbering)
    {
        var numId = numPr?.NumberingId?.Val?.Value;
        var root = numbering?.Numbering;
        // A numId of 0 turns numbering off and yields no level properties, as do a missing
        // numbering part or a missing id.
        if (numId is null or 0 || root is null) return null;
        // A missing ilvl means level 0. The num instance leads to its abstractNum, whose matching
        // level supplies its paragraph properties, or null if any link is absent.
        var level = numPr!.NumberingLevelReference?.Val?.Value ?? 0;
        var abstractId = root.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId)?.AbstractNumId?.Val?.Value;
        return root.Elements<AbstractNum>().FirstOrDefault(a => abstractId is not null && a.AbstractNumberId?.Value == abstractId)?
            .Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level)?.PreviousParagraphProperties;
    }

    private static string StyleName(Style style) => style.StyleName?.Val?.Value ?? style.StyleId?.Value ?? string.Empty;

    /// <summary>
    /// Only the east Asian, ASCII and high ANSI names are read, in that order. Blank ones are
    /// skipped, so a RunFonts without any of them does not end the search.
    /// </summary>
    private static string? FontOf(RunFonts fonts) => new[] { fonts.EastAsia?.Value, fonts.Ascii?.Value, fonts.HighAnsi?.Value }.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f));

    /// <summary>
    /// Parses with the invariant culture; null or non-numeric text gives null, which callers treat
    /// as not given. It is used for twips, half-points and other numeric attributes.
    /// </summary>
    private static double? Twips(StringValue? value) => double.TryParse(value?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
