/*
 * Edits one quote in a dialog. The constructor copies the quote into the controls. Each button
 * handler then either writes the header fields back and saves them, or asks the service to add,
 * remove or decide on items. After every successful service call, RefreshAsync fetches the quote
 * again by id and reruns LoadData, so the grid and subtotals show the reloaded data rather than
 * local arithmetic. When a call fails, the service's error text is shown and no reload happens.
 * The catalog list is filled only after the window has loaded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

/// <summary>
/// Editor profesional de cotización: ítems, IVA, descuento y toda la operación.
/// </summary>
public partial class QuoteEditorWindow : Window
{
    private readonly QuoteService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Not readonly because RefreshAsync replaces it with the reloaded instance; every handler
    /// reads the id from whichever instance is current.
    /// </summary>
    private Quote _quote;

    public QuoteEditorWindow(QuoteService service, AuthenticatedUser user, Quote quote)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        _quote = quote;
        LoadData();
        // The catalog is fetched asynchronously once the window loads. Until that finishes the
        // combo is empty, so AddCatalog_Click shows the "select a service" message.
        Loaded += async (_, _) => CatalogCombo.ItemsSource = await _service.GetCatalogOptionsAsync();
    }

    private void LoadData()
    {
        TitleText.Text = _quote.QuoteNumber;
        // Dereferences the reception, vehicle and customer without null checks; only the
        // diagnostic is guarded.
        VehicleText.Text = $"{_quote.VehicleReception.Vehicle.LicensePlate} · {_quote.VehicleReception.Vehicle.Make} {_quote.VehicleReception.Vehicle.Model} · {_quote.VehicleReception.Vehicle.Customer.FirstName} {_quote.VehicleReception.Vehicle.Customer.LastName}";
        StatusText.Text = _quote.Status;
        DiagnosticText.Text = _quote.VehicleDiagnostic?.DiagnosticNumber ?? "Sin diagnóstico vinculado";
        // The UTC value is converted to local time and cut to its date for the picker. Save_Click
        // converts the picked date back to UTC.
        ValidUntilPicker.SelectedDate = _quote.ValidUntilUtc.ToLocalTime().Date;
        // Formatted with the current culture, so decimal.TryParse in Save_Click, which also uses
        // the current culture, can read it back.
        DiscountBox.Text = _quote.DiscountAmount.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        // "0.####" keeps up to four decimals and drops trailing zeros, e.g. 0.1600 shows as 0.16.
        TaxRateBox.Text = _quote.TaxRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        NotesBox.Text = _quote.Notes;
        TermsBox.Text = _quote.Terms;
        // Only active items are shown, ordered by SortOrder. ToList gives the grid a snapshot,
        // which is replaced on each reload.
        ItemsGrid.ItemsSource = _quote.Items.Where(x => x.IsActive).OrderBy(x => x.SortOrder).ToList();

        // Selects the combo entry whose text equals the stored status exactly.
        foreach (ComboBoxItem item in StatusCombo.Items)
        {
            if ((string)item.Content == _quote.Status)
            {
                StatusCombo.SelectedItem = item;
                break;
            }
        }

        // An unmatched status falls back to the first entry, which Save_Click would then write
        // back.
        if (StatusCombo.SelectedIndex < 0)
        {
            StatusCombo.SelectedIndex = 0;
        }

        // "C2" formats with the current culture's currency symbol and two decimals.
        LaborText.Text = _quote.LaborSubtotal.ToString("C2");
        PartsText.Text = _quote.PartsSubtotal.ToString("C2");
        OtherText.Text = _quote.OtherSubtotal.ToString("C2");
        DiscountText.Text = _quote.DiscountAmount.ToString("C2");
        TaxText.Text = _quote.TaxAmount.ToString("C2");
        TotalText.Text = _quote.TotalAmount.ToString("C2");
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the item has no content.
    /// </summary>
    private static string ComboText(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;

    private async Task RefreshAsync()
    {
        var fresh = await _service.GetAsync(_quote.Id);
        // A null result leaves the window showing its previous data.
        if (fresh is not null)
        {
            _quote = fresh;
            LoadData();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // If either box fails to parse, the handler returns before any quote field is touched.
        if (!decimal.TryParse(DiscountBox.Text, out var discount) || !decimal.TryParse(TaxRateBox.Text, out var taxRate))
        {
            ModernDialog.Show("Revise descuento e impuesto.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With no date picked, the default is 15 days from today. ToUniversalTime treats the
        // picker's date as local time.
        _quote.ValidUntilUtc = (ValidUntilPicker.SelectedDate ?? DateTime.Today.AddDays(15)).ToUniversalTime();
        _quote.DiscountAmount = discount;
        _quote.TaxRate = taxRate;
        _quote.Status = ComboText(StatusCombo);
        _quote.Notes = NotesBox.Text;
        _quote.Terms = TermsBox.Text;
        // Only header fields are sent here; items change through their own service calls.
        var result = await _service.SaveHeaderAsync(_quote, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }

    private async void AddCatalog_Click(object sender, RoutedEventArgs e)
    {
        if (CatalogCombo.SelectedItem is not ServiceCatalogListItem selected)
        {
            ModernDialog.Show("Seleccione un servicio del catálogo.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Adds a quantity of one of the selected catalog service.
        var result = await _service.AddCatalogItemAsync(_quote.Id, selected.Id, 1, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }

    private async void AddItem_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(ItemQtyBox.Text, out var quantity) || !decimal.TryParse(ItemPriceBox.Text, out var price))
        {
            ModernDialog.Show("Revise cantidad y precio.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = await _service.AddItemAsync(
            _quote.Id,
            ComboText(ItemTypeCombo),
            ItemCodeBox.Text,
            ItemDescriptionBox.Text,
            quantity,
            price,
            true,
            _user.Id);

        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The inputs are reset only after success, so a failed add keeps the user's entries for
        // correction.
        ItemDescriptionBox.Clear();
        ItemCodeBox.Clear();
        ItemQtyBox.Text = "1";
        ItemPriceBox.Text = "0";
        await RefreshAsync();
    }

    private async void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no grid row is selected.
        if (ItemsGrid.SelectedItem is not QuoteItem item)
        {
            return;
        }

        var result = await _service.RemoveItemAsync(item.Id, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // Approve and reject differ only in the decision flag and the fixed note text.
        var result = await _service.RecordDecisionAsync(_quote.Id, true, "Aprobación registrada desde LorveVo.", _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }

    private async void Reject_Click(object sender, RoutedEventArgs e)
    {
        var result = await _service.RecordDecisionAsync(_quote.Id, false, "Rechazo registrado desde LorveVo.", _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }
}
