/*
 * Edits one service catalog entry. If an existing item is passed, its values are loaded into the
 * form; otherwise only an optional generated code is filled in. Save parses hours and price, then
 * sends the form to ServiceCatalogService.SaveAsync with the item's Id (null when new) and the
 * acting user id. On a failed result it shows the error and the window stays open; on success the
 * window closes with DialogResult true.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Services.Models;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

public partial class ServiceCatalogEditorWindow : Window
{
    private readonly ServiceCatalogService _service;
    private readonly int _userId;
    /// <summary>
    /// A null value means the window creates a new item instead of updating one.
    /// </summary>
    private readonly ServiceCatalogItem? _entity;

    public ServiceCatalogEditorWindow(ServiceCatalogService service, int userId, ServiceCatalogItem? entity = null, string? generatedCode = null)
    {
        InitializeComponent();
        _service = service;
        _userId = userId;
        _entity = entity;
        if (entity is not null)
        {
            LoadEntity(entity);
        }
        else
        {
            CodeBox.Text = generatedCode ?? string.Empty;
        }
    }

    private void LoadEntity(ServiceCatalogItem entity)
    {
        TitleText.Text = "Editar servicio";
        CodeBox.Text = entity.Code;
        NameBox.Text = entity.Name;
        DescriptionBox.Text = entity.Description;
        // Values are written in the current culture, which matches the default culture that
        // decimal.TryParse uses in Save. For example, 1.50 hours shows as "1.5".
        HoursBox.Text = entity.StandardHours.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PriceBox.Text = entity.DefaultPrice.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        TaxableCheck.IsChecked = entity.IsTaxable;
        NotesBox.Text = entity.Notes;
        Select(CategoryCombo, entity.Category);
        Select(TypeCombo, entity.ItemType);
    }

    /// <summary>
    /// This selects the first item whose text matches case-insensitively. If none matches, the
    /// selection is left as it was. The combo's items are expected to be ComboBoxItem instances.
    /// </summary>
    private static void Select(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Returns an empty string when nothing is selected.
    /// </summary>
    private static string ComboText(ComboBox c) =>
        ((c.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? string.Empty;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(HoursBox.Text, out var hours) || !decimal.TryParse(PriceBox.Text, out var price))
        {
            ModernDialog.Show("Revise horas estándar y precio.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Code, name and the other text checks are left to the service; this window only validates
        // the two numbers.
        var result = await _service.SaveAsync(new ServiceCatalogSaveRequest(
            _entity?.Id,
            CodeBox.Text,
            NameBox.Text,
            ComboText(CategoryCombo),
            ComboText(TypeCombo),
            DescriptionBox.Text,
            hours,
            price,
            TaxableCheck.IsChecked == true,
            NotesBox.Text), _userId);

        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
