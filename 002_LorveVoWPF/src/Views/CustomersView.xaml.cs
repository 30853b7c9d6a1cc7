/*
 * Lists customers with a 250 ms debounced search and supports create, edit and an active/inactive
 * toggle through CustomerService. The edit button and a double-click share EditSelectedAsync. That
 * method fetches the full record by id before opening the dialog. Every successful save or toggle
 * reloads the list with the current search text. Failures show the service error.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class CustomersView : UserControl
{
    private readonly LorveVo.Services.CustomerService _customerService;
    private readonly AuthenticatedUser _user;
    private System.Threading.CancellationTokenSource? _searchCts;

    public CustomersView(LorveVo.Services.CustomerService customerService, AuthenticatedUser user)
    {
        InitializeComponent();
        _customerService = customerService;
        _user = user;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        GridCustomers.ItemsSource = await _customerService.SearchAsync(SearchBox.Text);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchCts?.Cancel();
        _searchCts = new System.Threading.CancellationTokenSource();
        // The token is captured locally. After a later keystroke replaces _searchCts, this call
        // still checks the token it started with.
        var token = _searchCts.Token;
        try
        {
            await System.Threading.Tasks.Task.Delay(250, token);
            GridCustomers.ItemsSource = await _customerService.SearchAsync(SearchBox.Text, token);
        }
        catch (OperationCanceledException) { }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new customer. EditSelectedAsync passes a loaded
        // customer instead.
        var dialog = new CustomerDialog(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        var result = await _customerService.SaveAsync(dialog.Customer, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error, "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
        else await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync();
    private async void GridCustomers_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => await EditSelectedAsync();

    private async System.Threading.Tasks.Task EditSelectedAsync()
    {
        // With no selection, or a row of another type, nothing happens.
        if (GridCustomers.SelectedItem is not LorveVo.Services.Models.CustomerListItem selected) return;
        var customer = await _customerService.GetAsync(selected.Id);
        // A record that cannot be loaded ends the edit silently, with no dialog.
        if (customer is null) return;

        var dialog = new CustomerDialog(customer) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        var result = await _customerService.SaveAsync(dialog.Customer, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error, "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
        else await LoadAsync();
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (GridCustomers.SelectedItem is not LorveVo.Services.Models.CustomerListItem selected) return;
        // The requested state is the opposite of the row's IsActive. For example, an active row
        // sends false and deactivates the customer.
        var result = await _customerService.SetActiveAsync(selected.Id, !selected.IsActive, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error, "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
        else await LoadAsync();
    }
}
