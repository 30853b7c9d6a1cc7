/*
 * Runs the production validation report when the view loads and on each Run click. The user must
 * be an administrator or hold PRODUCTION.VALIDATION. The report then fills the grid, the OK,
 * warning and error counts, the generation time and the overall status.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class ProductionValidationView : UserControl
{
    private readonly ProductionValidationService _service;
    private readonly AuthenticatedUser _user;

    public ProductionValidationView(ProductionValidationService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RunAsync();
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        if (!_user.IsAdministrator && !_user.HasPermission("PRODUCTION.VALIDATION"))
        {
            ModernDialog.Show("No tiene permiso para ejecutar la validación integral.");
            return;
        }

        try
        {
            StatusText.Text = "Validando...";
            var report = await _service.RunAsync();
            ItemsGrid.ItemsSource = report.Items;
            OkText.Text = report.OkCount.ToString();
            WarningText.Text = report.WarningCount.ToString();
            ErrorText.Text = report.ErrorCount.ToString();
            GeneratedText.Text = report.GeneratedAtLocal.ToString("g");
            StatusText.Text = report.OverallStatus;
        }
        catch (Exception ex)
        {
            // Any failure sets the status to ERROR and shows the innermost exception's message.
            // The grid and counters keep their previous values.
            StatusText.Text = "ERROR";
            ModernDialog.Show(ex.GetBaseException().Message, "Validación integral", icon: MessageBoxImage.Error);
        }
    }
}
