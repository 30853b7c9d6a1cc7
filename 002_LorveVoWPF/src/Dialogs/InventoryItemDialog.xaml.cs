/*
 * Dialog for creating or editing an inventory item, working on its own copy exposed as Item. The
 * constructor builds that copy and fills the controls from it. Save_Click validates the text,
 * writes it back into Item and closes with DialogResult true, so the caller reads Item only after
 * a true result. Cancel closes with false.
 */
using System.Globalization; using System.Linq; using System.Windows; using System.Windows.Controls; using LorveVo.Core.Entities;
namespace LorveVo.WPF.Dialogs;
public partial class InventoryItemDialog:Window{
 public InventoryItem Item {get;}
 public InventoryItemDialog(InventoryItem? value=null,string? generatedCode=null){
  InitializeComponent();
  // Copy the fields into a new object, with ToArray giving RowVersion its own array, so edits
  // never touch the caller's instance.
  Item=value is null?new() :new(){Id=value.Id,Sku=value.Sku,Name=value.Name,Category=value.Category,Brand=value.Brand,Unit=value.Unit,CostPrice=value.CostPrice,SalePrice=value.SalePrice,StockQuantity=value.StockQuantity,MinimumStock=value.MinimumStock,Location=value.Location,Notes=value.Notes,IsActive=value.IsActive,CreatedAtUtc=value.CreatedAtUtc,UpdatedAtUtc=value.UpdatedAtUtc,RowVersion=value.RowVersion.ToArray()};
  HeaderText.Text=Item.Id==0?"Nuevo artículo":"Editar artículo";
  // An Id of 0 marks a new item, so only new items take generatedCode, falling back to Sku when it
  // is null.
  SkuBox.Text=Item.Id==0?generatedCode??Item.Sku:Item.Sku; NameBox.Text=Item.Name; CategoryBox.Text=Item.Category; BrandBox.Text=Item.Brand; LocationBox.Text=Item.Location;
  CostBox.Text=Item.CostPrice.ToString("0.00",CultureInfo.CurrentCulture); SaleBox.Text=Item.SalePrice.ToString("0.00",CultureInfo.CurrentCulture); StockBox.Text=Item.StockQuantity.ToString("0.##",CultureInfo.CurrentCulture); MinimumBox.Text=Item.MinimumStock.ToString("0.##",CultureInfo.CurrentCulture); NotesBox.Text=Item.Notes; ActiveCheck.IsChecked=Item.IsActive;
  // Select the unit entry whose string content matches the stored unit.
  foreach(ComboBoxItem x in UnitBox.Items)if((string)x.Content==Item.Unit){UnitBox.SelectedItem=x;break;}
  // With no match, the first unit is chosen.
  if(UnitBox.SelectedIndex<0)UnitBox.SelectedIndex=0;
 }
 private void Save_Click(object sender,RoutedEventArgs e){
  if(string.IsNullOrWhiteSpace(SkuBox.Text)||string.IsNullOrWhiteSpace(NameBox.Text)){ErrorText.Text="SKU y nombre son obligatorios.";return;}
  // Numbers parse with the same current culture used to format them, so "12,50" round-trips in a
  // comma-decimal culture. Any negative value is rejected.
  if(!decimal.TryParse(CostBox.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out decimal cost)||cost<0||!decimal.TryParse(SaleBox.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out decimal sale)||sale<0||!decimal.TryParse(MinimumBox.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out decimal min)||min<0){ErrorText.Text="Revise costo, precio y stock mínimo.";return;}
  // Setting DialogResult closes the window.
  Item.Sku=SkuBox.Text;Item.Name=NameBox.Text;Item.Category=CategoryBox.Text;Item.Brand=BrandBox.Text;Item.Unit=(UnitBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Unidad";Item.CostPrice=cost;Item.SalePrice=sale;Item.MinimumStock=min;Item.Location=LocationBox.Text;Item.Notes=NotesBox.Text;Item.IsActive=ActiveCheck.IsChecked.GetValueOrDefault(); DialogResult=true;
 }
 private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
}
