/*
 * Window for creating or editing a service bay on a copy of the given entity. The constructor
 * fills the text boxes and combo boxes from that copy. Save validates the input, writes the
 * control values back into Bay and closes with true; the caller reads Bay afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;

namespace LorveVo.WPF.Dialogs;

public partial class ServiceBayDialog : Window
{
    public ServiceBay Bay { get; }

    public ServiceBayDialog(ServiceBay? value = null, string? generatedCode = null)
    {
        InitializeComponent();
        // Copying the fields means a cancelled dialog leaves the caller's instance unchanged.
        Bay = value is null ? new ServiceBay() : new ServiceBay
        {
            Id = value.Id,
            Code = value.Code,
            Name = value.Name,
            BayType = value.BayType,
            Status = value.Status,
            Notes = value.Notes,
            IsActive = value.IsActive,
            CreatedAtUtc = value.CreatedAtUtc,
            UpdatedAtUtc = value.UpdatedAtUtc
        };
        HeaderText.Text = Bay.Id == 0 ? "Nueva bahía" : "Editar bahía";
        // For a new bay (Id 0) the supplied generatedCode is shown if it is non-null; otherwise
        // the entity's own Code is used.
        CodeBox.Text = Bay.Id == 0 ? generatedCode ?? Bay.Code : Bay.Code;
        NameBox.Text = Bay.Name;
        NotesBox.Text = Bay.Notes;
        ActiveCheck.IsChecked = Bay.IsActive;
        Select(TypeBox, Bay.BayType);
        // An "Ocupada" bay is preselected as "Disponible", so saving without touching the status
        // box stores "Disponible".
        Select(StatusBox, Bay.Status == "Ocupada" ? "Disponible" : Bay.Status);
    }

    /// <summary>
    /// Case-insensitive match on item text; when nothing matches, the first item is selected.
    /// </summary>
    private static void Select(ComboBox box, string value)
    {
        foreach (ComboBoxItem item in box.Items)
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        box.SelectedIndex = 0;
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Returning here leaves DialogResult unset, so the dialog stays open showing the error.
        if (string.IsNullOrWhiteSpace(CodeBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrorText.Text = "Código y nombre son obligatorios.";
            return;
        }
        Bay.Code = CodeBox.Text;
        Bay.Name = NameBox.Text;
        // The defaults apply only when no ComboBoxItem is selected.
        Bay.BayType = (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "General";
        Bay.Status = (StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Disponible";
        Bay.Notes = NotesBox.Text;
        Bay.IsActive = ActiveCheck.IsChecked ?? false;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
