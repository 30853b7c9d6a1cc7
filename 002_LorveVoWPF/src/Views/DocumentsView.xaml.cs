/*
 * Shows the document archive as a grid filtered by search text and a category combo box, along
 * with the total count, this month's count and the stored size. Adding and archiving need
 * administrator rights or the DOCUMENTS.EDIT permission, which CanEdit checks before any dialog
 * opens. Opening and exporting only need a selected row, and both resolve the stored file through
 * the service's physical-path lookup. Typing in the search box or changing the category goes
 * through a short debounce that cancels the previous pending refresh, so a burst of changes
 * results in one query.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Shared;
using LorveVo.WPF.Dialogs;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class DocumentsView : UserControl
{
    private readonly DocumentService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Cancellation source for the debounce delay that is currently waiting; each filter change
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _filterCts;

    public DocumentsView(DocumentService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // With nothing selected, or with null content, the category falls back to "Todas", and
        // that value is passed to the service as the filter.
        string category = (CategoryFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todas";
        DocumentsGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text, category);

        LorveVo.Services.Models.DocumentSummary summary = await _service.GetSummaryAsync();
        TotalText.Text = summary.Total.ToString();
        MonthText.Text = summary.ThisMonth.ToString();
        // Sizes below 1 MiB are shown in KB and larger ones in MB, each with one decimal; for
        // example 512000 bytes gives 500.0 KB and 3145728 bytes gives 3.0 MB.
        StorageText.Text = summary.TotalBytes < 1024L * 1024
            ? $"{summary.TotalBytes / 1024.0:N1} KB"
            : $"{summary.TotalBytes / 1024.0 / 1024.0:N1} MB";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit())
            return;

        DocumentUploadDialog dialog = new(_service) { Owner = Window.GetWindow(this) };
        // A true dialog result with a null Request is treated as cancelled, so nothing is sent to
        // the service.
        if (dialog.ShowDialog() != true || dialog.Request is null)
            return;

        OperationResult<LorveVo.Services.Models.DocumentListItem> result = await _service.AddAsync(dialog.Request, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No fue posible guardar el documento.");
            return;
        }

        // The grid and totals are reloaded only on success; after a failure the view stays as it
        // was.
        await RefreshAsync();
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not LorveVo.Services.Models.DocumentListItem item)
        {
            ModernDialog.Show("Seleccione un documento.", icon: MessageBoxImage.Information);
            return;
        }

        OperationResult<string> path = await _service.GetPhysicalPathAsync(item.Id);
        // An empty or whitespace path is treated as unavailable even when the lookup reports
        // success.
        if (!path.Success || string.IsNullOrWhiteSpace(path.Value))
        {
            ModernDialog.Show(path.Error ?? "Archivo no disponible.");
            return;
        }

        try
        {
            // UseShellExecute hands the path to the shell, so the file opens in the program
            // associated with its extension instead of being started as an executable.
            Process.Start(new ProcessStartInfo(path.Value) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ModernDialog.Show(ex.Message, "No fue posible abrir el archivo");
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not LorveVo.Services.Models.DocumentListItem item)
        {
            ModernDialog.Show("Seleccione un documento.", icon: MessageBoxImage.Information);
            return;
        }

        OperationResult<string> path = await _service.GetPhysicalPathAsync(item.Id);
        if (!path.Success || string.IsNullOrWhiteSpace(path.Value))
        {
            ModernDialog.Show(path.Error ?? "Archivo no disponible.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = item.OriginalFileName,
            Filter = "Todos los archivos|*.*"
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            // The stored file is copied rather than moved, so the archive keeps its copy;
            // overwriting is allowed because the target was chosen in the save dialog.
            File.Copy(path.Value, dialog.FileName, true);
        }
        catch (Exception ex)
        {
            ModernDialog.Show(ex.Message, "No fue posible exportar");
        }
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit())
            return;

        if (DocumentsGrid.SelectedItem is not LorveVo.Services.Models.DocumentListItem item)
        {
            ModernDialog.Show("Seleccione un documento.", icon: MessageBoxImage.Information);
            return;
        }

        MessageBoxResult confirm = ModernDialog.Show(
            $"¿Archivar {item.DocumentNumber}?\n\nEl archivo físico se conservará para trazabilidad.",
            "Archivar documento",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        // The refresh below runs whether or not archiving succeeded, so the grid shows the current
        // state either way.
        OperationResult result = await _service.ArchiveAsync(item.Id, _user.Id);
        if (!result.Success)
            ModernDialog.Show(result.Error ?? "No fue posible archivar.");

        await RefreshAsync();
    }

    private bool CanEdit()
    {
        // Administrators skip the specific permission check; for everyone else the denial is
        // reported here, so callers only need to return on false.
        if (_user.IsAdministrator || _user.HasPermission("DOCUMENTS.EDIT"))
            return true;

        ModernDialog.Show("No tiene permiso para modificar el expediente documental.");
        return false;
    }

    private async void Filter_TextChanged(object sender, TextChangedEventArgs e) => await ApplyFilterAsync();
    private async void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e) => await ApplyFilterAsync();

    private async Task ApplyFilterAsync()
    {
        // Filter events can fire before the view is loaded; the Loaded handler does the first
        // refresh instead.
        if (!IsLoaded)
            return;

        // Cancelling the previous token makes its pending delay throw, so only the latest change
        // reaches RefreshAsync; typing three letters, each within 180 ms of the one before,
        // triggers a single refresh.
        _filterCts?.Cancel();
        _filterCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(180, _filterCts.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
