/*
 * Reception list with search, create, edit, detail view and status change. Create and edit both
 * pass the vehicles found by an empty search to ReceptionDialog. SaveAsync then sends the dialog's
 * reception and its new photo files to ReceptionService. Double-clicking a row opens a detail
 * window. Each successful change reloads the list, and failures show a warning instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class ReceptionsView : UserControl
{
    private readonly ReceptionService _service;
    private readonly VehicleService _vehicleService;
    private readonly AuthenticatedUser _user;

    public ReceptionsView(ReceptionService service, VehicleService vehicleService, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _vehicleService = vehicleService;
        _user = user;
        // Statuses that SetStatus_Click can apply to the selected reception; the first one starts
        // selected.
        StatusCombo.ItemsSource = new[] { "Recibido", "Esperando diagnóstico", "Esperando aprobación", "Esperando piezas", "En proceso", "Listo para entregar", "Entregado", "Cancelado" };
        StatusCombo.SelectedIndex = 0;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync() => ReceptionGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) await LoadAsync(); }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // An empty search text supplies the vehicles the dialog can choose from.
        var dialog = new ReceptionDialog(await _vehicleService.SearchAsync(string.Empty)) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await SaveAsync(dialog);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (ReceptionGrid.SelectedItem is not VehicleReceptionListItem row) { Warn("Seleccione una recepción."); return; }
        // The grid row is only a list item, so the full reception is loaded by Id before editing.
        // It may have been removed since the list was filled.
        var reception = await _service.GetAsync(row.Id);
        if (reception is null) { Warn("Recepción no encontrada."); return; }
        var dialog = new ReceptionDialog(await _vehicleService.SearchAsync(string.Empty), reception) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await SaveAsync(dialog);
    }

    private async Task SaveAsync(ReceptionDialog dialog)
    {
        // New and edited receptions go through the same save, together with the dialog's new photo
        // files.
        var result = await _service.SaveAsync(dialog.Reception, dialog.NewPhotoFiles, _user.Id);
        if (!result.Success) { Warn(result.Error); return; }
        await LoadAsync();
    }

    private async void ReceptionGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ReceptionGrid.SelectedItem is not VehicleReceptionListItem row) return;
        var reception = await _service.GetAsync(row.Id);
        if (reception is null) { Warn("Recepción no encontrada."); return; }
        new ReceptionDetailWindow(reception) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void SetStatus_Click(object sender, RoutedEventArgs e)
    {
        if (ReceptionGrid.SelectedItem is not VehicleReceptionListItem row) { Warn("Seleccione una recepción."); return; }
        // Sends the selected status text; with nothing selected, an empty string is sent.
        var result = await _service.SetStatusAsync(row.Id, StatusCombo.SelectedItem as string ?? string.Empty, _user.Id);
        if (!result.Success) { Warn(result.Error); return; }
        await LoadAsync();
    }

    /// <summary>
    /// A null service error is replaced with a generic message.
    /// </summary>
    private static void Warn(string? message) => ModernDialog.Show(message ?? "Operación no completada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
}
