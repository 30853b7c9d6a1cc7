/*
 * Manages after-sales records (quality checks, follow-ups, warranties, maintenance and
 * deliveries), each shown in its own grid with its own search box. Every change reloads all five
 * grids through LoadAsync. Typing in a search box is debounced through a shared cancellation
 * source. Each action handler follows the same order: load candidates, warn and stop if there are
 * none, let the user pick one, collect details in a modal dialog, then send them to
 * AfterSalesService along with the current user's id. On failure the service's error text is
 * shown; on success the grids are reloaded.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class AfterSalesView : UserControl
{
    private readonly AfterSalesService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Holds the pending debounce delay so that a newer keystroke can cancel it; it is replaced on
    /// every text change.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AfterSalesView(AfterSalesService s, AuthenticatedUser u)
    {
        InitializeComponent();
        _service = s;
        _user = u;
        // The grids are first filled only once the control is loaded, and again after each search
        // change or successful action.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Runs the five searches one after another, each filtered by the text of its own search box,
    /// so a reload refreshes every grid even when only one box changed.
    /// </summary>
    private async Task LoadAsync()
    {
        QualityGrid.ItemsSource = await _service.SearchQualityControlsAsync(QualitySearchBox.Text);
        FollowUpGrid.ItemsSource = await _service.SearchFollowUpsAsync(FollowUpSearchBox.Text);
        WarrantyGrid.ItemsSource = await _service.SearchWarrantiesAsync(WarrantySearchBox.Text);
        MaintenanceGrid.ItemsSource = await _service.SearchMaintenanceAsync(MaintenanceSearchBox.Text);
        DeliveryGrid.ItemsSource = await _service.SearchDeliveriesAsync(DeliverySearchBox.Text);
    }

    private async void SearchChanged(object s, TextChangedEventArgs e)
    {
        // Typing three characters 100 ms apart cancels the first two delays, and only the last one
        // reaches LoadAsync after 220 ms of quiet. A cancelled delay throws
        // OperationCanceledException, which is swallowed. Once the delay has passed, the reload
        // itself is not tied to the token.
        _cts?.Cancel(); _cts = new();
        try { await Task.Delay(220, _cts.Token); await LoadAsync(); } catch (OperationCanceledException) { }
    }

    private async void Quality_Click(object s, RoutedEventArgs e)
    {
        var wo = await _service.GetQualityControlWorkOrdersAsync();
        if (wo.Count == 0) { Warn("No hay OT pendientes de control de calidad."); return; }
        // Both a null pick and a dialog that is not closed with true end the handler without
        // calling the service.
        var sel = PickQuality("Seleccionar OT para control de calidad", wo); if (sel is null) return;
        var d = new QualityControlDialog { Owner = Window.GetWindow(this) };
        if (d.ShowDialog() != true) return;
        var r = await _service.RegisterQualityControlAsync(sel.Id, d.Road, d.Lights, d.Fluids, d.Leaks, d.Clean, d.Belongings, d.Notes, d.Corrective, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void FollowUp_Click(object s, RoutedEventArgs e)
    {
        var vehicles = await _service.GetVehiclesAsync(); if (vehicles.Count == 0) { Warn("No hay vehículos registrados."); return; }
        var vehicle = PickVehicle("Seleccionar vehículo", vehicles); if (vehicle is null) return;
        var d = new FollowUpDialog { Owner = Window.GetWindow(this) }; if (d.ShowDialog() != true) return;
        // The second argument is passed as null, so the chosen vehicle's id is the only value
        // taken from the selection.
        var r = await _service.CreateFollowUpAsync(vehicle.Id, null, d.Scheduled, d.Channel, d.Comments, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void CompleteFollowUp_Click(object s, RoutedEventArgs e)
    {
        // Acts on the row selected in the follow-up grid instead of opening a picker. If nothing
        // is selected, or the row is of another type, it warns and stops.
        if (FollowUpGrid.SelectedItem is not Services.Models.ServiceFollowUpListItem item) { Warn("Seleccione un seguimiento."); return; }
        var d = new FollowUpCompleteDialog { Owner = Window.GetWindow(this) }; if (d.ShowDialog() != true) return;
        var r = await _service.CompleteFollowUpAsync(item.Id, d.Score, d.Issue, d.Comments, d.Resolution, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void Deliver_Click(object s, RoutedEventArgs e)
    {
        var wo = await _service.GetDeliverableWorkOrdersAsync(); if (wo.Count == 0) { Warn("No hay órdenes completadas pendientes de entrega o control de calidad aprobado."); return; }
        var sel = Pick("Seleccionar OT", wo); if (sel is null) return;
        var d = new DeliveryDialog { Owner = Window.GetWindow(this) }; if (d.ShowDialog() != true) return;
        var r = await _service.DeliverAsync(sel.Id, d.Mileage, d.DeliveredTo, d.ConditionNotes, d.CustomerNotes, d.Accepted, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void Warranty_Click(object s, RoutedEventArgs e)
    {
        var wo = await _service.GetCompletedWorkOrdersAsync();
        if (wo.Count == 0) { Warn("No hay órdenes completadas para garantía."); return; }
        // Warranty candidates come from the completed-orders query but use the same option type
        // and picker as deliveries.
        var sel = Pick("Seleccionar OT para garantía", wo); if (sel is null) return;
        var d = new WarrantyDialog { Owner = Window.GetWindow(this) }; if (d.ShowDialog() != true) return;
        var r = await _service.CreateWarrantyAsync(sel.Id, d.WarrantyType, d.Description, d.Months, d.MileageLimit, d.Notes, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void Maintenance_Click(object s, RoutedEventArgs e)
    {
        var vehicles = await _service.GetVehiclesAsync();
        if (vehicles.Count == 0) { Warn("No hay vehículos registrados."); return; }
        var vehicle = PickVehicle("Seleccionar vehículo", vehicles); if (vehicle is null) return;
        // The dialog is built with the chosen vehicle's recorded mileage, and the dialog's own
        // Mileage value is what gets saved.
        var d = new MaintenanceDialog(vehicle.Mileage) { Owner = Window.GetWindow(this) }; if (d.ShowDialog() != true) return;
        var r = await _service.AddMaintenanceAsync(vehicle.Id, null, d.Mileage, d.ServiceType, d.Description, d.NextDate, d.NextMileage, d.Notes, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    /// <summary>
    /// Each picker wrapper opens the shared picker owned by this control's window, and callers
    /// treat a null result as the user abandoning the action.
    /// </summary>
    private Services.Models.DeliverableWorkOrderOption? Pick(string t, List<Services.Models.DeliverableWorkOrderOption> d) => PickerWindow.Pick(t, d, Window.GetWindow(this));
    private Services.Models.VehicleOption? PickVehicle(string t, List<Services.Models.VehicleOption> d) => PickerWindow.Pick(t, d, Window.GetWindow(this));
    private Services.Models.QualityControlWorkOrderOption? PickQuality(string t, List<Services.Models.QualityControlWorkOrderOption> d) => PickerWindow.Pick(t, d, Window.GetWindow(this));
    /// <summary>
    /// Falls back to a generic message when the service returns no error text.
    /// </summary>
    private static void Warn(string? t) => ModernDialog.Show(t ?? "Operación no completada.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
}
