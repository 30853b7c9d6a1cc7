/*
 * Shows the amount as currency and confirms a payment method, and Method falls back to a default
 * when no ComboBoxItem is selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class PayrollPaymentDialog : Window
{
    public string Method => (MethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Transferencia";

    public PayrollPaymentDialog(decimal amount)
    {
        InitializeComponent();
        AmountText.Text = amount.ToString("C");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
