using System.Text.RegularExpressions;
using DordeTix.Models;

namespace DordeTix.Services;

/// <summary>
/// Gives each paragraph its area: 一级标题, 二级标题, 三级标题, 多级编号正文 or 正文.
/// </summary>
public class TitleDetectService
{
    /// <summary>
    /// A heading is one line, so numbering only makes a heading of a paragraph up to this length.
    /// </summary>
    private const int MaxHeadingLength = 60;

    private static readonly string[] HeadingLabels = { "正文", "一级标题", "二级标题", "三级标题" };

    // heading 1, 标题 1, Heading1, or the bare 1 that Chinese Word writes as a style id.
    private static readonly Regex HeadingStyle = new(@"^(heading|标题)?([1-3])$", RegexOptions.IgnoreCase);

    // Item numbering inside body text: （1）, (1), 1）, ①, or four and more decimal levels.
    private static readonly Regex ItemNumbering = new(@"^(（\d+）|\(\d+\)|\d+）|[①-⑳]|\d+(\.\d+){3,})");

    // Two schemes: the Chinese one, 一、 or 第…章 / （一） / 1. or 1、, and the decimal one,
    // 1 / 1.1 / 1.1.1 followed by the heading text, for levels one to three.
    private static readonly Regex[] HeadingNumbering =
    {
        new(@"^([一二三四五六七八九十百]+、|第[一二三四五六七八九十百零\d]+章|\d+\s+[^\d\s.])"),
        new(@"^(（[一二三四五六七八九十百]+）|\d+\.\d+\s*[^\d\s.])"),
        new(@"^(\d+[.、]\s*[^\d\s.]|\d+\.\d+\.\d+\s*[^\d\s.])")
    };

    public string Detect(DocumentParagraphInfo p)
    {
        foreach (var style in new[] { p.StyleName, p.StyleId })
        {
            var m = HeadingStyle.Match((style ?? string.Empty).Replace(" ", string.Empty));
            if (m.Success) return HeadingLabels[int.Parse(m.Groups[2].Value)];
        }

        var text = (p.Text ?? string.Empty).Trim();
        if (ItemNumbering.IsMatch(text)) return "多级编号正文";
        if (text.Length > MaxHeadingLength) return "正文";
        for (int level = 0; level < HeadingNumbering.Length; level++)
            if (HeadingNumbering[level].IsMatch(text)) return HeadingLabels[level + 1];
        return "正文";
    }
}
