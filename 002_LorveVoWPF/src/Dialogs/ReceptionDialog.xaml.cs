/*
 * Lets the user create or edit a vehicle reception and pick photos for it. The constructor either
 * uses the reception it is given or makes a default one (received now, fuel 50, status
 * "Recibido"), then copies its values into the controls. Photo picks collect full file paths in a
 * separate list. Save checks the inputs, writes them back onto the same Reception object and sets
 * DialogResult. The caller then reads Reception and NewPhotoFiles.
 */
using LorveVo.Core.Entities;
using LorveVo.Services.Models;
using System.IO;
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class ReceptionDialog : Window
{
    /// <summary>
    /// Paths build up over repeated picker use; duplicates are skipped with a case-insensitive
    /// comparison.
    /// </summary>
    private readonly List<string> _newPhotos = new();
    public VehicleReception Reception { get; }
    public IReadOnlyList<string> NewPhotoFiles => _newPhotos;

    public ReceptionDialog(IReadOnlyList<VehicleListItem> vehicles, VehicleReception? reception = null)
    {
        InitializeComponent();
        Reception = reception ?? new VehicleReception
        {
            ReceivedAtUtc = DateTime.UtcNow,
            FuelLevelPercent = 50,
            Status = "Recibido"
        };
        // Only active vehicles are offered, each as an id plus a plate · vehicle · customer label.
        VehicleCombo.ItemsSource = vehicles.Where(x => x.IsActive).Select(x => new VehicleOption(x.Id, $"{x.LicensePlate} · {x.VehicleName} · {x.CustomerName}")).ToList();
        StatusCombo.ItemsSource = new[] { "Recibido", "Esperando diagnóstico", "Esperando aprobación", "Esperando piezas", "En proceso", "Listo para entregar", "Entregado", "Cancelado" };
        // A VehicleId of 0 or less is treated as unassigned, so nothing is preselected.
        VehicleCombo.SelectedValue = Reception.VehicleId > 0 ? Reception.VehicleId : null;
        StatusCombo.SelectedItem = Reception.Status;
        MileageBox.Text = Reception.MileageIn.ToString();
        FuelBox.Text = Reception.FuelLevelPercent.ToString();
        // The stored UTC value is shown as its local calendar date; the time of day is dropped.
        EstimatedDate.SelectedDate = Reception.EstimatedDeliveryAtUtc?.ToLocalTime().Date;
        ConcernBox.Text = Reception.CustomerConcern;
        DamageBox.Text = Reception.VisibleDamageNotes;
        WarningBox.Text = Reception.WarningLights;
        BelongingsBox.Text = Reception.BelongingsNotes;
        InternalNotesBox.Text = Reception.InternalNotes;
        if (reception is not null) Title = "Editar recepción " + Reception.ReceptionNumber;
    }

    private void AddPhotos_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Seleccionar fotografías de recepción", Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var file in dlg.FileNames)
            if (!_newPhotos.Contains(file, StringComparer.OrdinalIgnoreCase)) _newPhotos.Add(file);
        // The list shows only file names, while _newPhotos keeps the full paths.
        PhotoList.ItemsSource = null;
        PhotoList.ItemsSource = _newPhotos.Select(Path.GetFileName).ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Checks stop at the first failure, and Reception is not touched until all of them pass. A
        // passed-in reception is changed in place.
        ErrorText.Text = string.Empty;
        if (VehicleCombo.SelectedValue is not int vehicleId) { ErrorText.Text = "Seleccione un vehículo."; return; }
        // For example, "-5" is rejected for being negative, and "12 000" is rejected because it
        // fails to parse.
        if (!int.TryParse(MileageBox.Text.Trim(), out var mileage) || mileage < 0) { ErrorText.Text = "Kilometraje inválido."; return; }
        if (!int.TryParse(FuelBox.Text.Trim(), out var fuel) || fuel < 0 || fuel > 100) { ErrorText.Text = "Combustible: 0 a 100%."; return; }
        if (string.IsNullOrWhiteSpace(ConcernBox.Text)) { ErrorText.Text = "Indique el motivo de visita."; return; }
        Reception.VehicleId = vehicleId;
        Reception.MileageIn = mileage;
        Reception.FuelLevelPercent = fuel;
        Reception.CustomerConcern = ConcernBox.Text;
        Reception.VisibleDamageNotes = DamageBox.Text;
        Reception.WarningLights = WarningBox.Text;
        Reception.BelongingsNotes = BelongingsBox.Text;
        Reception.InternalNotes = InternalNotesBox.Text;
        // This falls back to "Recibido" if no status is selected.
        Reception.Status = StatusCombo.SelectedItem?.ToString() ?? "Recibido";
        // The picked date is stored as 17:00 local time, converted to UTC. For example, at UTC-6
        // this becomes 23:00 UTC on the same day.
        Reception.EstimatedDeliveryAtUtc = EstimatedDate.SelectedDate is DateTime selected
            ? DateTime.SpecifyKind(selected.Date.AddHours(17), DateTimeKind.Local).ToUniversalTime()
            : null;
        // Setting DialogResult closes the modal dialog and returns true to the caller.
        DialogResult = true;
    }

    private sealed record VehicleOption(int Id, string Display);
}
