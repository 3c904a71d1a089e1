/*
 * Runs the audit screen: the user queues Word files, audits them one at a time against a chosen
 * template, and then exports or opens the findings. Imported files sit in an observable list bound
 * to the file grid. Each run fills a second observable list of issues, bound to the issue grid,
 * and the statistics, the Word and Excel exports and the annotated export all read from it.
 * Imports, audits and exports first pass a license check through EnsureAuthorizedForAsync. The
 * _isAuditing flag and SetAuditRunning block imports, clears and exports while a run is in
 * progress, and UpdateAuditProgress pushes each stage of each file to a progress card.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Views
{
    public partial class AuditView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Files queued for audit, bound to FileGrid; a run changes Status and the risk counts on
        /// the items themselves, so the grid is refreshed by hand after each change.
        /// </summary>
        private readonly ObservableCollection<FileTaskItem> _files = new();
        /// <summary>
        /// All issues from the most recent run, across every audited file; it is cleared at the
        /// start of each run and by ClearFiles_Click, and it feeds RefreshStats and all three
        /// exports.
        /// </summary>
        private readonly ObservableCollection<AuditIssue> _issues = new();
        private readonly TemplateService _templateService = new();
        private readonly FileImportService _fileImport = new();
        private readonly AuditEngineService _audit = new();
        private readonly ReportExportService _report = new();
        /// <summary>
        /// True only between SetAuditRunning(true) and SetAuditRunning(false) in StartAudit_Click;
        /// handlers that change the file list return early while it is set, because the async
        /// handlers can run again on the UI thread during the run's awaits.
        /// </summary>
        private bool _isAuditing;
        /// <summary>
        /// Path of the first annotated .docx from the latest ExportAnnotated_Click, where empty
        /// means there is nothing to open; it is reset whenever the issues are cleared, so the Open
        /// button cannot point at an earlier run's output.
        /// </summary>
        private string _lastAnnotatedDocxPath = string.Empty;
        private readonly LicenseService _license = new();
        private readonly LogService _log = new();
        /// <summary>
        /// Times one whole run across all files; it is restarted per run and stopped on completion
        /// or failure, and its Elapsed value goes into every progress update.
        /// </summary>
        private readonly Stopwatch _auditStopwatch = new();

        public AuditView()
        {
            InitializeComponent();
            TemplateCombo.ItemsSource = _templateService.LoadTemplates();
            // Preselects the first template so a run can start without the user picking one.
            TemplateCombo.SelectedIndex = 0;
            FileGrid.DataContext = _files;
            IssueGrid.DataContext = _issues;
            // The card starts hidden; the first progress update that uses the default showCard of
            // true makes it visible.
            UpdateAuditProgress(new AuditProgressInfo { Percent = 0, Stage = "等待审查" }, showCard: false);
            UpdateOperationStatus("等待审查");
            UpdateOpenAnnotatedButtonState();
        }

        /// <summary>
        /// Wraps the license check for a named action; on failure, if the hosting window is the
        /// main window, that window is asked to navigate to the license flow, and the caller still
        /// receives false and must abort.
        /// </summary>
        private async Task<bool> EnsureAuthorizedForAsync(string actionName)
        {
            var ok = await _license.EnsureAuthorizedAsync(actionName, true);

            if (!ok && System.Windows.Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateAfterLicenseRequired();
            }

            return ok;
        }

        /// <summary>
        /// Adds every picked file as a task through the import service, including files chosen
        /// under the all-files filter; nothing here skips a path already in the list, and the
        /// status message reports the total in the list rather than the number just added.
        /// </summary>
        private async void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_isAuditing)
            {
                return;
            }

            if (!await EnsureAuthorizedForAsync("导入招标/投标文件"))
            {
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                Multiselect = true
            };

            if (dlg.ShowDialog() == true)
            {
                foreach (var file in dlg.FileNames)
                {
                    _files.Add(_fileImport.CreateTask(file));
                }

                UpdateOperationStatus($"已添加 {_files.Count} 个文件");
            }
        }

        /// <summary>
        /// Same guards as AddFiles_Click; the import service decides which files in the chosen
        /// folder become tasks.
        /// </summary>
        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_isAuditing)
            {
                return;
            }

            if (!await EnsureAuthorizedForAsync("导入文件夹"))
            {
                return;
            }

            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "选择包含 .docx 文件的文件夹"
            };

            if (dlg.ShowDialog() == true)
            {
                foreach (var item in _fileImport.CreateTasksFromFolder(dlg.FolderName))
                {
                    _files.Add(item);
                }

                UpdateOperationStatus($"已添加 {_files.Count} 个文件");
            }
        }

        /// <summary>
        /// Returns the screen to its initial state: it empties both lists, forgets the annotated
        /// path, zeroes the totals and hides the card. It is ignored during a run because the
        /// running audit keeps adding to the issue list.
        /// </summary>
        private void ClearFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_isAuditing)
            {
                return;
            }

            _files.Clear();
            _issues.Clear();
            _lastAnnotatedDocxPath = string.Empty;
            UpdateOpenAnnotatedButtonState();
            RefreshStats();
            UpdateAuditProgress(new AuditProgressInfo { Percent = 0, Stage = "等待审查" }, showCard: false);
            UpdateOperationStatus("列表已清空");
        }

        private async void StartAudit_Click(object sender, RoutedEventArgs e)
        {
            if (_isAuditing)
            {
                return;
            }

            if (!await EnsureAuthorizedForAsync("开始暗标审查"))
            {
                return;
            }

            if (TemplateCombo.SelectedItem is not AuditTemplate template)
            {
                MessageBox.Show("请先选择审查模板。", "提示");
                return;
            }

            // Files the import marked as unsupported are skipped, and ToList takes a fixed
            // snapshot, so the loop is unaffected by later changes to the observable list.
            var auditFiles = _files
                .Where(f => f.Status != "格式不支持")
                .ToList();

            if (auditFiles.Count == 0)
            {
                MessageBox.Show("请先添加需要审查的 Word 文件。", "提示");
                return;
            }

            // Options are read once before the run, and SetAuditRunning then disables the
            // checkboxes, so they stay in step with what the engine receives.
            var options = BuildAuditOptionsFromUi();

            // Earlier results and the annotated path are cleared first, so the exports and the
            // Open button reflect only this run.
            _issues.Clear();
            _lastAnnotatedDocxPath = string.Empty;
            UpdateOpenAnnotatedButtonState();
            RefreshStats();
            IssueGrid.Items.Refresh();

            SetAuditRunning(true);
            _auditStopwatch.Restart();
            UpdateAuditProgress(new AuditProgressInfo
            {
                Percent = 0,
                Stage = "准备审查",
                CurrentIndex = 0,
                TotalCount = auditFiles.Count,
                Elapsed = _auditStopwatch.Elapsed
            });
            // Blanks the operation line while the progress card carries the run's state.
            UpdateOperationStatus(string.Empty);

            try
            {
                for (int i = 0; i < auditFiles.Count; i++)
                {
                    var file = auditFiles[i];
                    int current = i + 1;
                    // Each file owns an equal slice of the bar: basePercent is where the slice
                    // starts and fileWeight is its width; with 4 files, the third file (i = 2)
                    // starts at round(200 / 4) = 50 with a width of round(25) = 25.
                    int basePercent = auditFiles.Count == 1
                        ? 0
                        : (int)Math.Round((double)i * 100 / auditFiles.Count);
                    int fileWeight = auditFiles.Count == 1
                        ? 100
                        : Math.Max(1, (int)Math.Round(100d / auditFiles.Count));

                    // Maps a percent within the current file onto the overall bar and caps it at
                    // 99, so only the final completion update shows 100. For the third of 4 files,
                    // Report(55, ...) gives 50 + round(25 * 0.55) = 50 + 14 = 64; for a single
                    // file it gives 55.
                    void Report(int stagePercent, string stage)
                    {
                        int percent = Math.Min(
                            99,
                            basePercent + (int)Math.Round(fileWeight * (stagePercent / 100d)));

                        UpdateAuditProgress(new AuditProgressInfo
                        {
                            Percent = percent,
                            Stage = stage,
                            CurrentFile = file.FileName,
                            CurrentIndex = current,
                            TotalCount = auditFiles.Count,
                            Elapsed = _auditStopwatch.Elapsed
                        });
                    }

                    try
                    {
                        // The status is changed on the item itself, so the grid needs an explicit
                        // refresh to show it.
                        file.Status = "审查中";
                        FileGrid.Items.Refresh();

                        Report(10, "读取文件");
                        // The short awaits hand control back to the dispatcher so each stage label
                        // actually renders; the three stages before the engine call only update
                        // the display.
                        await Task.Delay(60);

                        Report(20, "解析文档结构");
                        await Task.Delay(60);

                        Report(35, "识别标题层级");
                        await Task.Delay(60);

                        Report(55, "执行暗标规则审查");
                        // The audit runs on a thread-pool thread so the UI stays responsive; after
                        // the await, execution resumes on the UI thread, where adding to the bound
                        // issue list is allowed.
                        var result = await Task.Run(() => _audit.Audit(file.FilePath, template, options));

                        Report(85, "汇总审查结果");

                        foreach (var issue in result)
                        {
                            _issues.Add(issue);
                        }

                        // Per-file tallies use the same four risk-level labels as RefreshStats,
                        // and an issue with any other label is counted in none of them.
                        file.SevereCount = result.Count(x => x.RiskLevel == "严重风险");
                        file.MediumCount = result.Count(x => x.RiskLevel == "中风险");
                        file.LowCount = result.Count(x => x.RiskLevel == "低风险");
                        file.SuggestionCount = result.Count(x => x.RiskLevel == "建议项");
                        file.Status = "审查完成";

                        Report(95, "本文件审查完成");
                    }
                    catch (Exception ex)
                    {
                        // A failure is confined to this file: the file is marked failed, logged
                        // with its path and shown to the user, and the loop moves on to the next
                        // file.
                        file.Status = "审查失败";
                        _log.Error($"审查失败：{file.FilePath}", ex);

                        // Moves the bar 5 points into the failed file's slice and switches the
                        // card to the error state; the next file's first Report call switches the
                        // headline back to in progress.
                        UpdateAuditProgress(new AuditProgressInfo
                        {
                            Percent = Math.Min(100, basePercent + 5),
                            Stage = "审查失败：" + ex.Message,
                            CurrentFile = file.FileName,
                            CurrentIndex = current,
                            TotalCount = auditFiles.Count,
                            Elapsed = _auditStopwatch.Elapsed
                        }, isError: true);

                        // The dialog is modal, so the run waits at each failing file until the
                        // user dismisses it.
                        MessageBox.Show(
                            $"处理失败：{file.FileName}\r\n失败原因：{ex.Message}\r\n日志位置：{AppFolders.LogsDir}\r\n请把当天 .log 文件发我复核。",
                            "错误");
                    }

                    // Refreshes after every file, whether it succeeded or failed, so the grids and
                    // totals grow as the run proceeds.
                    FileGrid.Items.Refresh();
                    IssueGrid.Items.Refresh();
                    RefreshStats();
                }

                // Reached only after every file has been attempted; this is the only place the bar
                // is set to 100 with the completed headline.
                _auditStopwatch.Stop();
                UpdateAuditProgress(new AuditProgressInfo
                {
                    Percent = 100,
                    Stage = $"审查完成，共发现 {_issues.Count} 项问题",
                    CurrentFile = "全部文件已完成",
                    CurrentIndex = auditFiles.Count,
                    TotalCount = auditFiles.Count,
                    Elapsed = _auditStopwatch.Elapsed
                }, isCompleted: true);
            }
            catch (Exception ex)
            {
                // Per-file errors are handled inside the loop, so this handler covers exceptions
                // raised outside that inner try; the bar keeps its current value instead of
                // jumping.
                _auditStopwatch.Stop();
                _log.Error("审查过程发生异常", ex);
                UpdateAuditProgress(new AuditProgressInfo
                {
                    Percent = (int)AuditProgressBar.Value,
                    Stage = "审查失败：" + ex.Message,
                    Elapsed = _auditStopwatch.Elapsed
                }, isError: true);
                MessageBox.Show("审查失败：" + ex.Message, "错误");
            }
            finally
            {
                // Runs on every exit from the try, so the controls are re-enabled and _isAuditing
                // is cleared even after an unexpected error.
                SetAuditRunning(false);
                FileGrid.Items.Refresh();
                IssueGrid.Items.Refresh();
                RefreshStats();
            }
        }
    
        /// <summary>
        /// Copies the nine rule checkboxes into the options; an unchecked box and an indeterminate
        /// box (IsChecked null) both become false.
        /// </summary>
        private AuditOptions BuildAuditOptionsFromUi()
        {
            return new AuditOptions
            {
                CheckPage = CheckPage.IsChecked == true,
                CheckHeading1 = CheckH1.IsChecked == true,
                CheckHeading2 = CheckH2.IsChecked == true,
                CheckHeading3 = CheckH3.IsChecked == true,
                CheckBody = CheckBody.IsChecked == true,
                CheckTable = CheckTable.IsChecked == true,
                CheckIdentity = CheckIdentity.IsChecked == true,
                CheckPrivacy = CheckPrivacy.IsChecked == true,
                CheckHeaderFooterPageNumber = CheckHeaderFooter.IsChecked == true
            };
        }

        /// <summary>
        /// Sets the running flag and locks or unlocks every control that could change the inputs or
        /// act on partial results; it ends by recomputing the Open button, whose state also depends
        /// on _isAuditing.
        /// </summary>
        private void SetAuditRunning(bool running)
        {
            _isAuditing = running;
            StartAuditButton.IsEnabled = !running;
            StartAuditButton.Content = running ? "审查中..." : "开始审查";
            AddFilesButton.IsEnabled = !running;
            AddFolderButton.IsEnabled = !running;
            ClearFilesButton.IsEnabled = !running;
            ExportWordButton.IsEnabled = !running;
            ExportExcelButton.IsEnabled = !running;
            ExportAnnotatedButton.IsEnabled = !running;
            TemplateCombo.IsEnabled = !running;
            CheckPage.IsEnabled = !running;
            CheckH1.IsEnabled = !running;
            CheckH2.IsEnabled = !running;
            CheckH3.IsEnabled = !running;
            CheckBody.IsEnabled = !running;
            CheckTable.IsEnabled = !running;
            CheckIdentity.IsEnabled = !running;
            CheckPrivacy.IsEnabled = !running;
            CheckHeaderFooter.IsEnabled = !running;
            UpdateOpenAnnotatedButtonState();
        }

        /// <summary>
        /// The one place where a progress snapshot is drawn onto the card; callers pass isCompleted
        /// or isError to choose the headline.
        /// </summary>
        private void UpdateAuditProgress(
            AuditProgressInfo info,
            bool showCard = true,
            bool isCompleted = false,
            bool isError = false)
        {
            if (AuditTaskCard != null)
            {
                AuditTaskCard.Visibility = showCard ? Visibility.Visible : Visibility.Collapsed;
            }

            // Clamps the value to 0–100, so inputs such as basePercent + 5 or a stale bar value
            // cannot push the bar out of range.
            int percent = Math.Max(0, Math.Min(100, info.Percent));
            AuditProgressBar.Value = percent;

            // Headline precedence is error, then completed, then percent: an update at 0% with
            // neither flag reads as waiting, and anything above 0 reads as in progress.
            AuditStatusText.Text = isError
                ? "审查失败"
                : isCompleted
                    ? "审查完成"
                    : percent > 0
                        ? "正在审查"
                        : "等待审查";

            AuditStageText.Text = "当前阶段：" + (string.IsNullOrWhiteSpace(info.Stage)
                ? "等待审查"
                : info.Stage);

            // The index suffix appears only when a total is known, for example 2 of 3; the outer
            // failure update sets no file, so it shows a dash.
            AuditCurrentFileText.Text = string.IsNullOrWhiteSpace(info.CurrentFile)
                ? "当前文件：-"
                : "当前文件：" + info.CurrentFile +
                  (info.TotalCount > 0
                      ? $"（第 {info.CurrentIndex}/{info.TotalCount} 个）"
                      : string.Empty);

            AuditPercentText.Text = percent + "%";
            AuditElapsedText.Text = "耗时：" + FormatElapsed(info.Elapsed);
        }

        /// <summary>
        /// Under one second this shows 00:00, and below an hour it shows minutes and seconds, so 75
        /// s becomes 01:15; from one hour on, hours are added, so 3725 s becomes 01:02:05.
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalSeconds < 1)
            {
                return "00:00";
            }

            return elapsed.TotalHours >= 1
                ? elapsed.ToString(@"hh\:mm\:ss")
                : elapsed.ToString(@"mm\:ss");
        }

        private void UpdateOperationStatus(string message)
        {
            if (OperationStatusText != null)
            {
                // A null message is shown as an empty line.
                OperationStatusText.Text = message ?? string.Empty;
            }
        }

        private void UpdateOpenAnnotatedButtonState()
        {
            if (OpenAnnotatedButton == null)
            {
                return;
            }

            // Enabled only when no run is active and the last annotated file still exists on disk;
            // if that file is deleted after export, the button becomes disabled the next time this
            // state is checked.
            OpenAnnotatedButton.IsEnabled = !_isAuditing &&
                                            !string.IsNullOrWhiteSpace(_lastAnnotatedDocxPath) &&
                                            File.Exists(_lastAnnotatedDocxPath);
        }

        private async void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导出Word审查报告"))
            {
                return;
            }

            if (_issues.Count == 0)
            {
                MessageBox.Show("暂无问题清单可导出。", "提示");
                return;
            }

            // Falls back to a default template name when no template is selected.
            var templateName = (TemplateCombo.SelectedItem as AuditTemplate)?.TemplateName ?? "默认模板";
            // The report is named after the first file in the list, or after a default name when
            // the list is empty, while its content covers every issue.
            var baseName = _files.FirstOrDefault()?.FileName ?? "暗标审查";
            try
            {
                var path = _report.ExportWordReport(_issues, baseName, templateName);
                UpdateOperationStatus("Word 审查报告已导出");
                MessageBox.Show("Word 审查报告已导出：\r\n" + path, "导出成功");
            }
            catch (Exception ex)
            {
                _log.Error("导出Word审查报告失败", ex);
                MessageBox.Show("导出Word审查报告失败：\r\n" + ex.Message, "错误");
            }
        }

        private async void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导出Excel问题清单"))
            {
                return;
            }

            if (_issues.Count == 0)
            {
                MessageBox.Show("暂无问题清单可导出。", "提示");
                return;
            }

            // Same flow as ExportWord_Click but without a template name; the service's returned
            // path is shown to the user.
            var baseName = _files.FirstOrDefault()?.FileName ?? "暗标审查";
            try
            {
                var path = _report.ExportExcel(_issues, baseName);
                UpdateOperationStatus("Excel 问题清单已导出");
                MessageBox.Show("Excel 问题清单已导出：\r\n" + path, "导出成功");
            }
            catch (Exception ex)
            {
                _log.Error("导出Excel问题清单失败", ex);
                MessageBox.Show("导出Excel问题清单失败：\r\n" + ex.Message, "错误");
            }
        }

        private async void ExportAnnotated_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导出批注版Word"))
            {
                return;
            }

            if (_issues.Count == 0)
            {
                MessageBox.Show("暂无问题清单可导出。", "提示");
                return;
            }

            // Collects one annotated copy for each file that finished auditing and has at least
            // one issue; a failure on one file is logged and reported, and the other files
            // continue.
            var outputs = new List<string>();

            foreach (var file in _files.Where(f => f.Status == "审查完成" || f.Status == "已规范化"))
            {
                // Issues are matched to a file by path, ignoring case; an issue that has no path
                // falls back to matching by file name.
                var fileIssues = _issues
                    .Where(i => string.Equals(i.FilePath, file.FilePath, StringComparison.OrdinalIgnoreCase) ||
                                (string.IsNullOrWhiteSpace(i.FilePath) && string.Equals(i.FileName, file.FileName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                if (!fileIssues.Any())
                {
                    continue;
                }

                try
                {
                    outputs.Add(_report.ExportAnnotatedDocx(fileIssues, file.FilePath));
                }
                catch (Exception ex)
                {
                    _log.Error("导出批注版失败：" + file.FilePath, ex);
                    MessageBox.Show("导出批注版失败：" + file.FileName + "\r\n请查看日志。", "错误");
                }
            }

            // An empty result covers both cases: no eligible file, or every export failing.
            if (outputs.Count == 0)
            {
                MessageBox.Show("没有可导出的批注文件。请先完成审查。", "提示");
                return;
            }

            // Only the first generated path is kept, so the Open button opens that copy even when
            // several were produced.
            _lastAnnotatedDocxPath = outputs.First();
            UpdateOpenAnnotatedButtonState();
            UpdateOperationStatus("批注版 Word 已生成，可点击“打开批注版Word”查看。");
            MessageBox.Show("批注版 Word 已导出：\r\n" + string.Join("\r\n", outputs), "导出成功");
        }

        private void OpenAnnotated_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Existence is checked again at click time because the file may have been removed
                // after the button was enabled; UseShellExecute hands the path to the shell, so
                // the default .docx handler opens it.
                if (!string.IsNullOrWhiteSpace(_lastAnnotatedDocxPath) && File.Exists(_lastAnnotatedDocxPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _lastAnnotatedDocxPath,
                        UseShellExecute = true
                    });
                    UpdateOperationStatus("批注版 Word 已打开");
                    return;
                }

                MessageBox.Show("未找到批注版 Word 文件，请先导出批注版 Word。", "提示");
            }
            catch (Exception ex)
            {
                _log.Error("打开批注版 Word 失败", ex);
                MessageBox.Show("打开批注版 Word 失败：" + ex.Message, "错误");
            }
        }

        private void RefreshStats()
        {
            // Recounts the four risk levels over the whole issue list on every call, so the totals
            // match the current list after each file, a clear or a new run.
            SevereText.Text = _issues.Count(i => i.RiskLevel == "严重风险").ToString();
            MediumText.Text = _issues.Count(i => i.RiskLevel == "中风险").ToString();
            LowText.Text = _issues.Count(i => i.RiskLevel == "低风险").ToString();
            SuggestText.Text = _issues.Count(i => i.RiskLevel == "建议项").ToString();
        }
    }
}
