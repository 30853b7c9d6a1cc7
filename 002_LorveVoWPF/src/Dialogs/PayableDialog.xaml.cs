/*
 * Collects a supplier payable: the constructor loads suppliers and default dates, Save_Click
 * validates and closes, and the caller reads the properties afterward. Amount is set only by a
 * successful save, while the other properties read the controls live.
 */
using System.Globalization;
using System.Windows;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class PayableDialog : Window
{
    /// <summary>
    /// Yields 0 when nothing is selected or the item is not a SupplierOption, and Save_Click
    /// rejects that.
    /// </summary>
    public int SupplierId => (SupplierCombo.SelectedItem as SupplierOption)?.Id ?? 0;
    public string DocumentNumber => DocumentBox.Text.Trim();
    public DateTime IssuedDate => IssuedPicker.SelectedDate ?? DateTime.Today;
    public DateTime DueDate => DuePicker.SelectedDate ?? DateTime.Today.AddDays(30);
    public decimal Amount { get; private set; }
    public string Notes => NotesBox.Text.Trim();

    public PayableDialog(IReadOnlyList<SupplierOption> suppliers)
    {
        InitializeComponent();
        SupplierCombo.ItemsSource = suppliers;
        SupplierCombo.SelectedIndex = suppliers.Count > 0 ? 0 : -1;
        IssuedPicker.SelectedDate = DateTime.Today;
        DuePicker.SelectedDate = DateTime.Today.AddDays(30);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (SupplierId <= 0)
        {
            ModernDialog.Show("Seleccione un proveedor.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Parsing follows the user's culture, and zero, negative or unparsable input keeps the
        // dialog open.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount <= 0)
        {
            ModernDialog.Show("Ingrese un monto válido mayor que cero.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Amount = amount;
        DialogResult = true;
    }
}
