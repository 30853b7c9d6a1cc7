/*
 * Collects a supplier payment against a pending balance: the constructor shows the balance,
 * pre-fills the amount with it and offers six payment methods, and Save_Click closes the dialog
 * with a true result only after the amount validates.
 */
using System.Globalization;
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class SupplierPaymentDialog : Window
{
    private readonly decimal _balance;

    public decimal Amount { get; private set; }
    public string Method => MethodCombo.SelectedItem?.ToString() ?? "Efectivo";
    public string Reference => ReferenceBox.Text.Trim();
    public string Notes => NotesBox.Text.Trim();

    public SupplierPaymentDialog(decimal balance)
    {
        InitializeComponent();
        _balance = balance;
        BalanceText.Text = $"Balance pendiente: {balance:C}";
        AmountBox.Text = balance.ToString("0.00", CultureInfo.CurrentCulture);
        MethodCombo.ItemsSource = new[] { "Efectivo", "Tarjeta", "ACH", "Transferencia", "Cheque", "Otro" };
        MethodCombo.SelectedIndex = 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Example: with a balance of 100.00, entering 100 or 40.5 passes, while 0, -5, 100.01 or
        // unparsable text shows the warning and keeps the dialog open.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount <= 0 || amount > _balance)
        {
            ModernDialog.Show("Ingrese un monto válido que no supere el balance pendiente.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Amount = amount;
        DialogResult = true;
    }
}
