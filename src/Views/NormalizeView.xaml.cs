/*
 * Runs batch normalization of Word documents against a chosen AuditTemplate. Files are added as
 * FileTaskItem rows, one at a time or from a folder, into an observable list that is bound to
 * FileGrid. Start builds NormalizeOptions from the checkboxes and hands each file to
 * NormalizeService on a worker thread. Each row's Status text records progress, the output path or
 * a failure. Importing and normalizing first await a license check. On failure, the check asks the
 * hosting MainWindow to navigate away.
 */
using DordeTix.Models;
using DordeTix.Services;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DordeTix.Views
{
    public partial class NormalizeView : UserControl
    {
        /// <summary>
        /// This collection is the grid's data source. Adding, clearing or removing items here
        /// updates the rows shown.
        /// </summary>
        private readonly ObservableCollection<FileTaskItem> _files = new ObservableCollection<FileTaskItem>();
        private readonly TemplateService _templateService = new TemplateService();
        private readonly FileImportService _fileImport = new FileImportService();
        private readonly NormalizeService _normalize = new NormalizeService();
        private readonly LicenseService _license = new LicenseService();
        private readonly LogService _log = new LogService();

        public NormalizeView()
        {
            InitializeComponent();
            TemplateCombo.ItemsSource = _templateService.LoadTemplates();
            // The first loaded template is preselected. If none load, Start returns without doing
            // anything, because the template check finds no selection.
            TemplateCombo.SelectedIndex = 0;
            FileGrid.DataContext = _files;
        }

        private async Task<bool> EnsureAuthorizedForAsync(string actionName)
        {
            var ok = await _license.EnsureAuthorizedAsync(actionName, true);
            if (!ok && Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateAfterLicenseRequired();
            }
            return ok;
        }

        private async void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导入待规范化文件"))
            {
                return;
            }

            var dlg = new OpenFileDialog { Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*", Multiselect = true };
            if (dlg.ShowDialog() == true)
            {
                // Each chosen path becomes its own task. Nothing removes duplicates, so choosing
                // the same file twice adds two rows.
                foreach (var f in dlg.FileNames) _files.Add(_fileImport.CreateTask(f));
            }
        }

        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导入待规范化文件夹"))
            {
                return;
            }

            var dlg = new Microsoft.Win32.OpenFolderDialog();
            dlg.Title = "选择包含 .docx 文件的文件夹";
            if (dlg.ShowDialog() == true)
            {
                foreach (var item in _fileImport.CreateTasksFromFolder(dlg.FolderName)) _files.Add(item);
            }
        }

        /// <summary>
        /// If a batch is running, clearing removes the rows, but the loop keeps working through its
        /// own snapshot.
        /// </summary>
        private void ClearFiles_Click(object sender, RoutedEventArgs e) => _files.Clear();

        private async void StartNormalize_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("一键规范化"))
            {
                return;
            }

            // The confirmation comes before the template check and before the button is disabled.
            // Declining therefore leaves everything as it was.
            if (NRevisions.IsChecked == true)
            {
                var confirm = MessageBox.Show("清理修订记录可能改变文档修订状态，是否继续？", "二次确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }

            // If no template is selected, the handler returns silently and nothing is disabled.
            if (TemplateCombo.SelectedItem is not AuditTemplate template) return;
            // IsChecked is nullable, so comparing with true turns unchecked and indeterminate
            // boxes into false.
            var options = new NormalizeOptions
            {
                NormalizeHeading1 = N1.IsChecked == true,
                NormalizeHeading2 = N2.IsChecked == true,
                NormalizeHeading3 = N3.IsChecked == true,
                NormalizeBody = NBody.IsChecked == true,
                NormalizeTable = NTable.IsChecked == true,
                NormalizePage = NPage.IsChecked == true,
                RemoveHeaderFooter = NHeaderFooter.IsChecked == true,
                RemovePageNumber = NPageNumber.IsChecked == true,
                RemoveComments = NComments.IsChecked == true,
                ClearDocumentProperties = NProps.IsChecked == true,
                ClearRevisions = NRevisions.IsChecked == true,
                FullBlack = NBlack.IsChecked == true
            };

            // Files are processed one at a time off the UI thread, from a snapshot of the list, so
            // the grid shows each status while the batch runs. Items marked "格式不支持" at import
            // are skipped. Already processed files are not excluded, so running again re-processes
            // them. The button stays off until the batch ends, so one batch runs at a time.
            if (sender is UIElement button) button.IsEnabled = false;
            foreach (var file in _files.Where(f => f.Status != "格式不支持").ToList())
            {
                try
                {
                    file.Status = "规范化中";
                    // The row is redrawn before the long call, so the "规范化中" status shows while
                    // the file is processed.
                    FileGrid.Items.Refresh();
                    // Await returns control to the UI thread here. The status updates and dialogs
                    // below therefore run on the UI thread.
                    var output = await Task.Run(() => _normalize.Normalize(file.FilePath, template, options));
                    file.Status = "已规范化：" + output;
                }
                catch (Exception ex)
                {
                    // A failure marks only this file and logs it with the exception. A dialog is
                    // shown, and the loop continues with the next file after the user closes it.
                    file.Status = "规范化失败";
                    _log.Error("规范化失败：" + file.FilePath, ex);
                    MessageBox.Show("处理失败：" + file.FileName + "\r\n请查看日志或联系客服。", "错误");
                }
            }
            // A final refresh shows the status of the last file processed.
            FileGrid.Items.Refresh();
            if (sender is UIElement started) started.IsEnabled = true;
        }
    }
}
