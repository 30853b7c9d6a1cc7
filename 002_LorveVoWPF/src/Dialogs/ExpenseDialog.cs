/*
 * Collects one expense entry. Most values are read straight from the controls through properties.
 * Amount is set only after Save parses it successfully, so the caller should read it after
 * DialogResult is true.
 */
using System.Windows;
using System.Globalization;
namespace LorveVo.WPF.Dialogs;
public partial class ExpenseDialog : Window
{
    public DateTime ExpenseDate => ExpenseDatePicker.SelectedDate ?? DateTime.Today;
    public string Category => CategoryCombo.SelectedItem?.ToString() ?? string.Empty;
    public string Description => DescriptionBox.Text.Trim();
    /// <summary>
    /// Remains zero until Save accepts a positive amount.
    /// </summary>
    public decimal Amount { get; private set; }
    public string Method => MethodCombo.SelectedItem?.ToString() ?? "Efectivo";
    public string Reference => ReferenceBox.Text.Trim();
    public string Notes => NotesBox.Text.Trim();

    public ExpenseDialog()
    {
        InitializeComponent();
        ExpenseDatePicker.SelectedDate = DateTime.Today;
        // The first entry of each list is preselected, so both combos start with a value.
        CategoryCombo.ItemsSource = new[] { "Renta", "Servicios", "Herramientas", "Combustible", "Limpieza", "Nómina", "Publicidad", "Impuestos", "Otros" };
        CategoryCombo.SelectedIndex = 0;
        MethodCombo.ItemsSource = new[] { "Efectivo", "Tarjeta", "ACH", "Transferencia", "Cheque", "Otro" };
        MethodCombo.SelectedIndex = 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Description)) { ModernDialog.Show("Ingrese una descripción.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Parsing uses the current culture with thousand separators allowed, so under en-US
        // "1,250.50" becomes 1250.50. Zero and negative amounts are rejected.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount <= 0)
        { ModernDialog.Show("Ingrese un monto válido mayor que cero.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        Amount = amount; DialogResult = true;
    }
}
