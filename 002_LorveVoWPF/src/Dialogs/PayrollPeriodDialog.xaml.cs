/*
 * Collects a payroll date range that defaults to the first day of the current month through today,
 * and Ok_Click closes only when the end is not before the start.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

/// <summary>Captura del período de una nómina (fechas y observación).</summary>
public partial class PayrollPeriodDialog : Window
{
    /// <summary>
    /// Both dates fall back to today if a picker is cleared.
    /// </summary>
    public DateTime FromDate => FromPicker.SelectedDate ?? DateTime.Today;
    public DateTime ToDate => ToPicker.SelectedDate ?? DateTime.Today;
    public string Notes => NotesBox.Text;

    public PayrollPeriodDialog()
    {
        InitializeComponent();
        FromPicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToPicker.SelectedDate = DateTime.Today;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Equal dates pass, so a single-day period is allowed.
        if (ToDate < FromDate)
        {
            ModernDialog.Show("La fecha final no puede ser menor que la inicial.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
