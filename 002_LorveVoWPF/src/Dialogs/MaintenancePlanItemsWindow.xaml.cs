/*
 * Manages the list of catalog services attached to one maintenance plan. When the window loads, it
 * fills the catalog combo and then the grid. Add_Click and Remove_Click each check the selection
 * and call the service with the user id. They then reload the grid whatever the outcome, showing
 * the service's error text when the call fails.
 */
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class MaintenancePlanItemsWindow : Window
{
    private readonly MaintenancePlanService _service;
    private readonly int _userId;
    private readonly int _planId;

    public MaintenancePlanItemsWindow(MaintenancePlanService service, int userId, int planId, string planName)
    {
        InitializeComponent();
        _service = service;
        _userId = userId;
        _planId = planId;
        TitleText.Text = "Servicios · " + planName;
        Loaded += async (_, _) =>
        {
            CatalogCombo.ItemsSource = await _service.GetCatalogOptionsAsync();
            await RefreshAsync();
        };
    }

    /// <summary>
    /// Reloads the grid with the current items of this window's plan; each add and remove calls it
    /// afterwards.
    /// </summary>
    private async Task RefreshAsync() =>
        ItemsGrid.ItemsSource = await _service.GetItemsAsync(_planId);

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (CatalogCombo.SelectedItem is not ServiceCatalogListItem service)
        {
            ModernDialog.Show("Seleccione un servicio del catálogo.");
            return;
        }

        // Quantity is parsed with the current culture and must be above zero, so "0" or "-2" is
        // rejected before any service call.
        if (!decimal.TryParse(QuantityBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity)
            || quantity <= 0)
        {
            ModernDialog.Show("Cantidad inválida.");
            return;
        }

        var result = await _service.AddItemAsync(_planId, service.Id, quantity, _userId);
        if (!result.Success)
            ModernDialog.Show(result.Error!);

        await RefreshAsync();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not MaintenancePlanItemListItem item)
        {
            ModernDialog.Show("Seleccione un servicio.");
            return;
        }

        // Removal uses the grid row's own Id; the plan id is not needed here.
        var result = await _service.RemoveItemAsync(item.Id, _userId);
        if (!result.Success)
            ModernDialog.Show(result.Error!);

        await RefreshAsync();
    }
}
