/*
 * Payroll screen. LoadAllAsync fills the summary counters and the period list together, and
 * selecting a period loads its entries. Preview asks the service for a payroll over the picked
 * date range. Creating, approving and paying a period each call PayrollService with the current
 * user's Id and reload everything on success. A failure shows a warning and leaves the screen
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class PayrollView : UserControl
{
    private readonly PayrollService _service;
    private readonly AuthenticatedUser _user;

    public PayrollView(PayrollService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        // The preview range defaults to the first day of the current month through today.
        FromPicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToPicker.SelectedDate = DateTime.Today;
        // Only administrators or holders of PAYROLL.EDIT can create, approve or pay periods;
        // everyone else can only view.
        NewPeriodButton.IsEnabled = ApproveButton.IsEnabled = PayButton.IsEnabled = user.IsAdministrator || user.HasPermission("PAYROLL.EDIT");
        Loaded += async (_, _) => await LoadAllAsync();
    }

    private async Task LoadAllAsync()
    {
        var summary = await _service.GetSummaryAsync();
        DraftText.Text = summary.DraftPeriods.ToString();
        ApprovedText.Text = summary.ApprovedPeriods.ToString();
        // Amounts use the current culture's currency format.
        PendingText.Text = summary.PendingToPay.ToString("C");
        PaidMonthText.Text = summary.PaidThisMonth.ToString("C");
        PeriodsGrid.ItemsSource = await _service.SearchPeriodsAsync(SearchBox.Text);
        // Entries are cleared because the period list they belonged to was just replaced.
        EntriesGrid.ItemsSource = null;
    }

    private async void PeriodsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => EntriesGrid.ItemsSource = PeriodsGrid.SelectedItem is PayrollPeriodListItem period ? await _service.GetEntriesAsync(period.Id) : null;

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing refreshes only the period list; the summary counters are left as they are.
        if (IsLoaded) PeriodsGrid.ItemsSource = await _service.SearchPeriodsAsync(SearchBox.Text);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        // An empty picker counts as today, so with both pickers empty the preview covers today
        // only.
        PreviewGrid.ItemsSource = await _service.PreviewAsync(FromPicker.SelectedDate ?? DateTime.Today, ToPicker.SelectedDate ?? DateTime.Today);
    }

    private async void NewPeriod_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PayrollPeriodDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var result = await _service.CreatePeriodAsync(dialog.FromDate, dialog.ToDate, dialog.Notes, _user.Id);
        if (!result.Success) { Warn(result.Error); return; }
        await LoadAllAsync();
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        if (PeriodsGrid.SelectedItem is not PayrollPeriodListItem period) { Warn("Seleccione un período."); return; }
        // Asks for confirmation, showing the period number and its total; any answer other than
        // Yes cancels.
        if (ModernDialog.Show($"¿Aprobar la nómina {period.PeriodNumber} por {period.TotalPay:C}?", "Aprobar nómina",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _service.ApproveAsync(period.Id, _user.Id);
        if (!result.Success) { Warn(result.Error); return; }
        await LoadAllAsync();
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (PeriodsGrid.SelectedItem is not PayrollPeriodListItem period) { Warn("Seleccione un período."); return; }
        // The payment dialog is given the period's total, but only the chosen payment method is
        // sent to the service.
        var dialog = new PayrollPaymentDialog(period.TotalPay) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var result = await _service.PayAsync(period.Id, dialog.Method, _user.Id);
        if (!result.Success) { Warn(result.Error); return; }
        await LoadAllAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAllAsync();

    private static void Warn(string? text)
        => ModernDialog.Show(text ?? "Operación no completada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
}
