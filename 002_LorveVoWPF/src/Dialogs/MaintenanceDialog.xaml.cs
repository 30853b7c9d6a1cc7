/*
 * Modal form for a maintenance record, prefilled with the given mileage. Save closes it with
 * DialogResult true, and the caller then reads the trimmed texts, the optional next date and the
 * parsed mileages.
 */
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class MaintenanceDialog : Window
{
    public MaintenanceDialog(int? mileage)
    {
        InitializeComponent();
        MileageBox.Text = mileage?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Blank or non-numeric mileage gives null.
    /// </summary>
    public int? Mileage => int.TryParse(MileageBox.Text, out var value) ? value : null;
    public string ServiceType => ServiceTypeBox.Text.Trim();
    public string Description => DescriptionBox.Text.Trim();
    public DateTime? NextDate => NextDatePicker.SelectedDate;
    /// <summary>
    /// Parsed the same way as Mileage: blank or non-numeric text gives null.
    /// </summary>
    public int? NextMileage => int.TryParse(NextMileageBox.Text, out var value) ? value : null;
    public string Notes => NotesBox.Text.Trim();

    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
