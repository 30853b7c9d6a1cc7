/*
 * Lists vehicles in a grid filtered by the search box and lets the user create and edit them, open
 * a 360 window, and switch a vehicle between active and inactive. Writes go through VehicleService
 * with the current user's Id. A successful write reloads the grid from the current search text; a
 * failed one shows the service's error and leaves the grid as it was. The create and edit dialogs
 * get a customer list fetched from CustomerService each time they open.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Core.Models;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;

namespace LorveVo.WPF.Views;

public partial class VehiclesView : System.Windows.Controls.UserControl
{
    private readonly VehicleService _vehicleService;
    private readonly CustomerService _customerService;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Source for the latest typed search; each keystroke cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public VehiclesView(VehicleService vehicleService, CustomerService customerService, AuthenticatedUser user)
    {
        InitializeComponent();
        _vehicleService = vehicleService;
        _customerService = customerService;
        _user = user;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Used for the first load, Refresh and reloads after saves. No token is passed, so typing does
    /// not cancel these calls.
    /// </summary>
    private async Task LoadAsync() => GridVehicles.ItemsSource = await _vehicleService.SearchAsync(SearchBox.Text);
    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => await LoadAsync();
    private async void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        // The token is copied to a local, so this handler keeps using its own token even after a
        // later keystroke replaces the field.
        var token = _searchCts.Token;
        try
        {
            // A later keystroke cancels this delay, so a typed search runs only after 250 ms
            // without further typing.
            await Task.Delay(250, token);
            GridVehicles.ItemsSource = await _vehicleService.SearchAsync(SearchBox.Text, cancellationToken: token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Called again for every dialog with an empty search text, so the customer list is current
    /// when the dialog opens.
    /// </summary>
    private async Task<IReadOnlyList<CustomerListItem>> CustomersAsync()
        => await _customerService.SearchAsync(string.Empty);

    private async void New_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new VehicleDialog(await CustomersAsync()) { Owner = Window.GetWindow(this) };
        // Nothing is saved unless the dialog returns true; cancelling or closing it returns false
        // or null.
        if (dialog.ShowDialog() != true) return;
        var result = await _vehicleService.SaveAsync(dialog.Vehicle, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error!, "WELNETIX Solution", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        else await LoadAsync();
    }

    private async void View360_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without a selected row nothing happens, and a vehicle that the service no longer finds
        // also ends the call quietly.
        if (GridVehicles.SelectedItem is not VehicleListItem row) return;

        var vehicle =
            await _vehicleService.GetAsync(row.Id);

        if (vehicle == null) return;

        new Vehicle360Window(vehicle)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    /// <summary>
    /// The button and a double-click on the grid take the same edit path.
    /// </summary>
    private async void Edit_Click(object sender, System.Windows.RoutedEventArgs e) => await EditSelectedAsync();
    private async void GridVehicles_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await EditSelectedAsync();

    private async Task EditSelectedAsync()
    {
        if (GridVehicles.SelectedItem is not VehicleListItem row)
            return;

        // The full vehicle is fetched by Id, so the dialog edits the stored record and not the
        // list row.
        var vehicle = await _vehicleService.GetAsync(row.Id);

        if (vehicle is null)
            return;

        var dialog = new VehicleDialog(
            await CustomersAsync(),
            vehicle)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true)
            return;

        var result =
            await _vehicleService.SaveAsync(
                dialog.Vehicle,
                _user.Id);

        if (!result.Success)
        {
            ModernDialog.Show(
                result.Error!,
                "WELNETIX Solution",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        await LoadAsync();
    }

    private async void Toggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (GridVehicles.SelectedItem is not VehicleListItem row) return;
        // The requested state is the opposite of what the grid row showed when the list was last
        // loaded.
        var result = await _vehicleService.SetActiveAsync(row.Id, !row.IsActive, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error!, "WELNETIX Solution", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        else await LoadAsync();
    }
}
