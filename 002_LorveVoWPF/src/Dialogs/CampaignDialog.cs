/*
 * Gathers a campaign's name, channel, audience segment, message and optional schedule date. The
 * properties read the controls live, with text trimmed, and Save requires a name and a message
 * before closing with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class CampaignDialog : Window
{
    public CampaignDialog()
    {
        InitializeComponent();
    }

    public string CampaignName => NameBox.Text.Trim();
    public string Channel => (ChannelBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SMS";
    public string Segment => (SegmentBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todos";
    public string Message => MessageBox.Text.Trim();
    /// <summary>
    /// This is null when no date is picked, so callers must handle an unscheduled campaign.
    /// </summary>
    public DateTime? Scheduled => ScheduleDate.SelectedDate;

    private void Save_Click(object s, RoutedEventArgs e)
    {
        if (CampaignName.Length == 0 || Message.Length == 0)
        {
            ModernDialog.Show("Nombre y mensaje son obligatorios.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
