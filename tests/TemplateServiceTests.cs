/*
 * Drives TemplateService through the template page's actions and checks names, ids and stored
 * values after each step. It also checks that importing a JSON file that is not a template throws
 * and adds nothing. Names and Load read the table again on every call, so each assertion sees what
 * was saved rather than the objects in memory.
 */
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

public class TemplateServiceTests
{
    /// <summary>
    /// The calls of the template page, in its order: add, save, save as, rename, delete, export,
    /// import, restore defaults.
    /// </summary>
    [Fact]
    public void TemplatePageActionsKeepTheTemplatesTable()
    {
        TestApp.Start();
        var service = new TemplateService();
        List<string> Names() => service.LoadTemplates().Select(t => t.TemplateName).ToList();
        AuditTemplate Load(string name) => service.LoadTemplates().Single(t => t.TemplateName == name);

        var current = Load("默认模板");
        var added = service.CreateTemplate("投标模板", current);
        service.SaveTemplate(added);
        // Saving assigns an id to a template that had none.
        Assert.NotEqual(0, added.Id);
        Assert.Equal(new[] { "默认模板", "投标模板" }, Names());

        added.Body.FontName = "仿宋";
        // A null header distance has to round-trip as null, not as a default number.
        added.Page.HeaderCm = null;
        service.SaveTemplate(added);
        var saved = Load("投标模板");
        Assert.Equal(("仿宋", (double?)null), (saved.Body.FontName, saved.Page.HeaderCm));
        // Saving the new template leaves the default's stored font unchanged.
        Assert.Equal("宋体", Load("默认模板").Body.FontName);

        var copy = service.CreateTemplate("投标模板_副本", saved);
        service.SaveTemplate(copy);
        Assert.Equal("仿宋", Load("投标模板_副本").Body.FontName);

        saved.TemplateName = "投标模板_改名";
        // Renaming saves in place: the id stays the same and only the name changes.
        service.SaveTemplate(saved);
        Assert.Equal(new[] { "默认模板", "投标模板_改名", "投标模板_副本" }, Names());
        Assert.Equal(saved.Id, Load("投标模板_改名").Id);

        service.DeleteTemplate(Load("投标模板_副本"));
        Assert.Equal(new[] { "默认模板", "投标模板_改名" }, Names());

        var file = Path.Combine(TestApp.TempDir(), "模板.json");
        service.ExportTemplate(saved, file);
        service.DeleteTemplate(saved);
        // Importing after the delete brings the template back under its exported name and with its
        // font.
        var imported = service.ImportTemplate(file);
        Assert.Equal(("投标模板_改名", "仿宋"), (Load("投标模板_改名").TemplateName, Load("投标模板_改名").Body.FontName));
        Assert.Equal(imported.Id, Load("投标模板_改名").Id);

        service.DeleteTemplate(Load("默认模板"));
        service.EnsureDefaultTemplates();
        // The second call must not add a second default; the restored default is listed after the
        // imported template.
        service.EnsureDefaultTemplates();
        Assert.Equal(new[] { "投标模板_改名", "默认模板" }, Names());
        // The restored default comes back with its built-in heading font.
        Assert.Equal("黑体", Load("默认模板").Heading1.FontName);
    }

    [Fact]
    public void ImportOfAFileThatIsNotATemplateFailsWithItsMessage()
    {
        TestApp.Start();
        var file = Path.Combine(TestApp.TempDir(), "词库.json");
        File.WriteAllText(file, "{\"words\": [\"招标人\"]}");

        // ThrowsAny accepts any exception type, so only the message prefix is pinned; the table
        // must still hold just the default.
        var ex = Assert.ThrowsAny<Exception>(() => new TemplateService().ImportTemplate(file));

        Assert.StartsWith("文件不是有效的规则模板", ex.Message);
        Assert.Equal(new[] { "默认模板" }, new TemplateService().LoadTemplates().Select(t => t.TemplateName));
    }
}
