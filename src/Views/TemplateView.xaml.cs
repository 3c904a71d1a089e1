/*
 * A WPF editor for audit format templates. It loads the template list from TemplateService into a
 * combo box and, whenever the selection changes, copies the selected template's page margins,
 * heading, body and table text rules and colour-risk policies into the controls (Fill). Before
 * saving, saving as, adding, renaming or exporting, it writes the control values back into that
 * same template object (Read). Every button handler first awaits a license check and stops if it
 * fails. After each change the list is reloaded and reselected by name. The Normalize helpers turn
 * free-typed text into the fixed option strings, and unknown input falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DordeTix.Models;
using DordeTix.Services;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace DordeTix.Views
{
    public partial class TemplateView : UserControl
    {
        /// <summary>
        /// Both services are created per view instance and held for its whole lifetime.
        /// </summary>
        private readonly TemplateService _service = new TemplateService();
        private readonly LicenseService _license = new LicenseService();
        /// <summary>
        /// Replaced on every LoadTemplates call and bound to TemplateCombo. The duplicate-name
        /// checks in Add, SaveAs and Rename search this list.
        /// </summary>
        private List<AuditTemplate> _templates = new List<AuditTemplate>();

        private readonly string[] _fontOptions = { "宋体", "黑体", "仿宋", "楷体", "微软雅黑", "等线", "Arial", "Times New Roman" };
        /// <summary>
        /// Each entry has the same "name（pt磅）" shape that FormatSizeDisplay produces, so a stored
        /// size such as "小四" at 12 pt shows as the "小四（12磅）" item.
        /// </summary>
        private readonly string[] _sizeOptions = { "小初（36磅）", "一号（26磅）", "小一（24磅）", "二号（22磅）", "小二（18磅）", "三号（16磅）", "小三（15磅）", "四号（14磅）", "小四（12磅）", "五号（10.5磅）", "小五（9磅）", "六号（7.5磅）", "小六（6.5磅）" };
        private readonly string[] _lineOptions = { "单倍", "1.5倍", "2倍", "固定值20磅", "固定值22磅", "固定值24磅", "固定值25磅", "固定值28磅", "固定值30磅", "最小值20磅", "最小值25磅" };
        private readonly string[] _alignOptions = { "无要求", "左对齐", "居中", "右对齐", "两端对齐" };
        private readonly string[] _boldPolicyOptions = { "不做要求", "允许加粗", "不得加粗" };
        /// <summary>
        /// Only "指定字符" enables the matching indent text box; any other value normalizes to "不做要求".
        /// </summary>
        private readonly string[] _indentPolicyOptions = { "不做要求", "指定字符" };
        private readonly string[] _textColorPolicyOptions = { "不做要求", "只允许黑色文字" };
        private readonly string[] _imageColorPolicyOptions = { "不做要求", "不得出现彩色图片" };

        public TemplateView()
        {
            InitializeComponent();
            // The option lists are filled before the templates load, so the Fill triggered by the
            // first selection has items to match the Text values it sets.
            InitOptionControls();
            LoadTemplates();
        }

        /// <summary>
        /// Returns false when the license check refuses the named action. In that case, if the
        /// hosting window is MainWindow, it asks that window to navigate away, so callers only need
        /// to return.
        /// </summary>
        private async Task<bool> EnsureAuthorizedForAsync(string actionName)
        {
            bool ok = await _license.EnsureAuthorizedAsync(actionName, true);
            if (!ok && Window.GetWindow(this) is MainWindow main) main.NavigateAfterLicenseRequired();
            return ok;
        }

        private void InitOptionControls()
        {
            // Five rows share the font, size, line spacing, alignment and bold lists. Only the
            // four text rows get an indent policy, because tables have none.
            foreach (var c in new[] { H1Font, H2Font, H3Font, BodyFont, TableFont }) SetItems(c, _fontOptions);
            foreach (var c in new[] { H1Size, H2Size, H3Size, BodySize, TableSize }) SetItems(c, _sizeOptions);
            foreach (var c in new[] { H1Line, H2Line, H3Line, BodyLine, TableLine }) SetItems(c, _lineOptions);
            foreach (var c in new[] { H1Align, H2Align, H3Align, BodyAlign, TableAlign }) SetItems(c, _alignOptions);
            foreach (var c in new ComboBox[] { H1BoldPolicy, H2BoldPolicy, H3BoldPolicy, BodyBoldPolicy, TableBoldPolicy })
                SetItems(c, _boldPolicyOptions);
            foreach (var c in new ComboBox[] { H1IndentPolicy, H2IndentPolicy, H3IndentPolicy, BodyIndentPolicy })
                SetItems(c, _indentPolicyOptions);
            SetItems(TextColorPolicy, _textColorPolicyOptions);
            SetItems(ImageColorPolicy, _imageColorPolicyOptions);
        }

        private static void SetItems(ComboBox combo, IEnumerable<string> values)
        {
            // ToList gives each combo its own List instance instead of sharing one array as
            // ItemsSource.
            combo.ItemsSource = values.ToList();
        }

        /// <summary>
        /// Rebinds the combo to a freshly loaded list and tries to reselect selectName by
        /// case-insensitive match. If that fails, it selects the first template, or -1 when the
        /// list is empty. Changing the selection raises SelectionChanged, which runs Fill.
        /// </summary>
        private void LoadTemplates(string? selectName = null)
        {
            _templates = _service.LoadTemplates();
            TemplateCombo.ItemsSource = _templates;
            if (!string.IsNullOrWhiteSpace(selectName))
            {
                var found = _templates.FirstOrDefault(x => string.Equals(x.TemplateName, selectName, StringComparison.OrdinalIgnoreCase));
                if (found != null) { TemplateCombo.SelectedItem = found; return; }
            }
            TemplateCombo.SelectedIndex = _templates.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Null when nothing is selected, so each handler that edits the current template checks it
        /// first.
        /// </summary>
        private AuditTemplate? Current => TemplateCombo.SelectedItem as AuditTemplate;

        private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => Fill(Current);

        private void Fill(AuditTemplate? t)
        {
            // With no selection the controls keep whatever they showed last.
            if (t == null) return;
            MTop.Text = t.Page.MarginTopCm.ToString("0.##");
            MBottom.Text = t.Page.MarginBottomCm.ToString("0.##");
            MLeft.Text = t.Page.MarginLeftCm.ToString("0.##");
            MRight.Text = t.Page.MarginRightCm.ToString("0.##");
            // A null header or footer distance shows as an empty box; Read turns an empty or
            // unparsable box back into null.
            Header.Text = t.Page.HeaderCm?.ToString("0.##") ?? string.Empty;
            Footer.Text = t.Page.FooterCm?.ToString("0.##") ?? string.Empty;

            // Headings pass false so their check boxes bind the direct Bold/Italic/Underline
            // values. Body passes true so they bind the AllowBold/AllowItalic/AllowUnderline
            // permissions instead.
            FillTextRule(t.Heading1, H1Font, H1Size, H1Line, H1Align, H1Before, H1After, H1IndentPolicy, H1Indent, H1BoldPolicy, H1Italic, H1Underline, false);
            FillTextRule(t.Heading2, H2Font, H2Size, H2Line, H2Align, H2Before, H2After, H2IndentPolicy, H2Indent, H2BoldPolicy, H2Italic, H2Underline, false);
            FillTextRule(t.Heading3, H3Font, H3Size, H3Line, H3Align, H3Before, H3After, H3IndentPolicy, H3Indent, H3BoldPolicy, H3Italic, H3Underline, false);
            FillTextRule(t.Body, BodyFont, BodySize, BodyLine, BodyAlign, BodyBefore, BodyAfter, BodyIndentPolicy, BodyIndent, BodyBoldPolicy, BodyAllowItalic, BodyAllowUnderline, true);
            FillTableRule(t.Table);
            TextColorPolicy.Text = NormalizeTextColorPolicy(t.Risk.TextColorPolicy);
            ImageColorPolicy.Text = NormalizeImageColorPolicy(t.Risk.ImageColorPolicy);
        }

        private static void FillTextRule(TextFormatRule rule, ComboBox font, ComboBox size, ComboBox line, ComboBox align, TextBox before, TextBox after, ComboBox indentPolicy, TextBox indent, ComboBox boldPolicy, CheckBox italic, CheckBox underline, bool useAllowFlags)
        {
            font.Text = rule.FontName;
            // For example, name "五号" at 10.5 pt shows as "五号（10.5磅）". A blank name is replaced
            // with FormatReadService.ToChineseFontSize(pt).
            size.Text = FormatSizeDisplay(rule.FontSizeName, rule.FontSizePt);
            line.Text = NormalizeLineText(rule.LineSpacing);
            align.Text = string.IsNullOrWhiteSpace(rule.Alignment) ? "无要求" : rule.Alignment;
            before.Text = rule.SpacingBeforePt.ToString("0.##");
            after.Text = rule.SpacingAfterPt.ToString("0.##");
            indentPolicy.Text = NormalizeFirstLineIndentPolicy(rule.FirstLineIndentPolicy);
            indent.Text = rule.FirstLineIndentChars.ToString("0.##");
            // Set here because IndentPolicy_SelectionChanged does nothing until the control is
            // loaded, so the first fill would otherwise leave the box's enabled state unset.
            indent.IsEnabled = indentPolicy.Text == "指定字符";
            boldPolicy.Text = NormalizeBoldPolicy(rule.BoldPolicy, useAllowFlags ? rule.AllowBold : rule.Bold, useAllowFlags);
            italic.IsChecked = useAllowFlags ? rule.AllowItalic : rule.Italic;
            underline.IsChecked = useAllowFlags ? rule.AllowUnderline : rule.Underline;
        }

        private void FillTableRule(TableFormatRule rule)
        {
            TableFont.Text = rule.FontName;
            TableSize.Text = FormatSizeDisplay(rule.FontSizeName, rule.FontSizePt);
            TableLine.Text = NormalizeLineText(rule.LineSpacing);
            TableAlign.Text = string.IsNullOrWhiteSpace(rule.Alignment) ? "无要求" : rule.Alignment;
            TableBefore.Text = rule.SpacingBeforePt.ToString("0.##");
            TableAfter.Text = rule.SpacingAfterPt.ToString("0.##");
            // The table bold combo is backed by AllowBold; the table rule has no direct Bold value
            // in this view.
            TableBoldPolicy.Text = NormalizeBoldPolicy(rule.BoldPolicy, rule.AllowBold, useAllowFlags: true, tableDefaultNoRequirement: true);
            TableAllowItalic.IsChecked = rule.AllowItalic;
            TableAllowUnderline.IsChecked = rule.AllowUnderline;
        }

        /// <summary>
        /// Writes into the passed template in place. A margin that fails double.TryParse under the
        /// current culture keeps its old value, so typing "abc" in the top margin leaves it
        /// unchanged, while header and footer become null instead.
        /// </summary>
        private void Read(AuditTemplate t)
        {
            if (double.TryParse(MTop.Text, out double v)) t.Page.MarginTopCm = v;
            if (double.TryParse(MBottom.Text, out v)) t.Page.MarginBottomCm = v;
            if (double.TryParse(MLeft.Text, out v)) t.Page.MarginLeftCm = v;
            if (double.TryParse(MRight.Text, out v)) t.Page.MarginRightCm = v;
            t.Page.HeaderCm = double.TryParse(Header.Text, out v) ? v : null;
            t.Page.FooterCm = double.TryParse(Footer.Text, out v) ? v : null;

            ReadTextRule(t.Heading1, H1Font, H1Size, H1Line, H1Align, H1Before, H1After, H1IndentPolicy, H1Indent, H1BoldPolicy, H1Italic, H1Underline, false);
            ReadTextRule(t.Heading2, H2Font, H2Size, H2Line, H2Align, H2Before, H2After, H2IndentPolicy, H2Indent, H2BoldPolicy, H2Italic, H2Underline, false);
            ReadTextRule(t.Heading3, H3Font, H3Size, H3Line, H3Align, H3Before, H3After, H3IndentPolicy, H3Indent, H3BoldPolicy, H3Italic, H3Underline, false);
            ReadTextRule(t.Body, BodyFont, BodySize, BodyLine, BodyAlign, BodyBefore, BodyAfter, BodyIndentPolicy, BodyIndent, BodyBoldPolicy, BodyAllowItalic, BodyAllowUnderline, true);
            ReadTableRule(t.Table);
            // Each risk combo falls back to the stored policy when blank, and the result is then
            // normalized to one of the two allowed values.
            t.Risk.TextColorPolicy = NormalizeTextColorPolicy(CleanComboText(TextColorPolicy, t.Risk.TextColorPolicy));
            t.Risk.ImageColorPolicy = NormalizeImageColorPolicy(CleanComboText(ImageColorPolicy, t.Risk.ImageColorPolicy));
        }

        private static void ReadTextRule(TextFormatRule rule, ComboBox font, ComboBox size, ComboBox line, ComboBox align, TextBox before, TextBox after, ComboBox indentPolicy, TextBox indent, ComboBox boldPolicy, CheckBox italic, CheckBox underline, bool useAllowFlags)
        {
            rule.FontName = CleanComboText(font, rule.FontName);
            // The fallback is the display string of the stored size, so a blank size combo parses
            // back to the same name and points.
            ApplySize(rule, CleanComboText(size, FormatSizeDisplay(rule.FontSizeName, rule.FontSizePt)));
            rule.LineSpacing = NormalizeLineText(CleanComboText(line, rule.LineSpacing));
            rule.Alignment = NormalizeAlignment(CleanComboText(align, rule.Alignment));
            if (double.TryParse(before.Text, out double v)) rule.SpacingBeforePt = v;
            if (double.TryParse(after.Text, out v)) rule.SpacingAfterPt = v;
            rule.FirstLineIndentPolicy = NormalizeFirstLineIndentPolicy(CleanComboText(indentPolicy, rule.FirstLineIndentPolicy));
            // The indent count is stored even when the policy is "不做要求"; only the policy decides
            // whether it applies.
            if (double.TryParse(indent.Text, out v)) rule.FirstLineIndentChars = v;
            rule.BoldPolicy = NormalizeBoldPolicy(CleanComboText(boldPolicy, rule.BoldPolicy), useAllowFlags ? rule.AllowBold : rule.Bold, useAllowFlags);
            // Must run after BoldPolicy is set, because the bold values are derived from the
            // normalized policy.
            SyncLegacyBoldFields(rule);
            // These flags must mirror the ones FillTextRule chose, or the check boxes would load
            // from one pair of values and save to the other.
            if (useAllowFlags)
            {
                rule.AllowItalic = italic.IsChecked == true;
                rule.AllowUnderline = underline.IsChecked == true;
            }
            else
            {
                rule.Italic = italic.IsChecked == true;
                rule.Underline = underline.IsChecked == true;
            }
        }

        private void ReadTableRule(TableFormatRule rule)
        {
            rule.FontName = CleanComboText(TableFont, rule.FontName);
            var parsed = ParseSizeDisplay(CleanComboText(TableSize, FormatSizeDisplay(rule.FontSizeName, rule.FontSizePt)));
            rule.FontSizeName = parsed.name; rule.FontSizePt = parsed.pt;
            rule.LineSpacing = NormalizeLineText(CleanComboText(TableLine, rule.LineSpacing));
            rule.Alignment = NormalizeAlignment(CleanComboText(TableAlign, rule.Alignment));
            if (double.TryParse(TableBefore.Text, out double v)) rule.SpacingBeforePt = v;
            if (double.TryParse(TableAfter.Text, out v)) rule.SpacingAfterPt = v;
            rule.BoldPolicy = NormalizeBoldPolicy(CleanComboText(TableBoldPolicy, rule.BoldPolicy), rule.AllowBold, useAllowFlags: true, tableDefaultNoRequirement: true);
            // AllowBold is true only for "允许加粗"; both "不做要求" and "不得加粗" clear it.
            rule.AllowBold = rule.BoldPolicy == "允许加粗";
            rule.AllowItalic = TableAllowItalic.IsChecked == true;
            rule.AllowUnderline = TableAllowUnderline.IsChecked == true;
        }

        /// <summary>
        /// Uses the typed Text, or the selected item's text if Text is blank. It returns the
        /// fallback when both are blank, otherwise the trimmed text, so "  黑体 " becomes "黑体".
        /// </summary>
        private static string CleanComboText(ComboBox combo, string fallback)
        {
            string s = combo.Text;
            if (string.IsNullOrWhiteSpace(s) && combo.SelectedItem != null) s = combo.SelectedItem.ToString() ?? string.Empty;
            return string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
        }

        private static void ApplySize(TextFormatRule rule, string display)
        {
            var parsed = ParseSizeDisplay(display);
            rule.FontSizeName = parsed.name;
            rule.FontSizePt = parsed.pt;
        }

        private static void SyncLegacyBoldFields(TextFormatRule rule)
        {
            // Keeps the bool fields consistent with the policy. "允许加粗" sets AllowBold and Bold,
            // "不得加粗" clears both, and "不做要求" clears AllowBold but leaves Bold as it was.
            rule.AllowBold = rule.BoldPolicy == "允许加粗";
            if (rule.BoldPolicy == "允许加粗") rule.Bold = true;
            else if (rule.BoldPolicy == "不得加粗") rule.Bold = false;
        }

        private static string NormalizeBoldPolicy(string? value, bool legacyAllowOrBold, bool useAllowFlags, bool tableDefaultNoRequirement = false)
        {
            // Only the three listed policies pass through, trimmed; anything else, including null
            // or other text, becomes "不做要求".
            string v = (value ?? string.Empty).Trim();
            if (v == "不做要求" || v == "允许加粗" || v == "不得加粗") return v;
            return "不做要求";
        }

        private static string NormalizeFirstLineIndentPolicy(string? value)
        {
            string v = (value ?? string.Empty).Trim();
            // Any value other than exactly "指定字符" after trimming becomes "不做要求".
            return v == "指定字符" ? "指定字符" : "不做要求";
        }

        private static string NormalizeTextColorPolicy(string? value)
        {
            string v = (value ?? string.Empty).Trim();
            // A value other than "只允许黑色文字" becomes "不做要求".
            return v == "只允许黑色文字" ? "只允许黑色文字" : "不做要求";
        }

        private static string NormalizeImageColorPolicy(string? value)
        {
            string v = (value ?? string.Empty).Trim();
            // A value other than "不得出现彩色图片" becomes "不做要求".
            return v == "不得出现彩色图片" ? "不得出现彩色图片" : "不做要求";
        }

        /// <summary>
        /// Uses the selected item when it is a string and otherwise falls back to the combo's Text.
        /// </summary>
        private static string SelectedText(ComboBox combo) => combo.SelectedItem as string ?? combo.Text;

        private void IndentPolicy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before load, FillTextRule sets the enabled state itself. The table row has no indent
            // policy, so it is not handled here.
            if (!IsLoaded) return;
            if (sender == H1IndentPolicy) H1Indent.IsEnabled = NormalizeFirstLineIndentPolicy(SelectedText(H1IndentPolicy)) == "指定字符";
            else if (sender == H2IndentPolicy) H2Indent.IsEnabled = NormalizeFirstLineIndentPolicy(SelectedText(H2IndentPolicy)) == "指定字符";
            else if (sender == H3IndentPolicy) H3Indent.IsEnabled = NormalizeFirstLineIndentPolicy(SelectedText(H3IndentPolicy)) == "指定字符";
            else if (sender == BodyIndentPolicy) BodyIndent.IsEnabled = NormalizeFirstLineIndentPolicy(SelectedText(BodyIndentPolicy)) == "指定字符";
        }

        /// <summary>
        /// A named size wins over any number in the text: "小四（13磅）" yields ("小四", 12). Every key is
        /// two characters and none is a prefix of another, so the result does not depend on
        /// dictionary order.
        /// </summary>
        private static (string name, double pt) ParseSizeDisplay(string display)
        {
            string s = display.Trim();
            var cnMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["小初"] = 36, ["一号"] = 26, ["小一"] = 24, ["二号"] = 22, ["小二"] = 18, ["三号"] = 16, ["小三"] = 15,
                ["四号"] = 14, ["小四"] = 12, ["五号"] = 10.5, ["小五"] = 9, ["六号"] = 7.5, ["小六"] = 6.5
            };
            foreach (var kv in cnMap)
            {
                if (s.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)) return (kv.Key, kv.Value);
            }
            // This takes the first run of digits and dots, so "13磅" gives 13 and a custom name
            // "13磅", and the shown form "13磅（13磅）" gives 13 too.
            string numeric = new string(s.SkipWhile(c => !char.IsDigit(c) && c != '.').TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            // A bare "10.5" yields ("10.5磅", 10.5). A run such as "1.2.3" fails to parse and falls
            // through to the default.
            if (double.TryParse(numeric, out double pt)) return ($"{pt:0.#}磅", pt);
            // Text with no usable number, for example "abc", becomes 小四 at 12 pt.
            return ("小四", 12);
        }

        private static string FormatSizeDisplay(string name, double pt)
        {
            string n = string.IsNullOrWhiteSpace(name) ? FormatReadService.ToChineseFontSize(pt) : name;
            // Points use "0.#", so 12 prints as "12" and 10.5 as "10.5". ParseSizeDisplay reads
            // these strings back by prefix.
            return $"{n}（{pt:0.#}磅）";
        }

        private static string NormalizeAlignment(string? value)
        {
            string v = (value ?? string.Empty).Trim();
            // Blank becomes "无要求"; any other trimmed text is kept even if it is not one of the
            // listed alignments.
            return string.IsNullOrWhiteSpace(v) || v == "无要求" ? "无要求" : v;
        }

        private static string NormalizeLineText(string? value)
        {
            // Example: "单倍 (自动)" loses its spaces to become "单倍(自动)", and the next step strips the
            // marker to give "单倍". Both full-width and ASCII parentheses are handled. A blank
            // result defaults to "1.5倍".
            string v = (value ?? string.Empty).Trim().Replace(" ", "");
            v = v.Replace("（自动）", string.Empty).Replace("(自动)", string.Empty);
            return string.IsNullOrWhiteSpace(v) ? "1.5倍" : v;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("保存规则模板")) return;
            if (Current == null) return;
            // Copies the on-screen values into the selected object before saving. The name for
            // reselection is read before LoadTemplates rebinds the list.
            Read(Current);
            _service.SaveTemplate(Current);
            LoadTemplates(Current.TemplateName);
            MessageBox.Show("模板已保存。", "提示");
        }

        private async void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("另存规则模板")) return;
            if (Current == null) return;
            // Cancelling the input box yields an empty string, which the next check treats as
            // abort.
            string name = Interaction.InputBox("请输入新模板名称：", "另存为模板", Current.TemplateName + "_副本", -1, -1);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // The copy is a new template, so as in Add any name match, its source's too, counts as
            // a duplicate.
            if (_templates.Any(x => string.Equals(x.TemplateName, name, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show("已存在同名模板，请更换名称。", "提示"); return; }
            // Reads first so the copy is built from what is on screen, not from the last saved
            // state.
            Read(Current);
            var copy = _service.CreateTemplate(name, Current);
            _service.SaveTemplate(copy);
            LoadTemplates(copy.TemplateName);
            MessageBox.Show("模板副本已创建。", "提示");
        }

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("新增规则模板")) return;
            // Works even with no selection. The name base becomes "新建模板", and CreateTemplate
            // receives null as its source.
            string baseName = Current?.TemplateName ?? "新建模板";
            string name = Interaction.InputBox("请输入新模板名称：", "新增模板", baseName + "_新模板", -1, -1);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (_templates.Any(x => string.Equals(x.TemplateName, name, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show("已存在同名模板，请更换名称。", "提示"); return; }
            if (Current != null) Read(Current);
            var created = _service.CreateTemplate(name, Current);
            _service.SaveTemplate(created);
            LoadTemplates(created.TemplateName);
            MessageBox.Show("新模板已创建。", "提示");
        }

        private async void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("修改模板名称")) return;
            if (Current == null) return;
            string name = Interaction.InputBox("请输入新的模板名称：", "修改模板名称", Current.TemplateName, -1, -1);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // The current template is excluded from the duplicate check, so changing only letter
            // case, such as "Report" to "report", is allowed.
            if (_templates.Any(x => x != Current && string.Equals(x.TemplateName, name, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show("已存在同名模板，请更换名称。", "提示"); return; }
            Read(Current);
            Current.TemplateName = name;
            _service.SaveTemplate(Current);
            LoadTemplates(Current.TemplateName);
            MessageBox.Show("模板名称已修改。", "提示");
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("删除规则模板")) return;
            if (Current == null) return;
            var result = MessageBox.Show($"确认删除模板“{Current.TemplateName}”吗？删除后可通过“恢复默认”重新生成系统模板。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            // The name is captured first because LoadTemplates moves the selection, after which
            // Current refers to another template or is null.
            string deletedName = Current.TemplateName;
            _service.DeleteTemplate(Current);
            LoadTemplates();
            MessageBox.Show($"模板“{deletedName}”已删除。", "提示");
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导入规则模板")) return;
            var dlg = new OpenFileDialog { Title = "导入规则模板", Filter = "规则模板 (*.json)|*.json|所有文件 (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The reload sits inside the try, so a failure in ImportTemplate or in reloading
                // shows one error box.
                var imported = _service.ImportTemplate(dlg.FileName);
                LoadTemplates(imported.TemplateName);
                MessageBox.Show("模板已导入：" + imported.TemplateName, "导入成功");
            }
            catch (Exception ex) { MessageBox.Show("模板导入失败：\r\n" + ex.Message, "错误"); }
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("导出规则模板")) return;
            if (Current == null) return;
            // Read runs before the dialog opens. If the export is cancelled, the edits stay in the
            // in-memory template without being saved by SaveTemplate.
            Read(Current);
            var dlg = new SaveFileDialog { Title = "导出规则模板", Filter = "规则模板 (*.json)|*.json|所有文件 (*.*)|*.*", FileName = Current.TemplateName + ".json" };
            if (dlg.ShowDialog() != true) return;
            try { _service.ExportTemplate(Current, dlg.FileName); MessageBox.Show("模板已导出：\r\n" + dlg.FileName, "导出成功"); }
            catch (Exception ex) { MessageBox.Show("模板导出失败：\r\n" + ex.Message, "错误"); }
        }

        private async void Reload_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedForAsync("恢复默认规则模板")) return;
            // No Read is done here, so on-screen edits that were not saved are not written back.
            // The current name is taken before the reload so the same template can be reselected.
            _service.EnsureDefaultTemplates();
            LoadTemplates(Current?.TemplateName);
            MessageBox.Show("已重新加载模板。", "提示");
        }
    }
}
