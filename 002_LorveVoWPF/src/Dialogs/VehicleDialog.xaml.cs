/*
 * Creates or edits a vehicle on a private working copy, so cancelling leaves any vehicle passed in
 * unchanged. The owner list keeps active customers plus the vehicle's current owner, even if that
 * owner is inactive. Save validates the owner, the required texts and the optional numbers before
 * writing any field to the copy. The caller reads the Vehicle property after a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorveVo.Core.Entities;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class VehicleDialog : Window
{
    public Vehicle Vehicle { get; }

    public VehicleDialog(IReadOnlyList<CustomerListItem> customers, Vehicle? vehicle = null, int? preselectedCustomerId = null)
    {
        InitializeComponent();
        // Example: for a vehicle owned by inactive customer 7, customer 7 stays in the list so the
        // current owner can still be shown and kept.
        CustomerCombo.ItemsSource = customers
            .Where(x => x.IsActive || x.Id == vehicle?.CustomerId)
            .ToList();
        // A field-by-field copy; RowVersion.ToArray makes a new array, so the copy does not share
        // the caller's byte buffer.
        Vehicle = vehicle is null
            ? new Vehicle()
            : new Vehicle
            {
                Id = vehicle.Id,
                CustomerId = vehicle.CustomerId,
                Vin = vehicle.Vin,
                LicensePlate = vehicle.LicensePlate,
                Make = vehicle.Make,
                Model = vehicle.Model,
                Year = vehicle.Year,
                Engine = vehicle.Engine,
                Color = vehicle.Color,
                Mileage = vehicle.Mileage,
                IsActive = vehicle.IsActive,
                CreatedAtUtc = vehicle.CreatedAtUtc,
                UpdatedAtUtc = vehicle.UpdatedAtUtc,
                RowVersion = vehicle.RowVersion.ToArray()
            };

        HeaderText.Text = Vehicle.Id == 0 ? "Nuevo vehículo" : "Editar vehículo";
        // Uses the existing owner when CustomerId is positive, otherwise the preselected id; a
        // null preselection leaves the combo empty.
        CustomerCombo.SelectedValue = Vehicle.CustomerId > 0 ? Vehicle.CustomerId : preselectedCustomerId;
        PlateBox.Text = Vehicle.LicensePlate;
        VinBox.Text = Vehicle.Vin;
        MakeBox.Text = Vehicle.Make;
        ModelBox.Text = Vehicle.Model;
        YearBox.Text = Vehicle.Year?.ToString() ?? string.Empty;
        MileageBox.Text = Vehicle.Mileage?.ToString() ?? string.Empty;
        EngineBox.Text = Vehicle.Engine ?? string.Empty;
        ColorBox.Text = Vehicle.Color ?? string.Empty;
        ActiveCheck.IsChecked = Vehicle.IsActive;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // The pattern needs SelectedValue to be a boxed int; with no selection it is null, which
        // fails and shows the owner error.
        if (CustomerCombo.SelectedValue is not int customerId)
        {
            ErrorText.Text = "Debe seleccionar el propietario.";
            return;
        }

        if (string.IsNullOrWhiteSpace(PlateBox.Text) || string.IsNullOrWhiteSpace(MakeBox.Text) || string.IsNullOrWhiteSpace(ModelBox.Text))
        {
            ErrorText.Text = "Placa, marca y modelo son obligatorios.";
            return;
        }

        // Year and mileage are optional: blank gives null, and any other text must parse as an
        // integer. For example, "2019" gives 2019 and "20k" stops with an error.
        int? year = null;
        int? mileage = null;
        if (!string.IsNullOrWhiteSpace(YearBox.Text))
        {
            if (!int.TryParse(YearBox.Text, out var y))
            {
                ErrorText.Text = "El año debe ser numérico.";
                return;
            }
            year = y;
        }

        if (!string.IsNullOrWhiteSpace(MileageBox.Text))
        {
            if (!int.TryParse(MileageBox.Text, out var km))
            {
                ErrorText.Text = "El kilometraje debe ser numérico.";
                return;
            }
            mileage = km;
        }

        // Fields are written only after every check passes, so a failed save leaves the copy as it
        // was. Texts are stored exactly as typed.
        Vehicle.CustomerId = customerId;
        Vehicle.LicensePlate = PlateBox.Text;
        Vehicle.Vin = VinBox.Text;
        Vehicle.Make = MakeBox.Text;
        Vehicle.Model = ModelBox.Text;
        Vehicle.Year = year;
        Vehicle.Mileage = mileage;
        Vehicle.Engine = EngineBox.Text;
        Vehicle.Color = ColorBox.Text;
        // IsChecked is nullable; an indeterminate state counts as inactive.
        Vehicle.IsActive = ActiveCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
