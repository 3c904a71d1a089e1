/*
 * Holds the formatting read for one Word paragraph: its text, style, area type, font, emphasis,
 * color, alignment, line spacing, spacing before and after, and first-line indent, plus a list of
 * per-run records. Nullable numbers and booleans can stay null when no value is set. Font, size,
 * line spacing and indent each have a separate Source string kept beside the value.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace DordeTix.Models;

public class DocumentParagraphInfo
{
    public int Index { get; set; }
    public bool IsInTable { get; set; }
    public string Text { get; set; } = string.Empty;
    public string StyleId { get; set; } = string.Empty;
    public string StyleName { get; set; } = string.Empty;
    /// <summary>
    /// The area type starts as "正文" unless a caller assigns another.
    /// </summary>
    public string AreaType { get; set; } = "正文";

    public string FontName { get; set; } = string.Empty;
    public string FontSource { get; set; } = string.Empty;
    public double? FontSizePt { get; set; }
    public string FontSizeName { get; set; } = string.Empty;
    public string FontSizeSource { get; set; } = string.Empty;

    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string Color { get; set; } = string.Empty;

    public string Alignment { get; set; } = string.Empty;

    public string LineSpacing { get; set; } = string.Empty;
    public string LineSpacingSource { get; set; } = string.Empty;

    public double? SpacingBeforePt { get; set; }
    public double? SpacingAfterPt { get; set; }

    /// <summary>
    /// The first-line indent has two nullable forms, one in characters and one in twips, and either
    /// may be set without the other.
    /// </summary>
    public double? FirstLineIndentChars { get; set; }
    public double? FirstLineIndentTwips { get; set; }
    public string FirstLineIndentSource { get; set; } = string.Empty;

    public List<RunFormatInfo> Runs { get; set; } = new();
}
