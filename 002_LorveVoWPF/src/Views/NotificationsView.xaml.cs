/*
 * Shows the current user's active notifications with unread and severity counts, and lets the user
 * mark one or all as read or dismiss one. RefreshAsync can first ask NotificationService to
 * rebuild the user's notifications, then reads the list and summary and raises
 * NotificationStateChanged. Only loading and Refresh rebuild; marking, dismissing and searching
 * just re-read.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Views;

public partial class NotificationsView : UserControl
{
    private readonly NotificationService _service;
    private readonly AuthenticatedUser _user;
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Raised at the end of every completed refresh, search-driven ones included, even when nothing
    /// changed.
    /// </summary>
    public event EventHandler? NotificationStateChanged;

    public NotificationsView(NotificationService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RefreshAsync(rebuild: true);
    }

    private async Task RefreshAsync(bool rebuild)
    {
        if (rebuild)
        {
            // Rebuilding comes before the reads so the list and counts reflect it.
            await _service.RefreshAsync(_user.Id);
        }

        NotificationGrid.ItemsSource = await _service.GetActiveAsync(_user.Id, SearchBox.Text);
        var summary = await _service.GetSummaryAsync(_user.Id);
        UnreadText.Text = summary.Unread.ToString();
        CriticalText.Text = summary.Critical.ToString();
        WarningText.Text = summary.Warning.ToString();
        InfoText.Text = summary.Info.ToString();
        NotificationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync(rebuild: true);

    private async void MarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        await _service.MarkAllReadAsync(_user.Id);
        await RefreshAsync(rebuild: false);
    }

    private async void MarkRead_Click(object sender, RoutedEventArgs e)
    {
        // With no selected row nothing happens and no message is shown.
        if (NotificationGrid.SelectedItem is not NotificationListItem item) return;
        await _service.MarkReadAsync(item.Id, _user.Id);
        await RefreshAsync(rebuild: false);
    }

    private async void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        if (NotificationGrid.SelectedItem is not NotificationListItem item) return;
        await _service.DismissAsync(item.Id, _user.Id);
        await RefreshAsync(rebuild: false);
    }

    /// <summary>
    /// Each keystroke cancels the pending delay, so only a 180 ms pause reaches the re-read, which
    /// never rebuilds; unlike the maintenance view there is no IsLoaded check.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(180, _searchCts.Token);
            await RefreshAsync(rebuild: false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
