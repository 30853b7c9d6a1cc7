/*
 * Read-only detail window for one vehicle: the constructor copies the vehicle's fields into text
 * blocks and substitutes placeholder text when an optional value is blank, absent or null, and the
 * close button only closes the window.
 */
using System.Windows;
using LorveVo.Core.Entities;

namespace LorveVo.WPF.Dialogs;

public partial class Vehicle360Window : Window
{
    public Vehicle360Window(Vehicle vehicle)
    {
        InitializeComponent();
        VehicleTitle.Text = $"{vehicle.Make} {vehicle.Model}";
        VehicleSubtitle.Text = $"Ficha 360° · {vehicle.LicensePlate}";
        PlateText.Text = vehicle.LicensePlate;
        VinText.Text = string.IsNullOrWhiteSpace(vehicle.Vin) ? "No registrado" : vehicle.Vin;
        YearText.Text = vehicle.Year?.ToString() ?? "No registrado";
        StatusText.Text = vehicle.IsActive ? "Activo" : "Inactivo";
        OwnerText.Text = vehicle.Customer is null ? "No disponible" : $"{vehicle.Customer.FirstName} {vehicle.Customer.LastName}";
        MakeModelText.Text = $"{vehicle.Make} {vehicle.Model}";
        EngineText.Text = string.IsNullOrWhiteSpace(vehicle.Engine) ? "No registrado" : vehicle.Engine;
        ColorText.Text = string.IsNullOrWhiteSpace(vehicle.Color) ? "No registrado" : vehicle.Color;
        // N0 formats in the current culture with no decimals, so 123456 shows as 123,456 under
        // en-US.
        MileageText.Text = vehicle.Mileage.HasValue ? $"{vehicle.Mileage:N0}" : "No registrado";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
