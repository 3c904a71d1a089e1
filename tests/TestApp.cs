using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DordeTix.Models;
using DordeTix.Services;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordeTix.Tests;

/// <summary>
/// The tests share AppFolders.BaseDir, the test output folder, so they run one at a time; the
/// licence cache goes under a fresh XDG_CONFIG_HOME.
/// </summary>
internal static class TestApp
{
    [ModuleInitializer]
    internal static void IsolateUserData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dordetix-config-").FullName);

    /// <summary>
    /// Clears what an earlier start left in BaseDir, then runs App.OnStartup's calls in its order.
    /// </summary>
    public static void Start()
    {
        SqliteConnection.ClearAllPools();
        foreach (var dir in new[] { AppFolders.RulesDir, AppFolders.DictionariesDir, AppFolders.ReportsDir, AppFolders.LogsDir, AppFolders.DatabaseDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.Delete(AppFolders.AuthConfigPath);

        AppFolders.EnsureAll();
        new LogService().Info("软件启动");
        new AuthConfigService().Load();
        new DatabaseService().Initialize();
        new TemplateService().EnsureDefaultTemplates();
        new DictionaryService().EnsureDefaultDictionaries();
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("dordetix-").FullName;

    public static Paragraph Para(string text, ParagraphProperties? pPr = null, RunProperties? rPr = null) =>
        new(pPr ?? new ParagraphProperties(), new Run(rPr ?? new RunProperties(), new Text(text)));

    /// <summary>
    /// A tender document with one of each thing the audit looks for: a heading in the wrong font,
    /// a bold body run, a body paragraph at 固定值20磅, a table, a company name, a mobile number and
    /// an e-mail address, a header, a comment, an author and a top margin of 3cm; and one clean
    /// body paragraph.
    /// </summary>
    public static string CreateTender(string dir)
    {
        var path = Path.Combine(dir, "投标文件.docx");
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { EastAsia = "宋体" }, new FontSize { Val = "24" }))),
            new Style(new StyleName { Val = "Normal" }, new StyleParagraphProperties(
                new SpacingBetweenLines { Line = "360", LineRule = LineSpacingRuleValues.Auto },
                new Justification { Val = JustificationValues.Both })) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            new Style(new StyleName { Val = "heading 1" }, new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new Justification { Val = JustificationValues.Center }),
                new StyleRunProperties(new Bold(), new FontSize { Val = "28" })) { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        var header = main.AddNewPart<HeaderPart>();
        header.Header = new Header(Para("某单位投标文件"));
        main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(
            new Comment(Para("请核对")) { Id = "0", Author = "审阅人" });
        doc.PackageProperties.Creator = "张三";

        main.Document = new Document(new Body(
            Para("一、项目概述", new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new RunProperties(new RunFonts { EastAsia = "楷体" })),
            Para("本项目实施方案如下所述。"),
            new Paragraph(new Run(new Text("我方承诺")), new Run(new RunProperties(new Bold()), new Text("按期完成")), new Run(new Text("全部工作。"))),
            Para("施工组织设计详见下表。", new ParagraphProperties(new SpacingBetweenLines { Line = "400", LineRule = LineSpacingRuleValues.Exact })),
            new Table(new TableRow(new TableCell(Para("设备清单")))),
            Para("本文件由示例信息服务有限公司编制。"),
            Para("手机13812345678，邮件 zhang@example.com"),
            new SectionProperties(
                new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) },
                new PageSize { Width = 11906, Height = 16838 },
                new PageMargin { Top = 1701, Bottom = 1418, Left = 1418, Right = 1418, Header = 851, Footer = 992 })));
        return path;
    }

    public static AuditTemplate DefaultTemplate() => new TemplateService().LoadTemplates().Single(t => t.TemplateName == "默认模板");
}
