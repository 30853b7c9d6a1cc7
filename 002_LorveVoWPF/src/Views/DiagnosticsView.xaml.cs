/*
 * Lists vehicle diagnostics in a grid filtered by the search box text, and opens a modal editor
 * for a row the user picks or for a diagnostic newly created from a reception. Both editing paths
 * reload the grid after the modal editor closes, so the list shows any changes. The service and
 * signed-in user are kept for the view's lifetime and passed on to the editor window.
 */
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorveVo.WPF.Views;

public partial class DiagnosticsView : UserControl
{
    private readonly DiagnosticService _service;
    private readonly AuthenticatedUser _user;

    public DiagnosticsView(DiagnosticService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        // The first query waits for the Loaded event; the search handler skips work until then, so
        // this handler performs the initial load.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
        => Grid.ItemsSource = await _service.SearchAsync(SearchBox.Text);

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire before the view is loaded; IsLoaded keeps that from querying ahead
        // of the Loaded handler.
        if (IsLoaded)
            await ReloadAsync();
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        NewDiagnosticDialog dialog = new(await _service.GetReceptionOptionsAsync()) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
            return;

        var result = await _service.CreateFromReceptionAsync(dialog.ReceptionId, _user.Id);

        // A non-positive id counts as failure even when Success is true, because the id is used
        // next to fetch the record for the editor.
        if (!result.Success || result.Value <= 0)
        {
            ModernDialog.Show(result.Error ?? "No se pudo crear el diagnóstico.");
            return;
        }

        // The editor is modal, so the reload after it only runs once the window has closed.
        await OpenEditorAsync(result.Value);
        await ReloadAsync();
    }

    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is LorveVo.Services.Models.VehicleDiagnosticListItem item)
        {
            await OpenEditorAsync(item.Id);
            await ReloadAsync();
        }
    }

    private async Task OpenEditorAsync(int id)
    {
        VehicleDiagnostic? diagnostic = await _service.GetAsync(id);
        if (diagnostic is null)
        {
            ModernDialog.Show("Diagnóstico no encontrado.", icon: MessageBoxImage.None);
            return;
        }

        new DiagnosticEditorWindow(_service, _user, diagnostic)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }
}
