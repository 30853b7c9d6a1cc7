using System.Collections;
using System.Windows;

namespace LorveVo.WPF.Dialogs;

/// <summary>
/// Picks one reception from a list of options that carry Id and Display. QuotesView reuses it
/// with its own title for a new quote.
/// </summary>
public partial class NewDiagnosticDialog : Window
{
    public int ReceptionId { get; private set; }

    public NewDiagnosticDialog(IEnumerable receptions)
    {
        InitializeComponent();
        ReceptionCombo.ItemsSource = receptions;
        ReceptionCombo.SelectedIndex = 0;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (ReceptionCombo.SelectedValue is not int id) return;
        ReceptionId = id;
        DialogResult = true;
    }
}
