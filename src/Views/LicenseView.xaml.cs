/*
 * Shows product, machine, customer, expiry, version and status details from LicenseService. It
 * also runs online activation or re-verification. After either call succeeds, the hosting
 * MainWindow is told to move on through NavigateAfterLicenseSuccess. Refresh re-reads the license
 * info after each server call, so the fields match the service's state.
 */
using DordeTix.Models;
using DordeTix.Services;
using System.Windows;
using System.Windows.Controls;

namespace DordeTix.Views
{
    public partial class LicenseView : UserControl
    {
        private readonly LicenseService _service = new LicenseService();

        public LicenseView()
        {
            InitializeComponent();
            Refresh();
        }

        /// <summary>
        /// A message passed in replaces the stored info.Message, so the text from the last server
        /// reply stays visible. A blank customer name is shown as "-".
        /// </summary>
        private void Refresh(string? message = null)
        {
            var info = _service.GetLicenseInfo();
            ProductText.Text = $"{info.ProductName} / {info.ProductCode}";
            MachineText.Text = info.MachineCode;
            StatusText.Text = info.Status;
            CustomerText.Text = string.IsNullOrWhiteSpace(info.CustomerName) ? "-" : info.CustomerName;
            ExpireText.Text = info.ExpireDate.ToString("yyyy-MM-dd");
            VersionText.Text = info.Version;
            MessageText.Text = message ?? info.Message;
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole request, so one activation cannot overlap
            // another.
            ActivateButton.IsEnabled = false;
            MessageText.Text = "正在连接授权服务器，请稍候...";

            try
            {
                var result = await _service.ActivateOnlineAsync(CodeBox.Text);
                var (ok, msg) = result;
                MessageBox.Show(msg, ok ? "激活成功" : "激活失败", MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // The panel is refreshed after the dialog closes, so it shows the state after
                // activation along with the server's message.
                Refresh(msg);
                if (ok && Window.GetWindow(this) is MainWindow main)
                {
                    main.NavigateAfterLicenseSuccess();
                }
            }
            finally
            {
                // The finally block re-enables the button whether activation succeeds, fails or
                // throws.
                ActivateButton.IsEnabled = true;
            }
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            MessageText.Text = "正在重新校验授权...";
            // A manual re-check asks the server and does not fall back on the offline grace. Unlike
            // activation, no button is disabled here, so repeated clicks can overlap.
            var result = await _service.VerifyOnlineAsync(allowOfflineGrace: false);
            var (ok, msg) = result;
            MessageBox.Show(msg, ok ? "授权正常" : "授权异常", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Refresh(msg);
            if (ok && Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateAfterLicenseSuccess();
            }
        }

        /// <summary>
        /// The machine code is copied from the displayed text, so it is the value from the last
        /// Refresh.
        /// </summary>
        private void CopyMachine_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(MachineText.Text);
            MessageBox.Show("机器码已复制。", "提示");
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
