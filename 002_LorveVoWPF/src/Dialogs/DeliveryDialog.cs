/*
 * Records a vehicle handover: who received it, mileage, acceptance, condition notes and customer
 * notes. Only the recipient is required before Save closes the dialog with true.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class DeliveryDialog : Window
{
    public DeliveryDialog()
    {
        InitializeComponent();
    }

    public string DeliveredTo => DeliveredToBox.Text.Trim();
    /// <summary>
    /// Blank or non-integer text, such as "12,500", yields null instead of an error.
    /// </summary>
    public int? Mileage => int.TryParse(MileageBox.Text, out var value) ? value : null;
    public bool Accepted => AcceptedBox.IsChecked == true;
    public string ConditionNotes => ConditionBox.Text.Trim();
    public string CustomerNotes => CustomerNotesBox.Text.Trim();

    private void Save_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DeliveredTo))
        {
            ModernDialog.Show("Indique quién recibe el vehículo.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
