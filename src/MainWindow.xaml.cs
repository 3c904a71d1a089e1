/*
 * Hosts the main window: it picks the start page from the locally read license info, rechecks
 * authorization through EnsureAuthorizedAsync once loaded, and gates protected pages behind that
 * check before navigating. Navigate swaps in a new view, sets the title from PageName and
 * refreshes the license status line; the two public methods let other views redirect after license
 * success or failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DordeTix.Services;
using DordeTix.Views;

namespace DordeTix
{
    public partial class MainWindow : Window
    {
        private readonly LicenseService _licenseService = new();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            // The initial page uses only the local license info; the async authorization check
            // runs later, in the Loaded handler.
            Navigate(_licenseService.GetLicenseInfo().IsValid ? "Dashboard" : "License");
            RefreshLicenseText();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var info = _licenseService.GetLicenseInfo();
            if (info.IsValid)
            {
                var serverOk = await _licenseService.EnsureAuthorizedAsync("启动校验", false);
                if (!serverOk)
                {
                    // On failure the user is moved to the license page, even if the constructor
                    // already showed the dashboard.
                    Navigate("License");
                }
                RefreshLicenseText();
            }
        }

        private async void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                if (RequiresAuthorization(tag))
                {
                    // The label joins 打开 with the page name, so the tag Audit gives 打开暗标审查.
                    var ok = await _licenseService.EnsureAuthorizedAsync("打开" + PageName(tag), true);
                    if (!ok)
                    {
                        Navigate("License");
                        return;
                    }
                }
                Navigate(tag);
            }
        }

        private static bool RequiresAuthorization(string tag)
        {
            // Dashboard and License need no check, so the license page stays reachable when
            // authorization fails.
            return tag is "Audit" or "Normalize" or "Template" or "Dictionary";
        }

        private static string PageName(string tag)
        {
            return tag switch
            {
                "Audit" => "暗标审查",
                "Normalize" => "一键规范化",
                "Template" => "规则模板",
                "Dictionary" => "词库管理",
                "License" => "授权中心",
                _ => "首页工作台"
            };
        }

        private void Navigate(string tag)
        {
            // Each navigation builds a fresh view, so page state is not kept between visits;
            // unknown tags fall back to the dashboard.
            MainContent.Content = tag switch
            {
                "Audit" => new AuditView(),
                "Normalize" => new NormalizeView(),
                "Template" => new TemplateView(),
                "Dictionary" => new DictionaryView(),
                "License" => new LicenseView(),
                _ => new DashboardView()
            };
            PageTitle.Text = PageName(tag);
            RefreshLicenseText();
        }

        public void NavigateAfterLicenseSuccess()
        {
            Navigate("Dashboard");
            RefreshLicenseText();
        }

        public void NavigateAfterLicenseRequired()
        {
            Navigate("License");
            RefreshLicenseText();
        }

        private void RefreshLicenseText()
        {
            var info = _licenseService.GetLicenseInfo();
            LicenseStatusText.Text = $"授权状态：{info.Status}    客户：{(string.IsNullOrWhiteSpace(info.CustomerName) ? "-" : info.CustomerName)}    到期：{info.ExpireDate:yyyy-MM-dd}";
        }
    }
}
