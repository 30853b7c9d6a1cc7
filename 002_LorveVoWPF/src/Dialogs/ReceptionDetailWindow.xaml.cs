/*
 * Shows one vehicle reception read-only, filled entirely in the constructor. Dates are shown in
 * local time, empty notes get a placeholder, and photo paths are resolved under the media root.
 * Nothing is saved or reloaded.
 */
using System.IO;
using System.Linq;
using System.Windows;
using LorveVo.Core.Entities;
using LorveVo.Shared;

namespace LorveVo.WPF.Dialogs;

public partial class ReceptionDetailWindow : Window
{
    public ReceptionDetailWindow(VehicleReception reception)
    {
        InitializeComponent();
        NumberText.Text = reception.ReceptionNumber;
        // "hh:mm tt" gives a 12-hour clock with an AM/PM designator.
        SubtitleText.Text = $"Recibido {reception.ReceivedAtUtc.ToLocalTime():dd/MM/yyyy hh:mm tt}";
        VehicleText.Text = $"{reception.Vehicle.Make} {reception.Vehicle.Model} · {reception.Vehicle.LicensePlate}";
        CustomerText.Text = reception.Vehicle.Customer.FirstName + " " + reception.Vehicle.Customer.LastName;
        MileageText.Text = $"{reception.MileageIn:N0}";
        StatusText.Text = reception.Status;
        FuelText.Text = $"{reception.FuelLevelPercent}%";
        DeliveryText.Text = reception.EstimatedDeliveryAtUtc?.ToLocalTime().ToString("dd/MM/yyyy") ?? "Sin fecha definida";
        ConcernText.Text = TextOrPlaceholder(reception.CustomerConcern);
        DamageText.Text = TextOrPlaceholder(reception.VisibleDamageNotes);
        WarningText.Text = TextOrPlaceholder(reception.WarningLights);
        BelongingsText.Text = TextOrPlaceholder(reception.BelongingsNotes);

        var root = StoragePaths.MediaRoot;
        // Joins each active photo's relative path to the media root and keeps only files that
        // exist on disk.
        var photos = reception.Photos
            .Where(x => x.IsActive)
            .Select(x => Path.Combine(root, x.RelativePath))
            .Where(File.Exists)
            .ToList();

        // Counts all active photo records, not just the files found. For example, 3 active records
        // with one file missing reports 3 but displays 2.
        PhotoCountText.Text = reception.Photos.Count(x => x.IsActive) == 0
            ? "No hay fotografías registradas."
            : $"{reception.Photos.Count(x => x.IsActive)} fotografía(s) registrada(s).";
        PhotoItems.ItemsSource = photos;
    }

    private static string TextOrPlaceholder(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Sin observaciones" : value;
}
