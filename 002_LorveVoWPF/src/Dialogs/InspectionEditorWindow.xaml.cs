/*
 * Edits one vehicle inspection. LoadEntity paints the header, the vehicle line and the item grid
 * from the inspection held in _entity. Save copies the status, summary and recommendations back
 * into that inspection and sends it to InspectionService with the current user's Id. After a
 * successful save or photo upload, RefreshAsync loads a fresh copy, replaces _entity and repaints
 * every control. Failures show a warning and keep the current copy on screen.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;

namespace LorveVo.WPF.Dialogs;

public partial class InspectionEditorWindow : Window
{
    private readonly InspectionService _service;
    private readonly AuthenticatedUser _user;
    private VehicleInspection _entity;

    public InspectionEditorWindow(InspectionService service, AuthenticatedUser user, VehicleInspection entity)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        _entity = entity;
        // Fixed choices offered by the status column, set before LoadEntity fills the grid.
        StatusColumn.ItemsSource = new[] { "Pendiente", "Correcto", "Recomendado", "Urgente", "No aplica" };
        LoadEntity();
    }

    private void LoadEntity()
    {
        TitleText.Text = _entity.InspectionNumber;
        VehicleText.Text = $"{_entity.VehicleReception.ReceptionNumber} · {_entity.VehicleReception.Vehicle.LicensePlate} · {_entity.VehicleReception.Vehicle.Make} {_entity.VehicleReception.Vehicle.Model} · {_entity.VehicleReception.Vehicle.Customer.FirstName} {_entity.VehicleReception.Vehicle.Customer.LastName}";
        // Selects the combo item whose text equals the stored status. An unknown or empty status
        // falls back to the first item, so the combo is never left with no selection.
        StatusCombo.SelectedItem = StatusCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Content == _entity.Status) ?? StatusCombo.Items[0];
        SummaryBox.Text = _entity.Summary;
        RecommendationsBox.Text = _entity.Recommendations;
        // Items are shown in SortOrder order, whatever order the inspection holds them in.
        ItemsGrid.ItemsSource = _entity.Items.OrderBy(x => x.SortOrder).ToList();
    }

    private async Task RefreshAsync()
    {
        // If the inspection is no longer found, the window keeps showing the copy it already has.
        var fresh = await _service.GetAsync(_entity.Id);
        if (fresh is null) return;
        _entity = fresh;
        LoadEntity();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell that is still being edited, so its value is in the inspection before it
        // is saved.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // With no status selected, the saved status becomes En proceso.
        _entity.Status = (StatusCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "En proceso";
        _entity.Summary = SummaryBox.Text;
        _entity.Recommendations = RecommendationsBox.Text;
        var result = await _service.SaveAsync(_entity, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No se pudo guardar.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ModernDialog.Show("Inspección guardada correctamente.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloads after saving, so the window shows what was stored.
        await RefreshAsync();
    }

    private async void AddPhotos_Click(object sender, RoutedEventArgs e)
    {
        // Photos are attached to one inspection item, so a grid row must be selected first.
        if (ItemsGrid.SelectedItem is not InspectionItem item)
        {
            ModernDialog.Show("Seleccione un punto de inspección.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Seleccionar evidencias", Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        // All chosen files go to the service in one call, with the item's Id and the current
        // user's Id.
        var result = await _service.AddPhotosAsync(item.Id, dlg.FileNames, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No se pudieron agregar las fotos.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Like the diagnostic editor, the reload replaces unsaved edits with the stored copy.
        await RefreshAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
