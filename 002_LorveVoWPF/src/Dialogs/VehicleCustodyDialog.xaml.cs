/*
 * Collects custody details for one vehicle: key tag, parking zone and spot, key location and
 * notes. One constructor offers a list of vehicles to choose from. The other edits an existing
 * custody row and locks the vehicle choice to that row. Save checks the selection and the zone,
 * then copies the chosen option's ids into VehicleId and ReceptionId and closes with a true
 * result. The text properties read the boxes live, trimmed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class VehicleCustodyDialog : Window
{
    /// <summary>
    /// Set only when Save passes validation, so callers should read these after a true dialog
    /// result; until then they stay 0 and null.
    /// </summary>
    public int VehicleId { get; private set; }
    public int? ReceptionId { get; private set; }

    public string KeyTag => KeyTagBox.Text.Trim();

    public string ParkingZone => ParkingZoneBox.Text.Trim();

    public string ParkingSpot => ParkingSpotBox.Text.Trim();

    public string KeyLocation => KeyLocationBox.Text.Trim();

    public string Notes => NotesBox.Text.Trim();

    public VehicleCustodyDialog(IReadOnlyList<VehicleCustodyVehicleOption> options)
    {
        InitializeComponent();
        VehicleBox.ItemsSource = options;
        // With an empty list nothing is selected, and Save then reports that a vehicle must be
        // chosen.
        if (options.Count > 0)
        {
            VehicleBox.SelectedIndex = 0;
        }
    }

    public VehicleCustodyDialog(VehicleCustodyListItem row)
    {
        InitializeComponent();
        HeaderText.Text = "Actualizar ubicación / llave";
        // Builds a single option from the row so the combo shows the row's reception, vehicle and
        // customer.
        VehicleBox.ItemsSource = new[]
        {
            new VehicleCustodyVehicleOption
            {
                VehicleId = row.VehicleId,
                ReceptionId = row.VehicleReceptionId,
                Display = $"{row.ReceptionNumber} · {row.VehicleDisplay} · {row.CustomerName}"
            }
        };
        VehicleBox.SelectedIndex = 0;
        // Disabled so an edit cannot move custody data to a different vehicle.
        VehicleBox.IsEnabled = false;
        KeyTagBox.Text = row.KeyTag;
        ParkingZoneBox.Text = row.ParkingZone;
        ParkingSpotBox.Text = row.ParkingSpot;
        KeyLocationBox.Text = row.KeyLocation;
        NotesBox.Text = row.Notes;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (VehicleBox.SelectedItem is not VehicleCustodyVehicleOption option)
        {
            ErrorText.Text = "Seleccione un vehículo.";
            return;
        }

        // Only the zone is required; this checks the raw box, so whitespace alone fails.
        if (string.IsNullOrWhiteSpace(ParkingZoneBox.Text))
        {
            ErrorText.Text = "La zona o patio es obligatoria.";
            return;
        }

        VehicleId = option.VehicleId;
        ReceptionId = option.ReceptionId;
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
