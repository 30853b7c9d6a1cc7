/*
 * Collects a new appointment in a modal window. The constructor is given customer and vehicle
 * lists, and choosing a customer narrows the vehicle list to that customer's vehicles. Save checks
 * the inputs in a fixed order, warns on the first failure and keeps the window open. Only when
 * every check passes does it fill the result properties and set DialogResult to true, so callers
 * read them after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class AppointmentDialog : Window
{
    /// <summary>
    /// The full vehicle list is kept so that each customer change can filter it again.
    /// </summary>
    private readonly List<AgendaVehicleOption> _vehicles;
    public int CustomerId { get; private set; }
    public int? VehicleId { get; private set; }
    public DateTime ScheduledLocal { get; private set; }
    public int DurationMinutes { get; private set; }
    /// <summary>
    /// These text properties read their boxes live and trimmed, so they reflect current input
    /// rather than values fixed at save.
    /// </summary>
    public string ServiceType => ServiceBox.Text.Trim();
    public string Reason => ReasonBox.Text.Trim();
    public string Notes => NotesBox.Text.Trim();

    public AppointmentDialog(List<AgendaCustomerOption> customers, List<AgendaVehicleOption> vehicles)
    {
        InitializeComponent();
        _vehicles = vehicles;
        CustomerBox.ItemsSource = customers;
        CustomerBox.SelectedIndex = customers.Count > 0 ? 0 : -1;
        DateBox.SelectedDate = DateTime.Today.AddDays(1);
    }

    private void CustomerBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (CustomerBox.SelectedItem is not AgendaCustomerOption c)
        {
            VehicleBox.ItemsSource = null;
            return;
        }
        // For example, when customer 5 is selected, only vehicles with CustomerId 5 are listed;
        // the first is preselected, or none if the list is empty.
        var filtered = _vehicles.Where(v => v.CustomerId == c.Id).ToList();
        VehicleBox.ItemsSource = filtered;
        VehicleBox.SelectedIndex = filtered.Count > 0 ? 0 : -1;
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        if (CustomerBox.SelectedItem is not AgendaCustomerOption customer)
        {
            Warn("Seleccione un cliente.");
            return;
        }
        if (!DateBox.SelectedDate.HasValue)
        {
            Warn("Seleccione una fecha.");
            return;
        }
        // Needs exactly two-digit hours and minutes: "14:30" passes, "9:30" fails.
        if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var t))
        {
            Warn("Hora inválida. Use HH:mm, por ejemplo 14:30.");
            return;
        }
        // Non-numeric, zero and negative durations are rejected.
        if (!int.TryParse(DurationBox.Text, out var duration) || duration <= 0)
        {
            Warn("Duración inválida.");
            return;
        }
        if (string.IsNullOrWhiteSpace(ServiceType) || string.IsNullOrWhiteSpace(Reason))
        {
            Warn("Servicio y motivo son obligatorios.");
            return;
        }

        CustomerId = customer.Id;
        // The vehicle is optional; this stays null when none is selected.
        VehicleId = (VehicleBox.SelectedItem as AgendaVehicleOption)?.Id;
        // The date at midnight plus the parsed time, so 14:30 becomes that day at 14:30.
        ScheduledLocal = DateBox.SelectedDate.Value.Date + t;
        DurationMinutes = duration;
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    private static void Warn(string t) => ModernDialog.Show(t, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
}
