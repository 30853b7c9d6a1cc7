/*
 * Shows the inventory as summary cards plus four searchable grids for items, suppliers, purchase
 * orders and stock movements, and runs create, edit, stock adjustment and purchase receipt through
 * modal dialogs. Every successful change calls LoadAllAsync, which refreshes the cards and then
 * reloads the four grids one after another with no cancellation. Each search box debounces its own
 * grid through DebounceAsync, whose token sources live in one dictionary keyed by the grid's load
 * method. Edits fetch the full record by the selected row's id before opening the dialog, and
 * failures go through Warn.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using LorveVo.Services.Models;
using System.Threading;
using LorveVo.Core.Entities;
using System.Windows.Input;

namespace LorveVo.WPF.Views;

public partial class InventoryView : UserControl
{
    private readonly InventoryService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Keys are delegates made from the same method group on this instance; such delegates compare
    /// equal by target and method, so each search box finds its previous token source again.
    /// </summary>
    private readonly Dictionary<Func<CancellationToken,Task>,CancellationTokenSource> _cts=new();

    public InventoryView(InventoryService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service=service;
        _user=user;
        Loaded+=async (_,_)=>await LoadAllAsync();
    }

    private async Task LoadAllAsync()
    {
        var summary=await _service.GetSummaryAsync();
        ActiveItemsText.Text=summary.ActiveItems.ToString();
        LowStockText.Text=summary.LowStockItems.ToString();
        // "C" formats with the current culture's currency symbol and decimals.
        ValueText.Text=summary.InventoryCostValue.ToString("C");
        await LoadItemsAsync();
        await LoadSuppliersAsync();
        await LoadPurchasesAsync();
        await LoadMovementsAsync();
    }

    private async Task LoadItemsAsync(CancellationToken ct = default)
        => ItemsGrid.ItemsSource=await _service.SearchItemsAsync(ItemSearchBox.Text,LowOnlyCheck.IsChecked==true,ct);

    private async Task LoadSuppliersAsync(CancellationToken ct = default)
        => SuppliersGrid.ItemsSource=await _service.SearchSuppliersAsync(SupplierSearchBox.Text,ct);

    private async Task LoadPurchasesAsync(CancellationToken ct = default)
        => PurchasesGrid.ItemsSource=await _service.SearchPurchasesAsync(PurchaseSearchBox.Text,ct);

    private async Task LoadMovementsAsync(CancellationToken ct = default)
        => MovementsGrid.ItemsSource=await _service.GetMovementsAsync(MovementSearchBox.Text,ct);

    /// <summary>
    /// Each search box has its own token source, keyed by its load. A keystroke cancels that box's
    /// search still waiting or running, so only its last change within 250 ms runs, and the other
    /// boxes' searches go on.
    /// </summary>
    private async Task DebounceAsync(Func<CancellationToken,Task> action)
    {
        if(_cts.TryGetValue(action,out var previous))previous.Cancel();
        // The new source is stored before the await, so the next keystroke cancels this one rather
        // than an older one.
        var cts=_cts[action]=new CancellationTokenSource();
        try
        {
            // A cancel during the delay throws OperationCanceledException, which is caught, so a
            // superseded keystroke ends quietly; the same token is also passed into the load.
            await Task.Delay(250,cts.Token);
            await action(cts.Token);
        }
        catch(OperationCanceledException){}
    }

    private async void ItemSearchBox_TextChanged(object s,TextChangedEventArgs e)
        => await DebounceAsync(LoadItemsAsync);

    private async void SupplierSearchBox_TextChanged(object s,TextChangedEventArgs e)
        => await DebounceAsync(LoadSuppliersAsync);

    private async void PurchaseSearchBox_TextChanged(object s,TextChangedEventArgs e)
        => await DebounceAsync(LoadPurchasesAsync);

    private async void MovementSearchBox_TextChanged(object s,TextChangedEventArgs e)
        => await DebounceAsync(LoadMovementsAsync);

    private async void LowOnlyCheck_Changed(object s,RoutedEventArgs e)
    {
        // Skips changes before the view is loaded, since Loaded's LoadAllAsync reads the checkbox
        // anyway; afterwards the item grid reloads at once, without debounce.
        if(IsLoaded)await LoadItemsAsync();
    }

    private async void Tabs_SelectionChanged(object s,SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from the grids inside the tabs;
        // only a switch on Tabs itself refreshes the summary cards, and the grids are left as they
        // were.
        if(!IsLoaded||e.Source!=Tabs)return;
        var summary=await _service.GetSummaryAsync();
        ActiveItemsText.Text=summary.ActiveItems.ToString();
        LowStockText.Text=summary.LowStockItems.ToString();
        ValueText.Text=summary.InventoryCostValue.ToString("C");
    }

    // ====== Items ======
    private async void NewItem_Click(object s,RoutedEventArgs e)
    {
        var nextCode=await _service.GetNextItemCodeAsync();
        // A null item with a generated code puts the dialog in create mode; EditItemAsync passes
        // the loaded item and a null code instead.
        var dialog=new InventoryItemDialog(null,nextCode){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var saveResult=await _service.SaveItemAsync(dialog.Item,_user.Id);
        if(!saveResult.Success)Warn(saveResult.Error);else await LoadAllAsync();
    }

    private async void EditItem_Click(object s,RoutedEventArgs e)
        => await EditItemAsync();

    private async void ItemsGrid_MouseDoubleClick(object s,MouseButtonEventArgs e)
        => await EditItemAsync();

    private async Task EditItemAsync()
    {
        // Shared by the button and double-click; with no selected row it returns silently, unlike
        // AdjustStock_Click, which warns.
        if(ItemsGrid.SelectedItem is not InventoryItemListItem row)return;
        var item=await _service.GetItemAsync(row.Id);
        // A null result ends the edit without a message.
        if(item is null)return;
        var dialog=new InventoryItemDialog(item,null){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var saveResult=await _service.SaveItemAsync(dialog.Item,_user.Id);
        if(!saveResult.Success)Warn(saveResult.Error);else await LoadAllAsync();
    }

    private async void AdjustStock_Click(object s,RoutedEventArgs e)
    {
        if(ItemsGrid.SelectedItem is not InventoryItemListItem row)
        {Warn("Seleccione un artículo.");return;}
        // The dialog gets the row's SKU and name joined by " · " and the row's stock quantity as
        // loaded in the grid.
        var dialog=new StockAdjustmentDialog(row.Sku+" · "+row.Name,row.StockQuantity){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        // The service receives the row id, the dialog's delta and notes, and the user id; a
        // success reloads everything, so the cards show the new low-stock count.
        var adjustResult=await _service.AdjustStockAsync(row.Id,dialog.QuantityDelta,dialog.Notes,_user.Id);
        if(!adjustResult.Success)Warn(adjustResult.Error);else await LoadAllAsync();
    }

    // ====== Suppliers ======
    private async void NewSupplier_Click(object s,RoutedEventArgs e)
    {
        var nextCode=await _service.GetNextSupplierCodeAsync();
        var dialog=new SupplierDialog(null,nextCode){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var saveResult=await _service.SaveSupplierAsync(dialog.Supplier,_user.Id);
        if(!saveResult.Success)Warn(saveResult.Error);else await LoadAllAsync();
    }

    private async void EditSupplier_Click(object s,RoutedEventArgs e)
        => await EditSupplierAsync();

    private async void SuppliersGrid_MouseDoubleClick(object s,MouseButtonEventArgs e)
        => await EditSupplierAsync();

    private async Task EditSupplierAsync()
    {
        if(SuppliersGrid.SelectedItem is not SupplierListItem row)return;
        var supplier=await _service.GetSupplierAsync(row.Id);
        if(supplier is null)return;
        var dialog=new SupplierDialog(supplier,null){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var saveResult=await _service.SaveSupplierAsync(dialog.Supplier,_user.Id);
        if(!saveResult.Success)Warn(saveResult.Error);else await LoadAllAsync();
    }

    // ====== Purchases ======
    private async void NewPurchase_Click(object s,RoutedEventArgs e)
    {
        // The purchase dialog gets the service itself, unlike the item and supplier dialogs, and
        // null means a new order.
        var dialog=new PurchaseOrderDialog(_service,null){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var result=await _service.SavePurchaseAsync(dialog.Purchase,_user.Id);
        if(!result.Success)Warn(result.Error);else await LoadAllAsync();
    }

    private async void EditPurchase_Click(object s,RoutedEventArgs e)
        => await EditPurchaseAsync();

    private async void PurchasesGrid_MouseDoubleClick(object s,MouseButtonEventArgs e)
        => await EditPurchaseAsync();

    private async Task EditPurchaseAsync()
    {
        if(PurchasesGrid.SelectedItem is not PurchaseOrderListItem row)return;
        var purchase=await _service.GetPurchaseAsync(row.Id);
        if(purchase is null)return;
        var dialog=new PurchaseOrderDialog(_service,purchase){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var result=await _service.SavePurchaseAsync(dialog.Purchase,_user.Id);
        if(!result.Success)Warn(result.Error);else await LoadAllAsync();
    }
    
    private async void ReceivePurchase_Click(object s,RoutedEventArgs e)
    {
        if(PurchasesGrid.SelectedItem is not PurchaseOrderListItem row)
        {Warn("Seleccione una compra.");return;}
        // Any answer other than Yes cancels the receipt.
        if(ModernDialog.Show("¿Recibir "+row.PurchaseNumber+" y sumar sus artículos al inventario?","WELNETIX Solution",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
        var result=await _service.ReceivePurchaseAsync(row.Id,_user.Id);
        if(!result.Success)Warn(result.Error);else await LoadAllAsync();
    }

    /// <summary>
    /// A null error text falls back to a generic message, so failed results without an Error still
    /// show a warning.
    /// </summary>
    private static void Warn(string? text)
        => ModernDialog.Show(text??"Operación no completada.","WELNETIX Solution",MessageBoxButton.OK,MessageBoxImage.Warning);
}
