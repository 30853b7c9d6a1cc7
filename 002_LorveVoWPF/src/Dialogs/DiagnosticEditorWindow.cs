/*
 * Lets a user edit one vehicle diagnostic and add diagnostic codes to it through a
 * DiagnosticService. The constructor copies the entity into the controls, and Save copies the
 * edited values back and persists them. Saving and adding a code both reload the diagnostic from
 * the service on success, which replaces _entity and refills every control. Each step is keyed on
 * _entity.Id and the signed-in user's Id.
 */
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;
using System.Windows;
using System.Windows.Controls;
namespace LorveVo.WPF.Dialogs;
public partial class DiagnosticEditorWindow : Window
{
    private readonly DiagnosticService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Not readonly, because RefreshAsync swaps in a freshly fetched copy after each successful
    /// save or code addition.
    /// </summary>
    private VehicleDiagnostic _entity;
    public DiagnosticEditorWindow(DiagnosticService service, AuthenticatedUser user, VehicleDiagnostic entity)
    {
        InitializeComponent(); _service=service;_user=user;_entity=entity;LoadEntity();
    }
    /// <summary>
    /// Returns null when nothing is selected or the item is not a ComboBoxItem, so callers supply
    /// their own defaults.
    /// </summary>
    private static string? Selected(ComboBox box)=>((box.SelectedItem as ComboBoxItem)?.Content)?.ToString();
    /// <summary>
    /// Matches item text ignoring case; if nothing matches, it falls back to the first item, and it
    /// leaves an empty combo unchanged.
    /// </summary>
    private static void Select(ComboBox box,string value){foreach(var item in box.Items.OfType<ComboBoxItem>()){if(string.Equals(item.Content?.ToString(),value,StringComparison.OrdinalIgnoreCase)){box.SelectedItem=item;return;}}if(box.Items.Count>0)box.SelectedIndex=0;}
    private void LoadEntity(){
        // Reads through VehicleReception.Vehicle.Customer without null checks, so those must be
        // loaded with the entity. The code status combo is reset to "Detectado" on every load.
        // Only active codes are shown. Only inspection items marked "Recomendado" or "Urgente" are
        // shown, in SortOrder. The inspection grid gets null when there is no linked inspection.
        TitleText.Text=_entity.DiagnosticNumber;VehicleText.Text=$"{_entity.VehicleReception.Vehicle.LicensePlate} · {_entity.VehicleReception.Vehicle.Make} {_entity.VehicleReception.Vehicle.Model} · {_entity.VehicleReception.Vehicle.Customer.FirstName} {_entity.VehicleReception.Vehicle.Customer.LastName}";ReceptionText.Text=_entity.VehicleReception.ReceptionNumber;InspectionText.Text=_entity.VehicleInspection?.InspectionNumber??"Sin DVI vinculada";TechnicianText.Text=_entity.DiagnosedByUser?.DisplayName??_user.DisplayName;SymptomBox.Text=_entity.CustomerSymptom;FindingsBox.Text=_entity.TechnicianFindings;TestsBox.Text=_entity.TestsPerformed;RootCauseBox.Text=_entity.RootCause;DiagnosisBox.Text=_entity.TechnicalDiagnosis;SolutionBox.Text=_entity.RecommendedSolution;Select(StatusCombo,_entity.Status);Select(SeverityCombo,_entity.Severity);Select(CodeStatusCombo,"Detectado");CodesGrid.ItemsSource=_entity.Codes.Where(x=>x.IsActive).ToList();InspectionGrid.ItemsSource=_entity.VehicleInspection?.Items.Where(x=>x.Status is "Recomendado" or "Urgente").OrderBy(x=>x.SortOrder).ToList();
    }
    private async void Save_Click(object sender,RoutedEventArgs e){
        // The entity is changed before the save call, so a failed save still leaves the edits on
        // it.
        _entity.Status=Selected(StatusCombo)??"En proceso";_entity.Severity=Selected(SeverityCombo)??"Normal";_entity.CustomerSymptom=SymptomBox.Text;_entity.TechnicianFindings=FindingsBox.Text;_entity.TestsPerformed=TestsBox.Text;_entity.RootCause=RootCauseBox.Text;_entity.TechnicalDiagnosis=DiagnosisBox.Text;_entity.RecommendedSolution=SolutionBox.Text;
        var result=await _service.SaveAsync(_entity,_user.Id);
        if(!result.Success){ModernDialog.Show(result.Error??"No se pudo guardar.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        ModernDialog.Show("Diagnóstico guardado correctamente.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information);await RefreshAsync();
    }
    private async void AddCode_Click(object sender,RoutedEventArgs e){
        var result=await _service.AddCodeAsync(_entity.Id,CodeBox.Text,CodeDescriptionBox.Text,SystemBox.Text,Selected(CodeStatusCombo),_user.Id);
        if(!result.Success){ModernDialog.Show(result.Error??"No se pudo agregar el código.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // Inputs are cleared only on success, so a rejected code stays in the boxes for
        // correction.
        CodeBox.Clear();CodeDescriptionBox.Clear();SystemBox.Clear();await RefreshAsync();
    }
    /// <summary>
    /// A null result keeps the current entity and leaves the controls as they are.
    /// </summary>
    private async Task RefreshAsync(){var fresh=await _service.GetAsync(_entity.Id);if(fresh is null)return;_entity=fresh;LoadEntity();}
    private void Close_Click(object sender,RoutedEventArgs e)=>Close();
}
