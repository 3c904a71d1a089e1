/*
 * Shows the license status and expiry date, read once from a new LicenseService at construction,
 * with the date formatted as yyyy-MM-dd.
 */
using System.Windows.Controls;
using DordeTix.Services;

namespace DordeTix.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();

            var license = new LicenseService();
            var info = license.GetLicenseInfo();
            StatusText.Text = info.Status;
            ExpireText.Text = info.ExpireDate.ToString("yyyy-MM-dd");
        }
    }
}
