/*
 * Sets the expected format for table text: 宋体 at 12 pt named 小四, "单倍" line spacing, "居中"
 * alignment, no spacing before or after, color 000000, and bold, italic and underline not allowed.
 */
namespace DordeTix.Models;

public class TableFormatRule
{
    public string FontName { get; set; } = "宋体";
    public double FontSizePt { get; set; } = 12.0;
    public string FontSizeName { get; set; } = "小四";

    public string LineSpacing { get; set; } = "单倍";
    public string Alignment { get; set; } = "居中";
    public double SpacingBeforePt { get; set; } = 0;
    public double SpacingAfterPt { get; set; } = 0;

    public bool AllowBold { get; set; } = false;
    /// <summary>
    /// BoldPolicy keeps its own "不做要求" default, separate from AllowBold.
    /// </summary>
    public string BoldPolicy { get; set; } = "不做要求";
    public bool AllowItalic { get; set; } = false;
    public bool AllowUnderline { get; set; } = false;
    public string Color { get; set; } = "000000";
}
