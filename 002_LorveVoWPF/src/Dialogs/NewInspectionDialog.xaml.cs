/*
 * Picks a reception for a new inspection. The first option starts selected, and Create stores the
 * chosen Id and closes the dialog only when the combo's selected value is an int; otherwise the
 * click does nothing.
 */
using System.Windows;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class NewInspectionDialog : Window
{
    public int SelectedReceptionId { get; private set; }

    public NewInspectionDialog(IReadOnlyList<InspectionReceptionOption> receptions)
    {
        InitializeComponent();
        ReceptionCombo.ItemsSource = receptions;
        ReceptionCombo.SelectedIndex = 0;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (ReceptionCombo.SelectedValue is not int id) return;
        SelectedReceptionId = id;
        DialogResult = true;
    }
}
