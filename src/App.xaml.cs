/*
 * On WPF startup, creates the app folders, logs a start message, loads auth config, initializes
 * the database, then seeds default templates and dictionaries.
 */
using System.Windows;
using DordeTix.Services;

namespace DordeTix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppFolders.EnsureAll();
            new LogService().Info("软件启动");
            new AuthConfigService().Load();
            new DatabaseService().Initialize();
            new TemplateService().EnsureDefaultTemplates();
            new DictionaryService().EnsureDefaultDictionaries();
        }
    }
}
