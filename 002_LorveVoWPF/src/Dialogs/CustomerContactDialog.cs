/*
 * Records one customer contact: channel, direction, subject, outcome, notes and an optional
 * follow-up date. Unselected combo boxes fall back to "Teléfono", "Saliente" and "Contactado", and
 * only the subject is required before Save closes the dialog with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class CustomerContactDialog : Window
{
    public CustomerContactDialog()
    {
        InitializeComponent();
    }

    public string Channel => (ChannelBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Teléfono";
    public string Direction => (DirectionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Saliente";
    public string Subject => SubjectBox.Text.Trim();
    public string Outcome => (OutcomeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Contactado";
    public string Notes => NotesBox.Text.Trim();
    public DateTime? FollowUp => FollowUpDate.SelectedDate;

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // A subject of only spaces fails because Subject is trimmed.
        if (Subject.Length == 0)
        {
            ModernDialog.Show("El asunto es obligatorio.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
