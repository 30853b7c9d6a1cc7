/*
 * Shows an intelligence summary for one vehicle. A debounced search fills the vehicle combo, one
 * vehicle stays selected, and that vehicle's snapshot is fetched from the service and written into
 * the labels and grids. LoadVehiclesAsync replaces the combo items while _loadingVehicles is
 * raised, which keeps SelectionChanged from reacting, and then loads the snapshot once itself.
 * User selection changes and the refresh button call LoadSnapshotAsync directly. ClearSnapshot
 * puts every field back to a placeholder with a message when nothing is selected, the vehicle is
 * gone or the fetch fails.
 */
using LorveVo.Services;
using LorveVo.Services.Models;

using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class VehicleIntelligenceView : UserControl
{
    private readonly VehicleIntelligenceService _service;
    /// <summary>
    /// Source for the latest typed search; cancelling it stops both that search's pending delay and
    /// its service call.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Above zero while the combo's items and selection are being replaced, so SelectionChanged
    /// does not load a snapshot for each step; the snapshot is then loaded once at the end. A count,
    /// so an overlapping load ending first does not clear it for the other.
    /// </summary>
    private int _loadingVehicles;

    public VehicleIntelligenceView(VehicleIntelligenceService service)
    {
        InitializeComponent();
        _service = service;

        // The first vehicle list is loaded when the control is shown, using whatever text
        // SearchBox holds at that moment.
        Loaded += async (_, _) =>
        {
            await LoadVehiclesAsync();
        };
    }

    private async Task LoadVehiclesAsync(CancellationToken ct = default)
    {
        // Raised before the first await, so a SelectionChanged fired when ItemsSource is replaced
        // below is already ignored.
        _loadingVehicles++;

        try
        {
            // The current vehicle's Id is kept before the items are replaced, so the same vehicle
            // can stay selected if the new results still contain it.
            var selectedId = (VehicleCombo.SelectedItem as IntelligentVehicleOption)?.Id;
            var items = await _service.SearchVehiclesAsync(SearchBox.Text, ct);

            VehicleCombo.ItemsSource = items;

            // Returning here still runs the finally block but skips the snapshot load at the end,
            // so the cleared panel keeps this message.
            if (items.Count == 0)
            {
                ClearSnapshot("No se encontraron vehículos.");
                return;
            }

            // Example: vehicle 7 was selected and the new results contain Id 7, so 7 stays
            // selected; if 7 is missing or nothing was selected, the first result is used.
            VehicleCombo.SelectedItem =
                selectedId.HasValue
                    ? items.FirstOrDefault(v => v.Id == selectedId.Value)
                      ?? items[0]
                    : items[0];
        }
        finally
        {
            // Lowered in finally, so a cancelled or failed search cannot leave the counter raised
            // and block SelectionChanged for good.
            _loadingVehicles--;
        }

        // Reached only when the search succeeded with results, so the snapshot loads exactly once
        // per list load. A cancelled search throws before this line.
        await LoadSnapshotAsync();
    }

    private async Task LoadSnapshotAsync()
    {
        if (VehicleCombo.SelectedItem is not IntelligentVehicleOption option)
        {
            ClearSnapshot("Seleccione un vehículo.");
            return;
        }

        try
        {
            // A null snapshot means the service no longer finds this Id.
            var snapshot = await _service.GetSnapshotAsync(option.Id);

            if (snapshot == null)
            {
                ClearSnapshot("El vehículo ya no está disponible.");
                return;
            }

            ApplySnapshot(snapshot);
        }
        catch (Exception ex)
        {
            // The panel is cleared first, then the innermost exception's message is shown.
            ClearSnapshot("No fue posible generar el historial inteligente.");
            ModernDialog.Show(
                ex.GetBaseException().Message,
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ApplySnapshot(VehicleIntelligenceSnapshot s)
    {
        VehicleTitle.Text = s.Vehicle + " · " + s.Plate;

        VehicleSubtitle.Text =
            "Propietario: " + s.Customer +
            (string.IsNullOrWhiteSpace(s.Vin)
                ? ""
                : " · VIN: " + s.Vin);

        HealthStatusText.Text = s.HealthStatus;

        // The colour depends on an exact text match: "Atención inmediata" gives Firebrick,
        // "Revisión próxima" gives DarkOrange, and any other status, null included, gives
        // ForestGreen.
        HealthStatusText.Foreground =
            s.HealthStatus == "Atención inmediata"
                ? System.Windows.Media.Brushes.Firebrick
                : s.HealthStatus == "Revisión próxima"
                    ? System.Windows.Media.Brushes.DarkOrange
                    : System.Windows.Media.Brushes.ForestGreen;

        HealthMessage.Text = s.HealthMessage;

        // N0 adds group separators and no decimals under the current culture; in en-US, 125430
        // becomes "125,430".
        MileageText.Text =
            s.CurrentMileage.HasValue
                ? $"{s.CurrentMileage:N0}"
                : "Sin dato";

        // The service type goes on the first line and the short date on the second. The mileage is
        // appended only when known; in en-US, 98000 adds " · 98,000".
        LastServiceText.Text =
            !s.LastServiceDateLocal.HasValue
                ? "Sin registro"
                : $"{s.LastServiceType}\n" +
                  $"{s.LastServiceDateLocal.Value:d}" +
                  (s.LastServiceMileage.HasValue
                        ? $" · {s.LastServiceMileage:N0}"
                        : "");

        NextServiceText.Text = BuildNextService(s);

        RecommendationsCountText.Text =
            s.OpenRecommendations.ToString();

        UrgentCountText.Text =
            s.UrgentRecommendations.ToString();

        UrgentCountText.Foreground =
            s.UrgentRecommendations > 0
                ? System.Windows.Media.Brushes.Firebrick
                : System.Windows.Media.Brushes.ForestGreen;

        WarrantyCountText.Text =
            s.ActiveWarranties.ToString();

        WorkOrderCountText.Text =
            s.WorkOrderCount.ToString();

        // C2 formats the amount with the current culture's currency symbol and two decimals.
        LifetimeInvoicedText.Text =
            s.LifetimeInvoiced.ToString("C2");

        RecommendationsGrid.ItemsSource =
            s.Recommendations;

        HistoryGrid.ItemsSource =
            s.History;
    }

    /// <summary>
    /// Joins the known parts with " · ", leaving out a missing date or mileage. Example: date known
    /// and mileage 60000 gives "date · 60,000" in en-US; both missing gives "Sin programar".
    /// </summary>
    private static string BuildNextService(
        VehicleIntelligenceSnapshot s)
    {
        var parts = new List<string>();

        if (s.NextServiceDateLocal.HasValue)
        {
            parts.Add(
                s.NextServiceDateLocal.Value.ToString("d"));
        }

        if (s.NextServiceMileage.HasValue)
        {
            parts.Add(
                $"{s.NextServiceMileage:N0}");
        }

        return
            parts.Count == 0
                ? "Sin programar"
                : string.Join(" · ", parts);
    }

    /// <summary>
    /// Resets every field that ApplySnapshot writes and empties both grids; the reason goes into
    /// HealthMessage so the user sees why nothing is shown.
    /// </summary>
    private void ClearSnapshot(string message)
    {
        VehicleTitle.Text = "Historial Inteligente";
        VehicleSubtitle.Text = "—";

        HealthStatusText.Text = "—";
        HealthStatusText.Foreground =
            System.Windows.Media.Brushes.Gray;

        HealthMessage.Text = message;

        MileageText.Text = "—";
        LastServiceText.Text = "—";
        NextServiceText.Text = "—";

        RecommendationsCountText.Text = "0";
        UrgentCountText.Text = "0";
        WarrantyCountText.Text = "0";
        WorkOrderCountText.Text = "0";

        LifetimeInvoicedText.Text = "$0.00";

        RecommendationsGrid.ItemsSource = null;
        HistoryGrid.ItemsSource = null;
    }

    private async void SearchBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Each keystroke cancels the pending delay and a search still running, so a search only
        // runs after 250 ms without typing and older results never replace newer ones.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();

        try
        {
            await Task.Delay(
                250,
                _searchCts.Token);

            // The same token reaches the service search, so a newer keystroke also cancels a
            // search already in flight. Its OperationCanceledException is swallowed below.
            await LoadVehiclesAsync(_searchCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void VehicleCombo_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // While the list is being replaced, LoadVehiclesAsync loads the snapshot itself once it
        // finishes.
        if (_loadingVehicles > 0)
        {
            return;
        }

        await LoadSnapshotAsync();
    }

    private async void Refresh_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Reloads only the selected vehicle's snapshot; the vehicle list is not searched again.
        await LoadSnapshotAsync();
    }
}
