/*
 * Checks how TitleDetectService gives a paragraph its content area from style name, style id or
 * leading numbering. Heading styles and patterns such as 一、, 第…章, （二） and 1 / 1.2 / 1.2.3 map to
 * heading levels, while deeper or bracketed numbering maps to numbered body text. Plain text maps
 * to body.
 */
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

public class TitleDetectTests
{
    [Theory]
    [InlineData("heading 1", "", "总体方案", "一级标题")]
    [InlineData("标题2", "", "质量目标", "二级标题")]
    [InlineData("", "3", "材料管理", "三级标题")]
    [InlineData("Normal", "", "一、工程概况", "一级标题")]
    [InlineData("Normal", "", "第三章 施工部署", "一级标题")]
    [InlineData("Normal", "", "（二）施工准备", "二级标题")]
    [InlineData("Normal", "", "3. 测量放线", "三级标题")]
    [InlineData("Normal", "", "1 工程概况", "一级标题")]
    [InlineData("Normal", "", "1.2 编制依据", "二级标题")]
    [InlineData("Normal", "", "1.2.3 技术规范", "三级标题")]
    [InlineData("Normal", "", "1.2.3.4 钢筋应按设计要求绑扎", "多级编号正文")]
    [InlineData("Normal", "", "（1）基坑开挖前应完成降水", "多级编号正文")]
    [InlineData("Normal", "", "(2)模板支设牢固", "多级编号正文")]
    [InlineData("Normal", "", "3）混凝土浇筑连续进行", "多级编号正文")]
    [InlineData("Normal", "", "①钢筋进场复验", "多级编号正文")]
    [InlineData("Normal", "", "本工程位于城区东侧。", "正文")]
    public void EachParagraphGetsItsArea(string styleName, string styleId, string text, string area)
    {
        var p = new DocumentParagraphInfo { StyleName = styleName, StyleId = styleId, Text = text };
        Assert.Equal(area, new TitleDetectService().Detect(p));
    }

    [Fact]
    public void ALongParagraphStartingWithChineseNumberingStaysBody()
    {
        // The text is 72 characters long and starts like a level-one heading, so only its length
        // can keep it as body text.
        var p = new DocumentParagraphInfo { Text = "一、" + new string('施', 70) };
        Assert.Equal("正文", new TitleDetectService().Detect(p));
    }
}
