/*
 * Shows the workshop dashboard: summary counters plus searchable grids of technicians and service
 * bays, all read from WorkshopService. Create and edit actions open a modal dialog, save under the
 * signed-in user's Id, warn on failure, then reload everything through RefreshAsync. The
 * availability toggle follows the same save-then-reload path. Each search box requeries only its
 * own grid.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class WorkshopCenterView : UserControl
{
    private readonly WorkshopService _service;
    private readonly AuthenticatedUser _user;

    public WorkshopCenterView(WorkshopService service, AuthenticatedUser user, int selectedTab = 0)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Tabs.SelectedIndex = selectedTab;
        // Loading waits for Loaded instead of the constructor; WPF can raise Loaded again if the
        // control re-enters the visual tree, which reloads it.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// The grids are queried with the current search text, so active filters carry over a refresh.
    /// </summary>
    private async Task RefreshAsync()
    {
        var summary = await _service.GetSummaryAsync();
        ActiveTechniciansText.Text = summary.ActiveTechnicians.ToString();
        AvailableTechniciansText.Text = summary.AvailableTechnicians.ToString();
        TotalBaysText.Text = summary.TotalBays.ToString();
        OccupiedBaysText.Text = summary.OccupiedBays.ToString();
        ActiveOrdersText.Text = summary.ActiveWorkOrders.ToString();
        WaitingPartsText.Text = summary.WaitingParts.ToString();

        TechniciansGrid.ItemsSource = await _service.GetTechniciansAsync(TechnicianSearchBox.Text);
        BaysGrid.ItemsSource = await _service.GetBaysAsync(BaySearchBox.Text);
    }

    private async void NewTechnician_Click(object sender, RoutedEventArgs e)
    {
        // The next code is fetched first and passed with a null technician to the dialog.
        var code = await _service.GetNextTechnicianCodeAsync();
        var dialog = new TechnicianDialog(null, code) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            // A failed save still triggers a refresh, so the grids show what is stored.
            var result = await _service.SaveTechnicianAsync(dialog.Technician, _user.Id);
            if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAsync();
        }
    }

    private async void NewBay_Click(object sender, RoutedEventArgs e)
    {
        var code = await _service.GetNextBayCodeAsync();
        var dialog = new ServiceBayDialog(null, code) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            var result = await _service.SaveBayAsync(dialog.Bay, _user.Id);
            if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The full technician is reloaded by Id instead of using the grid row; if it is gone, the
    /// double-click does nothing.
    /// </summary>
    private async void TechniciansGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (TechniciansGrid.SelectedItem is not LorveVo.Services.Models.TechnicianListItem selected) return;
        var technician = await _service.GetTechnicianAsync(selected.Id);
        if (technician is null) return;
        var dialog = new TechnicianDialog(technician, null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            var result = await _service.SaveTechnicianAsync(dialog.Technician, _user.Id);
            if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Same flow as the technician double-click, for bays.
    /// </summary>
    private async void BaysGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (BaysGrid.SelectedItem is not LorveVo.Services.Models.BayBoardItem selected) return;
        var bay = await _service.GetBayAsync(selected.Id);
        if (bay is null) return;
        var dialog = new ServiceBayDialog(bay, null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            var result = await _service.SaveBayAsync(dialog.Bay, _user.Id);
            if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshAsync();
        }
    }

    private async void ToggleAvailability_Click(object sender, RoutedEventArgs e)
    {
        if (TechniciansGrid.SelectedItem is not LorveVo.Services.Models.TechnicianListItem selected)
        {
            ModernDialog.Show("Seleccione un técnico.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        // Any value other than "Disponible" asks to make the technician available; "Disponible"
        // asks for the opposite.
        var makeAvailable = selected.Availability != "Disponible";
        var result = await _service.SetTechnicianAvailabilityAsync(selected.Id, makeAvailable, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.None);
        await RefreshAsync();
    }

    private async void TechnicianSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Before load nothing is queried, since the first RefreshAsync applies the search text
        // anyway.
        if (IsLoaded) TechniciansGrid.ItemsSource = await _service.GetTechniciansAsync(TechnicianSearchBox.Text);
    }

    private async void BaySearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) BaysGrid.ItemsSource = await _service.GetBaysAsync(BaySearchBox.Text);
    }
}
