/*
 * Records one text run's font, size, emphasis and color, and copies the index, area type and text
 * of its paragraph into each run record.
 */
namespace DordeTix.Models;

public class RunFormatInfo
{
    public int ParagraphIndex { get; set; }
    public string AreaType { get; set; } = string.Empty;
    public string ParagraphText { get; set; } = string.Empty;
    public string RunText { get; set; } = string.Empty;

    public string FontName { get; set; } = string.Empty;
    public string FontSource { get; set; } = string.Empty;
    public double? FontSizePt { get; set; }
    public string FontSizeName { get; set; } = string.Empty;
    public string FontSizeSource { get; set; } = string.Empty;

    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    /// <summary>
    /// Bold is the only emphasis with its own source string; bold, italic and underline stay null
    /// unless set.
    /// </summary>
    public string BoldSource { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}
