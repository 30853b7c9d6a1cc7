/*
 * Shows appointments and reminders for the agenda. The appointment list is filtered by search text
 * and an optional day, and the reminder list by text alone. Maintenance reminders are synced on
 * load and on demand. Creating, changing and completing items all go through AgendaService with
 * the current user's id, showing the error on failure and reloading both grids on success.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class AgendaView : UserControl
{
    private readonly AgendaService _service;
    private readonly AuthenticatedUser _user;
    private CancellationTokenSource? _cts;

    public AgendaView(AgendaService s, AuthenticatedUser u)
    {
        InitializeComponent();
        _service = s;
        _user = u;
        // The reminder sync is awaited before the first load, so reminders it creates already
        // appear in the initial listing.
        Loaded += async (_, _) => { await _service.SyncMaintenanceRemindersAsync(_user.Id); await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        // The selected day is passed along with the text filter; ClearDay_Click sets it back to
        // null.
        AppointmentGrid.ItemsSource = await _service.SearchAppointmentsAsync(AppointmentSearchBox.Text, DayFilter.SelectedDate);
        ReminderGrid.ItemsSource = await _service.SearchRemindersAsync(ReminderSearchBox.Text);
    }

    private async void SearchChanged(object s, TextChangedEventArgs e)
    {
        // Uses the same 220 ms debounce as the after-sales search. Each change cancels the
        // previous wait, and only a quiet period triggers a reload of both grids.
        _cts?.Cancel(); _cts = new();
        try { await Task.Delay(220, _cts.Token); await LoadAsync(); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Date changes reload at once, without the debounce.
    /// </summary>
    private async void DayFilter_Changed(object s, SelectionChangedEventArgs e) => await LoadAsync();
    private async void ClearDay_Click(object s, RoutedEventArgs e) { DayFilter.SelectedDate = null; await LoadAsync(); }

    private async void NewAppointment_Click(object s, RoutedEventArgs e)
    {
        var customers = await _service.GetCustomersAsync();
        if (customers.Count == 0) { Warn("No hay clientes activos."); return; }
        // Vehicles are fetched without an emptiness check, so only a missing customer list blocks
        // the dialog.
        var vehicles = await _service.GetVehiclesAsync();
        var dlg = new AppointmentDialog(customers, vehicles) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var r = await _service.CreateAppointmentAsync(dlg.CustomerId, dlg.VehicleId, dlg.ScheduledLocal, dlg.DurationMinutes, dlg.ServiceType, dlg.Reason, dlg.Notes, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    /// <summary>
    /// Shared by the five status buttons, each of which passes a fixed status string. With no
    /// appointment selected it warns and stops. Otherwise the service decides whether the change
    /// succeeds, and any error is shown instead of reloading.
    /// </summary>
    private async Task ChangeAsync(string status)
    {
        if (AppointmentGrid.SelectedItem is not Services.Models.AppointmentListItem item) { Warn("Seleccione una cita."); return; }
        var r = await _service.ChangeAppointmentStatusAsync(item.Id, status, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private async void Confirm_Click(object s, RoutedEventArgs e) => await ChangeAsync("Confirmada");
    private async void InShop_Click(object s, RoutedEventArgs e) => await ChangeAsync("En taller");
    private async void Complete_Click(object s, RoutedEventArgs e) => await ChangeAsync("Completada");
    private async void NoShow_Click(object s, RoutedEventArgs e) => await ChangeAsync("No asistió");
    private async void CancelAppointment_Click(object s, RoutedEventArgs e) => await ChangeAsync("Cancelada");

    private async void Sync_Click(object s, RoutedEventArgs e)
    {
        // The returned count is the number of new reminders, which is shown before the grids
        // reload.
        var count = await _service.SyncMaintenanceRemindersAsync(_user.Id);
        ModernDialog.Show($"Sincronización terminada: {count} recordatorio(s) nuevo(s).", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.None);
        await LoadAsync();
    }

    private async void CompleteReminder_Click(object s, RoutedEventArgs e)
    {
        // Requires a reminder to be selected in its grid; otherwise it warns and stops.
        if (ReminderGrid.SelectedItem is not Services.Models.ReminderListItem item) { Warn("Seleccione un recordatorio."); return; }
        var r = await _service.CompleteReminderAsync(item.Id, _user.Id);
        if (!r.Success) Warn(r.Error); else await LoadAsync();
    }

    private static void Warn(string? t) => ModernDialog.Show(t ?? "Operación no completada.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
}
