/*
 * Collects warranty terms and exposes them as parsed, ready-to-read properties. Save requires only
 * a description before closing with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class WarrantyDialog : Window
{
    public WarrantyDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Falls back to "Mano de obra" when the selection is not a ComboBoxItem.
    /// </summary>
    public string WarrantyType => (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Mano de obra";

    public string Description => DescriptionBox.Text.Trim();

    /// <summary>
    /// Example: "12" gives 12, "-3" gives 0 and "abc" gives 0.
    /// </summary>
    public int Months => int.TryParse(MonthsBox.Text, out var months) ? Math.Max(months, 0) : 0;

    /// <summary>
    /// Blank or non-numeric text gives null, meaning no limit was entered.
    /// </summary>
    public int? MileageLimit => int.TryParse(MileageLimitBox.Text, out var value) ? value : null;

    public string Notes => NotesBox.Text.Trim();

    private void Save_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Description))
        {
            ModernDialog.Show("Indique la cobertura de la garantía.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
