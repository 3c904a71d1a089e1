/*
 * Runs the whole audit on a generated tender with the default template and every check on, then
 * checks page-number detection on a hand-built document.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

public class AuditTests
{
    [Fact]
    public void AuditFindsEachIssueOfTheTenderAndNoneInACleanParagraph()
    {
        TestApp.Start();
        var path = TestApp.CreateTender(TestApp.TempDir());

        // A fresh AuditOptions has every check switched on.
        var issues = new AuditEngineService().Audit(path, TestApp.DefaultTemplate(), new AuditOptions());

        // A finding must match area, type and both values exactly, so changing an issue text
        // breaks these asserts.
        void Has(string area, string type, string actual, string expected) =>
            Assert.Contains(issues, i => i.AreaType == area && i.IssueType == type && i.ActualValue == actual && i.ExpectedValue == expected);
        Has("一级标题", "局部字体错误", "楷体", "黑体");
        Has("正文", "局部加粗错误", "加粗", "不得加粗（当前规则：不得加粗）");
        Has("正文", "行距错误", "固定值20磅", "1.5倍");
        Has("表格", "对齐方式错误", "两端对齐", "居中");
        Has("正文", "身份词风险", "示例信息服务有限公司", "暗标不得出现身份信息");
        Has("正文", "手机号风险", "13812345678", "暗标不得出现联系方式/身份信息");
        Has("正文", "邮箱风险", "zhang@example.com", "暗标不得出现联系方式/身份信息");
        Has("页眉", "存在页眉", "存在页眉", "不得存在页眉");
        Has("批注修订", "存在批注", "存在批注", "不得存在批注");
        Has("文档属性", "作者暴露", "张三", "不得暴露文档作者/公司等属性");
        Has("页面", "上边距错误", "3cm", "2.5cm");
        // The clean paragraph must yield no finding, either by its text or by its location.
        Assert.DoesNotContain(issues, i => i.DetectedText.Contains("本项目实施方案") || i.Location.Contains("本项目实施方案"));
        // None of these issue types may appear for this tender.
        Assert.DoesNotContain(issues, i => i.IssueType is "存在页码" or "纸张大小异常" or "下边距错误" or "页眉距顶端错误" or "页脚距底端错误");
    }

    [Fact]
    public void OnlyPageFieldsCountAsPageNumbers()
    {
        var path = Path.Combine(TestApp.TempDir(), "分页.docx");
        // The document has page breaks in three forms (a break run, PageBreakBefore and a rendered
        // page-break marker) but no field, and none of them may count as a page number.
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body(
                new Paragraph(new Run(new Text("第一部分")), new Run(new Break { Type = BreakValues.Page })),
                new Paragraph(new ParagraphProperties(new PageBreakBefore()), new Run(new LastRenderedPageBreak(), new Text("第二部分")))));
        }
        var parser = new OpenXmlParserService();
        Assert.False(parser.Parse(path).HasPageNumber);

        // Adding a footer part that holds a PAGE simple field, even with no section reference to
        // it, is enough to make HasPageNumber true.
        using (var doc = WordprocessingDocument.Open(path, true))
            doc.MainDocumentPart!.AddNewPart<FooterPart>().Footer = new Footer(new Paragraph(new SimpleField(new Run(new Text("1"))) { Instruction = " PAGE " }));
        Assert.True(parser.Parse(path).HasPageNumber);
    }
}
