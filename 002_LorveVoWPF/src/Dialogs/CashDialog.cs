/*
 * Prompts for a non-negative amount and optional notes. The caller supplies the title and label,
 * so one window serves several cash operations.
 */
using System.Globalization;
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class CashDialog : Window
{
    public CashDialog(string title, string label)
    {
        InitializeComponent();
        TitleText.Text = title;
        AmountLabel.Text = label;
    }

    /// <summary>
    /// This stays 0 unless Save parses a valid amount.
    /// </summary>
    public decimal Amount { get; private set; }
    public string Notes => NotesBox.Text.Trim();

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // The current culture is used, so with a comma decimal separator "1.234,50" reads as
        // 1234.50. Zero is accepted, and negative values are rejected.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount < 0)
        {
            ModernDialog.Show("Ingrese un monto válido.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Amount = amount;
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
