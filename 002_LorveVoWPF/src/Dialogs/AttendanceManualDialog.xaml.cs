/*
 * Creates or edits one attendance record. An existing record prefills technician, date, times,
 * break and notes; otherwise the first technician and the current time are preselected. On save
 * the inputs are checked in order, and the chosen date is joined with the parsed times into local
 * DateTimes. The caller reads these from the properties after ShowDialog returns true. RecordId
 * stays 0 when no record was given.
 */
using System.Windows;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class AttendanceManualDialog : Window
{
    public int RecordId { get; }
    /// <summary>
    /// A missing selection, or a SelectedValue that is not an int, yields 0, which Save_Click
    /// rejects.
    /// </summary>
    public int TechnicianId => TechnicianCombo.SelectedValue is int id ? id : 0;
    public DateTime ClockInLocal { get; private set; }
    public DateTime? ClockOutLocal { get; private set; }
    public int BreakMinutes { get; private set; }
    public string? Notes => NotesText.Text.Trim();

    public AttendanceManualDialog(
        IReadOnlyList<TechnicianOption> technicians,
        AttendanceRecordListItem? record = null)
    {
        InitializeComponent();
        RecordId = record?.Id ?? 0;
        TechnicianCombo.ItemsSource = technicians;
        WorkDatePicker.SelectedDate = record?.WorkDateLocal ?? DateTime.Today;

        if (record is not null)
        {
            TechnicianCombo.SelectedValue = record.TechnicianId;
            ClockInText.Text = record.ClockInLocal.ToString("HH:mm");
            ClockOutText.Text = record.ClockOutLocal?.ToString("HH:mm") ?? string.Empty;
            BreakMinutesText.Text = record.BreakMinutes.ToString();
            NotesText.Text = record.Notes;
            return;
        }

        // With no record and an empty list, nothing is preselected and clock-in stays blank, so
        // saving stops at the technician check.
        if (technicians.Count > 0)
        {
            TechnicianCombo.SelectedIndex = 0;
            ClockInText.Text = DateTime.Now.ToString("HH:mm");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (TechnicianId <= 0 || WorkDatePicker.SelectedDate is not { } workDate)
        {
            Warn("Seleccione técnico y fecha.");
            return;
        }

        // "7:05" and "07:05" both parse to the same TimeSpan under the invariant culture.
        if (!TimeSpan.TryParseExact(
            ClockInText.Text.Trim(),
            ["h\\:mm", "hh\\:mm"],
            System.Globalization.CultureInfo.InvariantCulture,
            out var clockIn))
        {
            Warn("La hora de entrada debe usar formato HH:mm.");
            return;
        }

        TimeSpan? clockOut = null;
        // A blank clock-out is allowed and leaves ClockOutLocal null.
        if (!string.IsNullOrWhiteSpace(ClockOutText.Text))
        {
            if (!TimeSpan.TryParseExact(
                ClockOutText.Text.Trim(),
                ["h\\:mm", "hh\\:mm"],
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsedOut))
            {
                Warn("La hora de salida debe usar formato HH:mm.");
                return;
            }
            clockOut = parsedOut;
        }

        // There is no upper bound here; only negative values and text that is not a number are
        // refused.
        if (!int.TryParse(BreakMinutesText.Text.Trim(), out var breakMinutes) || breakMinutes < 0)
        {
            Warn("La pausa debe ser un número válido de minutos.");
            return;
        }

        // Both times go onto the same date, so 22:00 in and 06:00 out gives a clock-out earlier
        // than the clock-in; nothing here moves it to the next day.
        ClockInLocal = workDate.Date + clockIn;
        ClockOutLocal = clockOut is null ? null : workDate.Date + clockOut.Value;
        BreakMinutes = breakMinutes;
        DialogResult = true;
    }

    private static void Warn(string message) =>
        ModernDialog.Show(message, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
}
