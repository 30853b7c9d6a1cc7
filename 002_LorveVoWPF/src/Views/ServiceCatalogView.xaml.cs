/*
 * Shows the service catalog in a grid with summary counters, and lets users with edit rights
 * create, edit or archive entries through a modal editor. RefreshAsync is the single reload path:
 * it runs on Loaded, after an editor dialog returns true, after an archive attempt, and after a
 * short cancellable pause when the search text or category changes. Each write action first passes
 * CanEdit.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Views;

public partial class ServiceCatalogView : UserControl
{
    private readonly ServiceCatalogService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Replaced on each filter change; cancelling the previous source drops a delayed refresh that
    /// is still waiting.
    /// </summary>
    private CancellationTokenSource? _filterCts;

    public ServiceCatalogView(ServiceCatalogService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // With no category selected the filter falls back to "Todas"; the grid uses the text and
        // category, while the summary below is fetched without them.
        var category = (CategoryFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todas";
        CatalogGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text, category);
        var summary = await _service.GetSummaryAsync();
        TotalText.Text = summary.Total.ToString();
        LaborText.Text = summary.Labor.ToString();
        ServicesText.Text = summary.Services.ToString();
        AverageText.Text = summary.AveragePrice.ToString("C2");
    }

    /// <summary>
    /// Administrators pass without the specific permission; on refusal the warning is shown here,
    /// so callers only need to return.
    /// </summary>
    private bool CanEdit()
    {
        if (_user.IsAdministrator || _user.HasPermission("SERVICE_CATALOG.EDIT")) return true;
        ModernDialog.Show("No tiene permiso para modificar el catálogo de servicios.", "LorveVo",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        // A new entry gets its code from the service before the editor opens; editing passes the
        // stored item and a null code instead.
        var code = await _service.GetNextCodeAsync();
        var dialog = new ServiceCatalogEditorWindow(_service, _user.Id, null, code) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (CatalogGrid.SelectedItem is not ServiceCatalogListItem selected)
        {
            ModernDialog.Show("Seleccione un servicio.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The item is re-read by id rather than taken from the grid row; if no item comes back the
        // click does nothing.
        var item = await _service.GetAsync(selected.Id);
        if (item is null) return;

        var dialog = new ServiceCatalogEditorWindow(_service, _user.Id, item, null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (CatalogGrid.SelectedItem is not ServiceCatalogListItem selected)
        {
            ModernDialog.Show("Seleccione un servicio.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ModernDialog.Show($"¿Archivar {selected.Code} · {selected.Name}?", "Archivar servicio",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var result = await _service.ArchiveAsync(selected.Id, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Reloads even when archiving failed, so the grid shows the current stored state.
        await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void Filter_TextChanged(object sender, TextChangedEventArgs e) => await ApplyFilterAsync();
    private async void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e) => await ApplyFilterAsync();

    private async Task ApplyFilterAsync()
    {
        // Text and selection events can fire while the control is still being built; until Loaded,
        // the initial refresh is left to the Loaded handler.
        if (!IsLoaded) return;
        _filterCts?.Cancel();
        _filterCts = new CancellationTokenSource();

        try
        {
            // Each change cancels the previous 180 ms wait, so typing "abc" quickly leads to one
            // refresh, not three; the token covers only the wait, not RefreshAsync.
            await Task.Delay(180, _filterCts.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            // The user kept typing; only the latest search is applied.
        }
    }
}
