/*
 * Fills the dashboard from a single ReportService summary on load and on Refresh. That covers the
 * counters, currency totals and three grids. Any exception is shown as a warning, and the values
 * from the previous load stay visible.
 */
using LorveVo.Services;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class DashboardView : UserControl
{
    private readonly ReportService _reports;

    public DashboardView(ReportService reports)
    {
        InitializeComponent();
        _reports = reports;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var summary = await _reports.GetDashboardAsync();
            VehiclesInShopText.Text = summary.VehiclesInShop.ToString();
            InRepairText.Text = summary.InRepair.ToString();
            WaitingPartsText.Text = summary.WaitingParts.ToString();
            ReadyText.Text = summary.ReadyForDelivery.ToString();
            // "C" formats with the current culture's currency symbol and decimals.
            InvoicedTodayText.Text = summary.InvoicedToday.ToString("C");
            AppointmentsText.Text = summary.AppointmentsToday.ToString();
            BaysText.Text = summary.OccupiedBays.ToString();
            TechniciansText.Text = summary.ActiveTechnicians.ToString();
            LowStockText.Text = summary.LowStockItems.ToString();
            // Shows today's collections and the outstanding total side by side, separated by a
            // slash.
            CollectionsText.Text = $"{summary.CollectedToday:C} / {summary.Outstanding:C}";

            WorkOrdersGrid.ItemsSource = summary.ActiveWorkOrders;
            AppointmentsGrid.ItemsSource = summary.TodayAppointments;
            InventoryGrid.ItemsSource = summary.InventoryAlerts;
            // Set only after every field is filled, so the stamp marks the last successful load in
            // local time, short date and time.
            LastUpdateText.Text = $"Última actualización: {DateTime.Now:g}";
        }
        catch (Exception ex)
        {
            ModernDialog.Show(
                "No fue posible cargar el dashboard.\n\n" + ex.Message,
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
