/*
 * Collects a break length and notes at clock-out, and closes with a true result only once the
 * break parses as a whole number from 0 to 720 minutes.
 */
using System.Windows;

namespace LorveVo.WPF.Dialogs;

public partial class AttendanceClockOutDialog : Window
{
    public int BreakMinutes { get; private set; }
    public string? Notes => NotesText.Text.Trim();

    public AttendanceClockOutDialog(string technicianName)
    {
        InitializeComponent();
        TechnicianText.Text = technicianName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Text that is not a number, or a value outside 0–720, keeps the dialog open and leaves
        // BreakMinutes at 0.
        if (!int.TryParse(BreakMinutesText.Text.Trim(), out var minutes) || minutes is < 0 or > 720)
        {
            ModernDialog.Show("Indique una pausa válida entre 0 y 720 minutos.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BreakMinutes = minutes;
        DialogResult = true;
    }
}
