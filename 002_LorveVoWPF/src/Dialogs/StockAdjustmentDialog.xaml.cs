/*
 * Modal window that asks for a nonzero stock change for one item. Save parses the amount into
 * QuantityDelta and closes with a true result. Notes reads the text box each time it is accessed.
 */
using System.Globalization;
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class StockAdjustmentDialog : Window
{
    public decimal QuantityDelta { get; private set; }
    public string Notes => NotesBox.Text;

    public StockAdjustmentDialog(string itemName, decimal currentStock)
    {
        InitializeComponent();
        ItemText.Text = $"{itemName} · Stock actual: {currentStock:0.##}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Parsing uses the current culture, and negative amounts are accepted. Only unparsable
        // text or zero is rejected, and in that case the window stays open.
        if (!decimal.TryParse(QuantityBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) || parsed == 0m)
        {
            ErrorText.Text = "Indique una cantidad válida diferente de cero.";
            return;
        }

        QuantityDelta = parsed;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
