/*
 * Picks an approved quote for a new work order. The first option starts selected, and Create
 * returns its Id with DialogResult true only when the selected value is an int.
 */
using System.Windows;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class NewWorkOrderDialog : Window
{
    public int QuoteId { get; private set; }

    public NewWorkOrderDialog(IReadOnlyList<ApprovedQuoteOption> quotes)
    {
        InitializeComponent();
        QuoteCombo.ItemsSource = quotes;
        QuoteCombo.SelectedIndex = 0;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (QuoteCombo.SelectedValue is not int id) return;
        QuoteId = id;
        DialogResult = true;
    }
}
