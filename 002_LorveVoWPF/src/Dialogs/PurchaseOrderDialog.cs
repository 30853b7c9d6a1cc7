/*
 * Creates or edits a purchase order in a window. The constructor copies the header of the given
 * order into Purchase. Once the window has loaded, supplier and item lists are filled from
 * InventoryService, and any existing lines are copied into a local collection shown in the grid.
 * The add and remove buttons change that collection and refresh the displayed total. On save, the
 * checked values and new copies of the lines are written into Purchase, and the caller reads
 * Purchase after DialogResult becomes true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Services;

namespace LorveVo.WPF.Dialogs;
public partial class PurchaseOrderDialog : Window{
private readonly InventoryService _service;
public Core.Entities.PurchaseOrder Purchase{get;}
/// <summary>
/// Working copy of the lines, bound to LinesGrid. Adding or removing rows here never changes the
/// Items list of the order that was passed in.
/// </summary>
private readonly ObservableCollection<Core.Entities.PurchaseOrderItem> _lines=new();
/// <summary>
/// The header is copied field by field, so cancelling leaves the caller's order unchanged. Items
/// are copied later, in LoadAsync. An Id of 0 marks a new order in the heading.
/// </summary>
public PurchaseOrderDialog(InventoryService service,Core.Entities.PurchaseOrder? value=null){InitializeComponent();_service=service;Purchase=value is null?new():new(){Id=value.Id,PurchaseNumber=value.PurchaseNumber,SupplierId=value.SupplierId,OrderedAtUtc=value.OrderedAtUtc,ExpectedAtUtc=value.ExpectedAtUtc,ReceivedAtUtc=value.ReceivedAtUtc,Status=value.Status,Subtotal=value.Subtotal,TaxAmount=value.TaxAmount,TotalAmount=value.TotalAmount,Reference=value.Reference,Notes=value.Notes,CreatedByUserId=value.CreatedByUserId,IsActive=value.IsActive,CreatedAtUtc=value.CreatedAtUtc,UpdatedAtUtc=value.UpdatedAtUtc};HeaderText.Text=Purchase.Id==0?"Nueva compra":$"Editar {Purchase.PurchaseNumber}";LinesGrid.ItemsSource=_lines;Loaded+=async(_,_)=>await LoadAsync(value);}
/// <summary>
/// Both lists are loaded before the existing values are selected. Status is matched by the text of
/// each combo item, and the first status is chosen when nothing matches or the order is new.
/// </summary>
private async Task LoadAsync(Core.Entities.PurchaseOrder? source){SupplierBox.ItemsSource=await _service.GetActiveSuppliersAsync();ItemBox.ItemsSource=await _service.GetActiveItemsAsync();if(source is not null){SupplierBox.SelectedValue=source.SupplierId;ReferenceBox.Text=source.Reference;TaxBox.Text=source.TaxAmount.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture);NotesBox.Text=source.Notes;foreach(ComboBoxItem i in StatusBox.Items)if((string)i.Content==source.Status){StatusBox.SelectedItem=i;break;}foreach(var l in source.Items)_lines.Add(new(){Id=l.Id,InventoryItemId=l.InventoryItemId,InventoryItem=l.InventoryItem,Quantity=l.Quantity,UnitCost=l.UnitCost,LineTotal=l.LineTotal,ReceivedQuantity=l.ReceivedQuantity});}if(StatusBox.SelectedIndex<0)StatusBox.SelectedIndex=0;UpdateTotal();}
private void ItemBox_SelectionChanged(object sender,SelectionChangedEventArgs e){if(ItemBox.SelectedItem is Core.Entities.InventoryItem item)UnitCostBox.Text=item.CostPrice.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture);}
/// <summary>
/// Quantity must be positive and cost must not be negative. The line total is rounded to cents with
/// Math.Round's default to-even rule, so 3 × 1.255 = 3.765 becomes 3.76.
/// </summary>
private void AddLine_Click(object sender,RoutedEventArgs e){if(ItemBox.SelectedItem is not Core.Entities.InventoryItem item){ErrorText.Text="Seleccione un artículo.";return;}if(!decimal.TryParse(QuantityBox.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var quantity)||quantity<=0||!decimal.TryParse(UnitCostBox.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var cost)||cost<0){ErrorText.Text="Cantidad o costo inválidos.";return;}_lines.Add(new(){InventoryItemId=item.Id,InventoryItem=item,Quantity=quantity,UnitCost=cost,LineTotal=Math.Round(quantity*cost,2)});ErrorText.Text=string.Empty;UpdateTotal();}
private void RemoveLine_Click(object sender,RoutedEventArgs e){if(LinesGrid.SelectedItem is Core.Entities.PurchaseOrderItem line){_lines.Remove(line);UpdateTotal();}}
/// <summary>
/// A tax value that does not parse counts as zero here, so the shown total is just the sum of the
/// lines until the tax is valid.
/// </summary>
private void UpdateTotal(){var sub=_lines.Sum(x=>x.LineTotal);decimal.TryParse(TaxBox.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var tax);TotalText.Text=(sub+tax).ToString("C",System.Globalization.CultureInfo.CurrentCulture);}
/// <summary>
/// Saving requires a supplier, at least one line and a tax that is not negative. Status falls back
/// to Borrador. The copied lines carry only the item key, quantities and amounts, not Id or
/// InventoryItem.
/// </summary>
private void Save_Click(object sender,RoutedEventArgs e){if(SupplierBox.SelectedValue is not int supplierId){ErrorText.Text="Seleccione un proveedor.";return;}if(_lines.Count==0){ErrorText.Text="Agregue al menos un artículo.";return;}if(!decimal.TryParse(TaxBox.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var tax)||tax<0){ErrorText.Text="Impuesto inválido.";return;}Purchase.SupplierId=supplierId;Purchase.Status=(StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Borrador";Purchase.Reference=ReferenceBox.Text;Purchase.TaxAmount=tax;Purchase.Notes=NotesBox.Text;Purchase.Items=_lines.Select(x=>new Core.Entities.PurchaseOrderItem{InventoryItemId=x.InventoryItemId,Quantity=x.Quantity,UnitCost=x.UnitCost,LineTotal=x.LineTotal,ReceivedQuantity=x.ReceivedQuantity}).ToList();DialogResult=true;}
private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
}
