/*
 * Sets the expected format for one text level: font, size in points with its name, emphasis,
 * color, line spacing, alignment, spacing before and after, and first-line indent. Four factory
 * methods build presets for three heading levels and body text. Each starts from the property
 * defaults and overrides only some of them.
 */
namespace DordeTix.Models;

public class TextFormatRule
{
    public string FontName { get; set; } = "宋体";
    public double FontSizePt { get; set; } = 12.0;
    public string FontSizeName { get; set; } = "小四";

    /// <summary>
    /// Bold is the required value; AllowBold and BoldPolicy are separate, and the presets set Bold
    /// and BoldPolicy but leave AllowBold false.
    /// </summary>
    public bool Bold { get; set; } = false;
    public bool Italic { get; set; } = false;
    public bool Underline { get; set; } = false;
    public string Color { get; set; } = "000000";

    public string LineSpacing { get; set; } = "1.5倍";
    public string Alignment { get; set; } = "两端对齐";

    public double SpacingBeforePt { get; set; } = 0;
    public double SpacingAfterPt { get; set; } = 0;

    /// <summary>
    /// The indent defaults to 2 characters while the policy defaults to "不做要求"; the heading presets
    /// set it to 0.
    /// </summary>
    public string FirstLineIndentPolicy { get; set; } = "不做要求";
    public double FirstLineIndentChars { get; set; } = 2;

    public bool AllowBold { get; set; } = false;
    public string BoldPolicy { get; set; } = "不做要求";
    public bool AllowItalic { get; set; } = false;
    public bool AllowUnderline { get; set; } = false;

    /// <summary>
    /// Heading 1 uses 黑体 at 14 pt named 四号, bold with "允许加粗", centered; line spacing keeps the 1.5倍
    /// default.
    /// </summary>
    public static TextFormatRule Heading1Default() => new()
    {
        FontName = "黑体",
        FontSizePt = 14,
        FontSizeName = "四号",
        Bold = true,
        BoldPolicy = "允许加粗",
        Alignment = "居中",
        FirstLineIndentPolicy = "不做要求",
        FirstLineIndentChars = 0
    };

    public static TextFormatRule Heading2Default() => new()
    {
        FontName = "宋体",
        FontSizePt = 12,
        FontSizeName = "小四",
        Bold = true,
        BoldPolicy = "允许加粗",
        Alignment = "左对齐",
        FirstLineIndentPolicy = "不做要求",
        FirstLineIndentChars = 0
    };

    /// <summary>
    /// Heading 3 differs from Heading 2 only in Bold false and BoldPolicy "不得加粗".
    /// </summary>
    public static TextFormatRule Heading3Default() => new()
    {
        FontName = "宋体",
        FontSizePt = 12,
        FontSizeName = "小四",
        Bold = false,
        BoldPolicy = "不得加粗",
        Alignment = "左对齐",
        FirstLineIndentPolicy = "不做要求",
        FirstLineIndentChars = 0
    };

    /// <summary>
    /// Most values here repeat the property defaults; the only change from a plain new
    /// TextFormatRule is BoldPolicy "不得加粗", and Bold stays false.
    /// </summary>
    public static TextFormatRule BodyDefault() => new()
    {
        FontName = "宋体",
        FontSizePt = 12,
        FontSizeName = "小四",
        LineSpacing = "1.5倍",
        BoldPolicy = "不得加粗",
        Alignment = "两端对齐",
        FirstLineIndentPolicy = "不做要求",
        FirstLineIndentChars = 2
    };
}
