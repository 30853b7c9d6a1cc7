/*
 * Lists vehicle key-custody records with summary counters and lets permitted users open, relocate
 * or release a custody. LoadAsync reloads both grid and counters on Loaded, on refresh, on
 * toggling history and after each successful write. Typing in the search box reloads only the
 * grid, after a cancellable 250 ms pause. Edit rights are applied once, by enabling or disabling
 * the three action buttons in the constructor, and the click handlers do not check them again.
 */
using System.Windows;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class VehicleCustodyView : System.Windows.Controls.UserControl
{
    private readonly VehicleCustodyService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Shared by successive search keystrokes; each new one cancels the previous wait or search.
    /// </summary>
    private CancellationTokenSource? _cts;

    public VehicleCustodyView(VehicleCustodyService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;

        var canEdit = user.IsAdministrator || user.HasPermission("VEHICLE_CUSTODY.EDIT");
        NewButton.IsEnabled = EditButton.IsEnabled = ReleaseButton.IsEnabled = canEdit;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Comparing with true passes false for both the unchecked and the indeterminate (null)
        // state.
        CustodyGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text, HistoryCheck.IsChecked == true);
        var summary = await _service.GetSummaryAsync();
        VehiclesText.Text = summary.VehiclesInCustody.ToString();
        KeysText.Text = summary.KeysInCustody.ToString();
        NoSpotText.Text = summary.WithoutParkingSpot.ToString();
        TodayText.Text = summary.ReceivedToday.ToString();
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var options = await _service.GetVehicleOptionsAsync();
        // With no options there is nothing to attach a custody to, so the dialog is not opened.
        if (options.Count == 0) { Warn("No hay recepciones activas disponibles para abrir una nueva custodia."); return; }
        var dialog = new VehicleCustodyDialog(options) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // Vehicle and reception come from the option picked in the dialog; the grid reloads only
        // on success.
        var result = await _service.CreateAsync(
            dialog.VehicleId, dialog.ReceptionId, dialog.KeyTag, dialog.ParkingZone, dialog.ParkingSpot,
            dialog.KeyLocation, dialog.Notes, _user.Id);
        if (!result.Success) Warn(result.Error);
        else await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (CustodyGrid.SelectedItem is not VehicleCustodyListItem selected) { Warn("Seleccione un registro."); return; }
        // A non-null ReleasedAtLocal marks a closed custody, which can be neither edited nor
        // released again.
        if (selected.ReleasedAtLocal is not null) { Warn("La custodia seleccionada ya fue cerrada."); return; }
        var dialog = new VehicleCustodyDialog(selected) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        var result = await _service.UpdateLocationAsync(
            selected.Id, dialog.KeyTag, dialog.ParkingZone, dialog.ParkingSpot, dialog.KeyLocation, dialog.Notes, _user.Id);
        if (!result.Success) Warn(result.Error);
        else await LoadAsync();
    }

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        if (CustodyGrid.SelectedItem is not VehicleCustodyListItem selected) { Warn("Seleccione un registro."); return; }
        if (selected.ReleasedAtLocal is not null) { Warn("La custodia ya está cerrada."); return; }
        if (ModernDialog.Show($"¿Confirmar entrega de {selected.VehicleDisplay} y cierre de la custodia de llave?",
                "LorveVo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var result = await _service.ReleaseAsync(selected.Id, _user.Id);
        if (!result.Success) Warn(result.Error);
        else await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private async void HistoryCheck_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, _cts.Token);
            // Unlike LoadAsync, this passes the token into the search too, so a newer keystroke
            // can cancel a search in flight; the summary counters are left unchanged.
            CustodyGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text, HistoryCheck.IsChecked == true, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Service results may carry a null Error; a generic message is shown then.
    /// </summary>
    private static void Warn(string? text) =>
        ModernDialog.Show(text ?? "Operación no completada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
}
