/*
 * Lets the user assign a maintenance plan to a vehicle: both lists are filled from the service
 * once the window loads, and Save sends the chosen pair with the optional last date and mileage,
 * accepting the dialog only when the service reports success.
 */
using System.Windows;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class VehicleMaintenancePlanWindow : Window
{
    private readonly MaintenancePlanService _service;
    private readonly int _userId;

    public VehicleMaintenancePlanWindow(MaintenancePlanService service, int userId)
    {
        InitializeComponent();
        _service = service;
        _userId = userId;

        Loaded += async (_, _) =>
        {
            VehicleCombo.ItemsSource = await _service.GetVehicleOptionsAsync();
            PlanCombo.ItemsSource = await _service.GetPlanOptionsAsync();
        };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (VehicleCombo.SelectedItem is not MaintenanceVehicleOption vehicle
            || PlanCombo.SelectedItem is not MaintenancePlanOption plan)
        {
            ModernDialog.Show("Seleccione vehículo y plan.", "LorveVo");
            return;
        }

        // Empty or non-numeric text, such as "12a", becomes a null mileage rather than an error.
        int? mileage = int.TryParse(LastMileageBox.Text, out var km) ? km : null;
        var result = await _service.AssignAsync(vehicle.Id, plan.Id, LastDatePicker.SelectedDate, mileage, null, _userId);

        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo");
            return;
        }

        // Setting DialogResult closes the window as accepted.
        DialogResult = true;
    }
}
