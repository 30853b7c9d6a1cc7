/*
 * Modal form for a follow-up. Save sets DialogResult true, and the caller then reads the date, the
 * trimmed comments and the channel, which falls back to Teléfono when none is selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class FollowUpDialog : Window
{
    public FollowUpDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// An empty picker counts as today.
    /// </summary>
    public DateTime Scheduled => ScheduledPicker.SelectedDate ?? DateTime.Today;
    public string Channel => (ChannelBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Teléfono";
    public string Comments => CommentsBox.Text.Trim();

    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
