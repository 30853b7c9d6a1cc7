/*
 * Modal form for entering a payment. On save it checks the amount, then exposes the amount,
 * method, trimmed reference and notes to the caller through its properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;
public partial class PaymentDialog : Window{
public decimal Amount{get;private set;}public string? Reference=>ReferenceBox.Text.Trim();public string? Notes=>NotesBox.Text.Trim();public string? Method{get;private set;}="Efectivo";
public PaymentDialog(){InitializeComponent();}
/// <summary>
/// The amount must parse in the current culture and be above zero, or a warning is shown and the
/// dialog stays open. If no method is selected, the method falls back to Efectivo.
/// </summary>
private void Save_Click(object s,RoutedEventArgs e){if(!decimal.TryParse(AmountBox.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var amount)||amount<=0){ModernDialog.Show("Ingrese un monto válido.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning);return;}Amount=amount;Method=(MethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Efectivo";DialogResult=true;}
private void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;}
