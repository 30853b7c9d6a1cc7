/*
 * Collects the details for a new document: a file, a title, a category, and an optional customer
 * and vehicle. On load it fetches customers and vehicles from DocumentService and caches the
 * vehicles. Choosing a customer narrows the vehicle list to that customer's vehicles. Save
 * validates the input, fills Request and sets DialogResult, so the caller reads Request after the
 * dialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Services;
using LorveVo.Services.Models;
using Microsoft.Win32;
namespace LorveVo.WPF.Dialogs;
public partial class DocumentUploadDialog : Window
{
    private readonly DocumentService _service;
    public DocumentCreateRequest? Request { get; private set; }
    /// <summary>
    /// Starts empty, so filtering by customer before Loaded finishes yields no vehicles.
    /// </summary>
    private IReadOnlyList<DocumentVehicleOption> _vehicles = [];
    public DocumentUploadDialog(DocumentService service){InitializeComponent();_service=service;Loaded+=DocumentUploadDialog_Loaded;}
    private async void DocumentUploadDialog_Loaded(object sender,RoutedEventArgs e){CustomerBox.ItemsSource=await _service.GetCustomersAsync();_vehicles=await _service.GetVehiclesAsync();VehicleBox.ItemsSource=_vehicles;}
    /// <summary>
    /// Picking "report.pdf" with a blank title fills in "report"; a title already typed is kept.
    /// </summary>
    private void Browse_Click(object sender,RoutedEventArgs e){var dialog=new OpenFileDialog{Title="Seleccionar documento",Filter="Documentos e imágenes|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.doc;*.docx;*.xls;*.xlsx;*.csv;*.txt;*.rtf|Todos los archivos|*.*"};if(dialog.ShowDialog(this)!=true)return;FilePathBox.Text=dialog.FileName;if(string.IsNullOrWhiteSpace(TitleBox.Text))TitleBox.Text=Path.GetFileNameWithoutExtension(dialog.FileName);}
    /// <summary>
    /// A missing or non-int SelectedValue shows all vehicles. The vehicle selection is cleared on
    /// every change so it cannot point outside the new list.
    /// </summary>
    private void CustomerBox_SelectionChanged(object sender,SelectionChangedEventArgs e){if(CustomerBox.SelectedValue is int customerId)VehicleBox.ItemsSource=_vehicles.Where(x=>x.CustomerId==customerId).ToList();else VehicleBox.ItemsSource=_vehicles;VehicleBox.SelectedIndex=-1;}
    /// <summary>
    /// `as int?` gives null when no customer or vehicle is chosen, which leaves those links empty.
    /// </summary>
    private void Save_Click(object sender,RoutedEventArgs e){if(string.IsNullOrWhiteSpace(FilePathBox.Text)){ModernDialog.Show("Seleccione un archivo.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information);return;}if(string.IsNullOrWhiteSpace(TitleBox.Text)){ModernDialog.Show("Escriba un título para el documento.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information);return;}var category=(CategoryBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Otro";var module=ModuleBox.Text?.Trim()??string.Empty;Request=new DocumentCreateRequest{SourceFilePath=FilePathBox.Text,CustomerId=CustomerBox.SelectedValue as int?,VehicleId=VehicleBox.SelectedValue as int?,Category=category,Title=TitleBox.Text.Trim(),RelatedModule=module,RelatedReference=ReferenceBox.Text.Trim(),Notes=NotesBox.Text.Trim()};DialogResult=true;}
}
