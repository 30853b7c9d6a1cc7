/*
 * Quote list with search. A new quote is created from an active reception picked in
 * NewDiagnosticDialog, and new or double-clicked quotes open in the modal QuoteEditorWindow. The
 * list is searched again only after the editor closes, so it reflects changes made there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class QuotesView : UserControl
{
    private readonly QuoteService _service;
    private readonly AuthenticatedUser _user;

    public QuotesView(QuoteService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync() => QuoteGrid.ItemsSource = await _service.SearchAsync(SearchBox.Text);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) await LoadAsync(); }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var options = await _service.GetReceptionOptionsAsync();
        // With no reception available to quote, the picker dialog is not opened at all.
        if (options.Count == 0)
        {
            ModernDialog.Show("No hay recepciones activas disponibles para cotizar.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new NewDiagnosticDialog(options) { Title = "Nueva cotización", Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var result = await _service.CreateFromReceptionAsync(dialog.ReceptionId, _user.Id);
        // A returned Id of zero or less counts as a failure, even when Success is set.
        if (!result.Success || result.Value <= 0)
        {
            ModernDialog.Show(result.Error ?? "No se pudo crear la cotización.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The new quote opens straight in the editor, and the list reloads after the editor
        // closes.
        await OpenEditorAsync(result.Value);
        await LoadAsync();
    }

    private async void QuoteGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (QuoteGrid.SelectedItem is not QuoteListItem row) return;
        await OpenEditorAsync(row.Id);
        await LoadAsync();
    }

    private async Task OpenEditorAsync(int id)
    {
        // The quote is fetched again by Id, so the editor gets the full record rather than the
        // grid row; it may have been removed since the list was loaded.
        var quote = await _service.GetAsync(id);
        if (quote is null)
        {
            ModernDialog.Show("Cotización no encontrada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new QuoteEditorWindow(_service, _user, quote) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
