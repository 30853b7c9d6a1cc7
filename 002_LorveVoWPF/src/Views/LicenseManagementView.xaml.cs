/*
 * Shows the machine's license state by taking a snapshot from LicenseService.Evaluate and copying
 * its fields into text blocks and a colored status badge. The snapshot is re-read when the control
 * loads, when Refresh is clicked and after the activation dialog closes, so what is shown is only
 * as current as the last call. Activation is allowed for administrators or holders of
 * SETTINGS.EDIT, and the machine ID can be copied to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorveVo.Core.Models;
using LorveVo.Security;

namespace LorveVo.WPF.Views;

public partial class LicenseManagementView : UserControl
{
    private readonly LicenseService _licenseService;
    private readonly AuthenticatedUser _user;

    public LicenseManagementView(LicenseService licenseService, AuthenticatedUser user)
    {
        InitializeComponent();
        _licenseService = licenseService;
        _user = user;
        // Checked once at construction, so a later change in the user's permissions is not
        // reflected until a new view is built.
        ActivateButton.IsEnabled = user.IsAdministrator || user.HasPermission("SETTINGS.EDIT");
        Loaded += (_, _) => RefreshState();
    }

    private void RefreshState()
    {
        var evaluation = _licenseService.Evaluate();
        MachineIdText.Text = evaluation.MachineId;
        LicenseTypeText.Text = string.IsNullOrWhiteSpace(evaluation.LicenseType) ? "—" : evaluation.LicenseType;
        // With no expiry date, an active license reads as having no expiry and any other status
        // shows a dash; a stored UTC date is converted to local time before formatting.
        ExpiresText.Text = evaluation.ExpiresUtc == null
            ? evaluation.Status == LicenseStatusKind.Active ? "Sin vencimiento" : "—"
            : evaluation.ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        // The trial day count is shown only while the status is Trial.
        TrialDaysText.Text = evaluation.Status == LicenseStatusKind.Trial
            ? evaluation.TrialDaysRemaining.ToString()
            : "—";
        MessageText.Text = evaluation.Message;

        // Statuses not listed fall to the default arm, whose label depends on
        // RequiresRevalidation.
        var (text, background, foreground) = evaluation.Status switch
        {
            LicenseStatusKind.Active => ("ACTIVA", Color.FromRgb(236, 253, 245), Color.FromRgb(4, 120, 87)),
            LicenseStatusKind.Trial => ("PRUEBA", Color.FromRgb(239, 246, 255), Color.FromRgb(29, 78, 216)),
            LicenseStatusKind.Expired => ("VENCIDA", Color.FromRgb(254, 242, 242), Color.FromRgb(185, 28, 28)),
            LicenseStatusKind.Blocked => ("REQUIERE REVISIÓN", Color.FromRgb(255, 247, 237), Color.FromRgb(194, 65, 12)),
            _ => (
                evaluation.RequiresRevalidation ? "REVALIDACIÓN" : "REQUIERE ACTIVACIÓN",
                Color.FromRgb(255, 247, 237),
                Color.FromRgb(194, 65, 12)
            )
        };

        StatusText.Text = text;
        StatusBadge.Background = new SolidColorBrush(background);
        StatusText.Foreground = new SolidColorBrush(foreground);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshState();

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        // Blank text means nothing is copied and no message appears.
        if (!string.IsNullOrWhiteSpace(MachineIdText.Text))
        {
            Clipboard.SetText(MachineIdText.Text);
            ModernDialog.Show("Machine ID copiado al portapapeles.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // A fresh evaluation is passed to the dialog instead of reusing the one on screen.
        var evaluation = _licenseService.Evaluate();
        var window = new ActivationWindow(_licenseService, evaluation)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        // Runs whatever the dialog returned, so an activation shows without a manual refresh.
        RefreshState();
    }
}
