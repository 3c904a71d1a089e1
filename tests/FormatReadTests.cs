/*
 * Tests FormatReadService on in-memory paragraphs: which level each value comes from and the
 * source it reports, unresolved values, line-spacing labels, first-line indents and Chinese size
 * names. One test also parses a document that holds a malformed paragraph.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

public class FormatReadTests
{
    private static readonly FormatReadService Reader = new();

    [Fact]
    public void ValuesComeFromDirectFormattingBasedOnStyleAndDocDefaultsWithTheirSources()
    {
        var styles = new Styles(
            new DocDefaults(new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(new SpacingBetweenLines { Line = "480", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(new StyleName { Val = "基础样式" }, new StyleRunProperties(new FontSize { Val = "21" })) { Type = StyleValues.Paragraph, StyleId = "Base" },
            new Style(new StyleName { Val = "正文样式" }, new BasedOn { Val = "Base" }) { Type = StyleValues.Paragraph, StyleId = "Child" });
        // The run's own east Asian font outranks every style, so its source is Run属性.
        var p = TestApp.Para("正文", new ParagraphProperties(new ParagraphStyleId { Val = "Child" }), new RunProperties(new RunFonts { EastAsia = "仿宋" }));

        var info = Reader.ReadParagraph(p, styles, null, 3, false);

        Assert.Equal(("正文", 3, "Child", "正文样式"), (info.Text, info.Index, info.StyleId, info.StyleName));
        Assert.Equal(("仿宋", "Run属性"), (info.FontName, info.FontSource));
        // Size 21 half-points is 10.5pt, or 五号. It is found on Base through Child's basedOn and
        // reported under Base's name.
        Assert.Equal((10.5, "五号", "段落样式：基础样式"), (info.FontSizePt, info.FontSizeName, info.FontSizeSource));
        // Neither style sets spacing, so the defaults' auto 480 gives 2倍.
        Assert.Equal(("2倍", "文档默认"), (info.LineSpacing, info.LineSpacingSource));
        Assert.Equal("仿宋", Assert.Single(info.Runs).FontName);
    }

    [Fact]
    public void ValuesGivenNowhereStayUnresolved()
    {
        // With empty styles and no direct formatting, nothing resolves: strings stay empty and
        // nullable values stay null.
        var info = Reader.ReadParagraph(TestApp.Para("正文"), new Styles(), null, 1, false);

        Assert.Equal((string.Empty, string.Empty, string.Empty), (info.LineSpacing, info.Alignment, info.FontName));
        Assert.Null(info.FontSizePt);
        Assert.Null(info.Bold);
        Assert.Null(info.SpacingBeforePt);
    }

    [Theory]
    [InlineData("auto", "360", "1.5倍")]
    [InlineData("exact", "400", "固定值20磅")]
    [InlineData("atLeast", "500", "最小值25磅")]
    public void LineRulesGiveTheTemplateLabels(string rule, string line, string label)
    {
        // The rule string builds the enum value that the attribute would hold in a file.
        var spacing = new SpacingBetweenLines { Line = line, LineRule = new LineSpacingRuleValues(rule) };

        var info = Reader.ReadParagraph(TestApp.Para("正文", new ParagraphProperties(spacing)), null, null, 1, false);

        Assert.Equal((label, "段落属性"), (info.LineSpacing, info.LineSpacingSource));
    }

    [Fact]
    public void FirstLineCharsWinOverFirstLineTwips()
    {
        // FirstLineChars 200 is 2 characters and wins, leaving the twips null even though
        // FirstLine is set.
        var both = Reader.ReadParagraph(TestApp.Para("正文", new ParagraphProperties(new Indentation { FirstLineChars = 200, FirstLine = "240" })), null, null, 1, false);
        // Hanging 360 becomes a first-line indent of -360 twips.
        var hanging = Reader.ReadParagraph(TestApp.Para("正文", new ParagraphProperties(new Indentation { Hanging = "360" })), null, null, 1, false);

        Assert.Equal((2.0, null, "FirstLineChars"), (both.FirstLineIndentChars, both.FirstLineIndentTwips, both.FirstLineIndentSource));
        Assert.Equal((null, -360.0, "FirstLineTwips"), (hanging.FirstLineIndentChars, hanging.FirstLineIndentTwips, hanging.FirstLineIndentSource));
    }

    [Fact]
    public void FontSizesHaveTheirChineseNamesElsePoints()
    {
        Assert.Equal("小四", FormatReadService.ToChineseFontSize(12));
        Assert.Equal("13磅", FormatReadService.ToChineseFontSize(13));
    }

    [Fact]
    public void AParagraphThatFailsToReadKeepsItsNumberAndLaterParagraphsKeepTheirs()
    {
        TestApp.Start();
        var path = Path.Combine(TestApp.TempDir(), "坏段落.docx");
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                TestApp.Para("第一段"),
                new Paragraph("<w:p xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:pPr><w:ind w:firstLineChars=\"abc\"/></w:pPr><w:r><w:t>第二段</w:t></w:r></w:p>"),
                TestApp.Para("第三段：联系电话13812345678")));
        }

        var info = new OpenXmlParserService().Parse(path);
        var issues = new AuditEngineService().Audit(path, TestApp.DefaultTemplate(), new AuditOptions());

        // The failed paragraph is left out without renumbering, so the indices stay 1 and 3 rather
        // than shifting the third to 2.
        Assert.Equal([1, 3], info.Paragraphs.Select(p => p.Index));
        // The phone-number finding in the third paragraph still names 第 3 段 in its location.
        Assert.StartsWith("正文段落 第 3 段", Assert.Single(issues, i => i.IssueType == "手机号风险").Location);
    }
}
