/*
 * Runs an environment readiness check and shows the results as a grid of individual checks, an
 * overall ready or needs-review status, and runtime and SQL Server details. It can also write a
 * support ZIP bundle to a path the user chooses and then rerun the check. Both actions need
 * administrator rights or the ENVIRONMENT.DIAGNOSTICS permission, and StatusText serves as the
 * shared progress and outcome label for both.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class EnvironmentView : UserControl
{
    private readonly EnvironmentDiagnosticService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Created here rather than passed in; it builds the support bundles and also records errors
    /// from that step.
    /// </summary>
    private readonly ProductionSupportService _support = new();

    public EnvironmentView(EnvironmentDiagnosticService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        // The check runs as soon as the view is shown, so a user without permission sees the
        // denial message at that point.
        Loaded += async (_, _) => await RunAsync();
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async void Support_Click(object sender, RoutedEventArgs e)
    {
        if (!_user.IsAdministrator && !_user.HasPermission("ENVIRONMENT.DIAGNOSTICS"))
        {
            ModernDialog.Show("No tiene permiso para generar el paquete de soporte.");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar paquete de soporte de WELNETIX Solution",
            Filter = "Paquete ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"LorveVo_Soporte_{DateTime.Now:yyyyMMdd_HHmm}.zip"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The status is set before awaiting so progress is visible; on success the following
            // RunAsync overwrites it with the new readiness status.
            StatusText.Text = "Generando soporte...";
            string path = await _support.CreateSupportBundleAsync(dialog.FileName);
            ModernDialog.Show(
                $"Paquete de soporte generado correctamente.\n\n{path}\n\nNo contiene contraseñas, seriales ni la cadena de conexión completa.",
                icon: MessageBoxImage.Information);
            await RunAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "ERROR";
            // The failure is logged through the support service before it is shown, and the base
            // exception's message is displayed so the innermost cause appears rather than a
            // wrapper.
            _support.WriteError("SupportBundle", ex);
            ModernDialog.Show(ex.GetBaseException().Message, "Paquete de soporte", icon: MessageBoxImage.Error);
        }
    }

    private async Task RunAsync()
    {
        if (!_user.IsAdministrator && !_user.HasPermission("ENVIRONMENT.DIAGNOSTICS"))
        {
            ModernDialog.Show("No tiene permiso para ejecutar el diagnóstico del entorno.");
            return;
        }

        try
        {
            StatusText.Text = "Comprobando...";
            var result = await _service.RunAsync();
            ChecksGrid.ItemsSource = result.Checks;
            // The banner text depends only on Ready; the rows in the checks grid show which checks
            // need attention.
            StatusText.Text = result.Ready ? "LISTO PARA PRODUCCIÓN" : "REQUIERE REVISIÓN";
            RuntimeText.Text = $"{result.MachineName} · {result.FrameworkDescription} · {result.ProcessArchitecture}";
            SqlText.Text = result.SqlServer + " · " + result.Database;
        }
        catch (Exception ex)
        {
            // Unlike the bundle path, errors from the check are only shown and are not written to
            // the support log.
            StatusText.Text = "ERROR";
            ModernDialog.Show(ex.Message, "Diagnóstico", icon: System.Windows.MessageBoxImage.Error);
        }
    }
}
