/*
 * Modal editor for a technician. It copies the record passed in and shows its fields, formatting
 * the amounts in the current culture. On save it validates code, name, hourly rate and commission
 * in that order, then writes every field back into the copy. Validation stops at the first
 * failure, shows its message and keeps the window open. Callers read Technician once the dialog
 * returns true. The hire date is stored in UTC and displayed in local time.
 */
using System.Globalization;
using System.Windows;
using LorveVo.Core.Entities;

namespace LorveVo.WPF.Dialogs;

public partial class TechnicianDialog : Window
{
    public Technician Technician { get; }

    public TechnicianDialog(Technician? value = null, string? generatedCode = null)
    {
        InitializeComponent();
        // Working on a copy keeps the caller's record unchanged when the dialog is cancelled or
        // validation fails.
        Technician = value == null ? new Technician() : new Technician
        {
            Id = value.Id,
            Code = value.Code,
            FullName = value.FullName,
            Specialty = value.Specialty,
            Phone = value.Phone,
            Email = value.Email,
            HourlyRate = value.HourlyRate,
            CommissionPercent = value.CommissionPercent,
            HireDateUtc = value.HireDateUtc,
            Notes = value.Notes,
            IsAvailable = value.IsAvailable,
            IsActive = value.IsActive,
            CreatedAtUtc = value.CreatedAtUtc,
            UpdatedAtUtc = value.UpdatedAtUtc
        };

        HeaderText.Text = Technician.Id == 0 ? "Nuevo técnico" : "Editar técnico";
        CodeBox.Text = Technician.Id == 0 ? (generatedCode ?? Technician.Code) : Technician.Code;
        NameBox.Text = Technician.FullName;
        SpecialtyBox.Text = Technician.Specialty;
        PhoneBox.Text = Technician.Phone;
        EmailBox.Text = Technician.Email;
        // This formatting matches the current-culture parse in Save_Click, so a rate of 12.5 shows
        // as 12.50 or 12,50 and reads back to the same value.
        HourlyRateBox.Text = Technician.HourlyRate.ToString("0.00", CultureInfo.CurrentCulture);
        CommissionBox.Text = Technician.CommissionPercent.ToString("0.00", CultureInfo.CurrentCulture);
        // A null hire date leaves the picker empty.
        HireDatePicker.SelectedDate = Technician.HireDateUtc?.ToLocalTime();
        NotesBox.Text = Technician.Notes;
        AvailableCheck.IsChecked = Technician.IsAvailable;
        ActiveCheck.IsChecked = Technician.IsActive;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CodeBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrorText.Text = "Código y nombre son obligatorios."; return;
        }
        if (!decimal.TryParse(HourlyRateBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var rate) || rate < 0m)
        {
            ErrorText.Text = "Tarifa por hora inválida."; return;
        }
        // The range check is inclusive, so 0 and 100 pass and 100.01 fails.
        if (!decimal.TryParse(CommissionBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var commission) || commission < 0m || commission > 100m)
        {
            ErrorText.Text = "La comisión debe estar entre 0 y 100."; return;
        }

        Technician.Code = CodeBox.Text;
        Technician.FullName = NameBox.Text;
        Technician.Specialty = SpecialtyBox.Text;
        Technician.Phone = PhoneBox.Text;
        Technician.Email = EmailBox.Text;
        Technician.HourlyRate = rate;
        Technician.CommissionPercent = commission;
        // The picker's date is treated as local midnight and converted to UTC. For example, in
        // UTC+2 it is stored as 22:00 on the previous day.
        Technician.HireDateUtc = HireDatePicker.SelectedDate?.ToUniversalTime();
        Technician.Notes = NotesBox.Text;
        // A checkbox that is unchecked or indeterminate is saved as false.
        Technician.IsAvailable = AvailableCheck.IsChecked == true;
        Technician.IsActive = ActiveCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
