/*
 * Reports the result of resolving line spacing: a source label, detail text, and the spacing
 * element if one was found.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace DordeTix.Models;

public class LineSpacingResolveResult
{
    public string Source { get; set; } = "未识别";
    public string Detail { get; set; } = string.Empty;
    public SpacingBetweenLines? Spacing { get; set; }

    /// <summary>
    /// Recognized depends only on Spacing; Source keeps "未识别" unless changed.
    /// </summary>
    public bool IsRecognized => Spacing is not null;
}
