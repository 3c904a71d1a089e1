/*
 * Edits word lists for each dictionary type chosen in TypeCombo. DictionaryService supplies the
 * types and loads and saves each list. Add, delete and import only replace the list shown in
 * WordList. Nothing is stored until Save passes the shown items to SaveWords, so switching type
 * reloads from the service and drops unsaved edits. Each editing, file and save handler first
 * awaits a license check for its named action and returns if the check fails.
 */
using DordeTix.Models;
using DordeTix.Services;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DordeTix.Views
{
    public partial class DictionaryView : UserControl
    {
        private readonly DictionaryService _service = new DictionaryService();
        private readonly LicenseService _license = new LicenseService();

        public DictionaryView()
        {
            InitializeComponent();
            TypeCombo.ItemsSource = _service.Types;
            TypeCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Awaits the license check and returns its result so the caller can stop. On failure, the
        /// hosting MainWindow is asked to navigate through NavigateAfterLicenseRequired. If the
        /// view is not inside a MainWindow, only false is returned.
        /// </summary>
        private async Task<bool> EnsureAuthorizedForAsync(string actionName)
        {
            var ok = await _license.EnsureAuthorizedAsync(actionName, true);
            if (!ok && Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateAfterLicenseRequired();
            }
            return ok;
        }

        /// <summary>
        /// With nothing selected, "禁止词库" is used as the type for loading, exporting and saving.
        /// </summary>
        private string CurrentType => TypeCombo.SelectedItem?.ToString() ?? "禁止词库";

        private void LoadWords()
        {
            // Clearing ItemsSource first forces a rebind, even when the service returns the same
            // collection instance as before.
            WordList.ItemsSource = null;
            WordList.ItemsSource = _service.LoadWords(CurrentType);
        }

        private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadWords();

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("新增词库"))
            {
                return;
            }

            // A new list is built from the shown items and then assigned back, so the change is a
            // full replacement of ItemsSource. Blank input and words already in the list are
            // ignored, but the text box is cleared either way.
            var words = WordList.Items.Cast<string>().ToList();
            var w = WordBox.Text.Trim();
            if (w.Length > 0 && !words.Contains(w))
            {
                words.Add(w);
            }

            WordList.ItemsSource = words;
            WordBox.Text = string.Empty;
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("删除词库"))
            {
                return;
            }

            var words = WordList.Items.Cast<string>().ToList();
            // Remove drops only the first matching entry. With no selection the list is reassigned
            // unchanged.
            if (WordList.SelectedItem is string s) words.Remove(s);
            WordList.ItemsSource = words;
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导入词库"))
            {
                return;
            }

            var dlg = new OpenFileDialog { Filter = "文本文件 (*.txt)|*.txt" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Lines are trimmed, blank lines are dropped and duplicates keep their first
                    // position. For example, " a", "b", "" and "a" become a and b. The result
                    // replaces the shown list rather than merging into it. If reading fails, a
                    // message is shown and the list stays as it was.
                    var words = File.ReadAllLines(dlg.FileName).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                    WordList.ItemsSource = words;
                }
                catch (Exception ex) { MessageBox.Show("词库导入失败：\r\n" + ex.Message, "错误"); }
            }
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导出词库"))
            {
                return;
            }

            // The default file name is the current type plus ".txt". The exported content is what
            // is shown, including unsaved edits.
            var dlg = new SaveFileDialog { Filter = "文本文件 (*.txt)|*.txt", FileName = CurrentType + ".txt" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllLines(dlg.FileName, WordList.Items.Cast<string>());
                    MessageBox.Show("导出完成。", "提示");
                }
                catch (Exception ex) { MessageBox.Show("词库导出失败：\r\n" + ex.Message, "错误"); }
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("保存词库"))
            {
                return;
            }

            _service.SaveWords(CurrentType, WordList.Items.Cast<string>());
            MessageBox.Show("词库已保存。", "提示");
        }
    }
}
