/*
 * Lists work orders filtered by the search box and opens them in a modal editor window. A new work
 * order can only be created from an approved quote, and it opens in the editor right away. The
 * grid reloads after each editor window closes.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Core.Models;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorveVo.WPF.Views;

public partial class WorkOrdersView : System.Windows.Controls.UserControl
{
    private readonly WorkOrderService _service;
    private readonly InventoryService _inventoryService;
    private readonly AuthenticatedUser _user;
    public WorkOrdersView(WorkOrderService service, InventoryService inventoryService, AuthenticatedUser user)
    {
        InitializeComponent(); _service = service; _inventoryService = inventoryService; _user = user;
        Loaded += async (_, _) => await ReloadAsync();
    }
    private async Task ReloadAsync() => Grid.ItemsSource = await _service.SearchAsync(SearchBox.Text);
    /// <summary>
    /// No delay or cancellation is used; each text change after Loaded starts a new search.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (IsLoaded) await ReloadAsync(); }

    private async void New_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var quoteOptions = await _service.GetApprovedQuoteOptionsAsync();
        // With no approved quotes, the dialog is not opened and an information message is shown
        // instead.
        if (quoteOptions.Count == 0)
        {
            ModernDialog.Show("No hay cotizaciones aprobadas disponibles para convertir en OT.", "WELNETIX Solution", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var dialog = new NewWorkOrderDialog(quoteOptions) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
            return;

        var result = await _service.CreateFromApprovedQuoteAsync(dialog.QuoteId, _user.Id);
        // A non-positive Id counts as a failure even when Success is true. If there is no error
        // text, a fallback message is shown.
        if (!result.Success || result.Value <= 0)
        {
            ModernDialog.Show(result.Error ?? "No se pudo crear la orden.", "WELNETIX Solution", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The editor is opened first and the reload comes after it closes, so the grid shows
        // whatever the editor saved.
        await OpenEditorAsync(result.Value);
        await ReloadAsync();
    }

    private async void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is WorkOrderListItem w) { await OpenEditorAsync(w.Id); await ReloadAsync(); }
    }

    /// <summary>
    /// Loads the order, then technicians and bays one after another, and passes the services and
    /// user to the editor. ShowDialog blocks until the editor closes, so callers reload only after
    /// editing ends. An order that is not found shows a message and opens nothing.
    /// </summary>
    private async Task OpenEditorAsync(int id)
    {
        var entity = await _service.GetAsync(id);
        if (entity is null)
        {
            ModernDialog.Show("Orden no encontrada."); return;
        }
        var techs = await _service.GetTechniciansAsync();
        var bays = await _service.GetBaysAsync();
        var editor = new WorkOrderEditorWindow(_service, _inventoryService, _user, entity, techs, bays) { Owner = Window.GetWindow(this) };
        editor.ShowDialog();
    }
}
