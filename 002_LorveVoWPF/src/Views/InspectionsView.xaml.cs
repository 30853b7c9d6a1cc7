/*
 * Lists vehicle inspections in a grid filtered by the search box and opens them in a modal editor.
 * Typing debounces the search through one shared token source. The first load, the refresh button
 * and every return from the editor run a search with the current text and no token. New
 * inspections are created from a reception picked in a dialog and then opened at once.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using LorveVo.Services.Models;
using System.Threading;
using LorveVo.Core.Entities;

namespace LorveVo.WPF.Views;

public partial class InspectionsView : UserControl
{
    private readonly InspectionService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Replaced on each keystroke; cancelling the old one stops that search's wait, or the search
    /// it passed the token to.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    public InspectionsView(InspectionService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service=service;_user=user;
        Loaded+=async(_,_)=>await LoadAsync();
    }
    private async Task LoadAsync()=>GridInspections.ItemsSource=await _service.SearchAsync(SearchBox.Text);
    private async void Refresh_Click(object sender,RoutedEventArgs e)=>await LoadAsync();
    private async void SearchBox_TextChanged(object sender,TextChangedEventArgs e)
    {
        // With the 250 ms delay, typing "abc" quickly cancels the waits for "a" and "ab", so only
        // "abc" is searched.
        _searchCts?.Cancel();
        _searchCts=new CancellationTokenSource();
        try
        {
            await Task.Delay(250,_searchCts.Token);
            GridInspections.ItemsSource=await _service.SearchAsync(SearchBox.Text,_searchCts.Token);
        }
        catch(OperationCanceledException){}
    }

    private async void New_Click(object sender,RoutedEventArgs e)
    {
        var options=await _service.GetReceptionOptionsAsync();
        if(options.Count==0)
        {
            ModernDialog.Show("No hay recepciones activas disponibles para inspeccionar.","WELNETIX Solution",MessageBoxButton.OK,MessageBoxImage.Information);
            return;
        }
        var dialog=new NewInspectionDialog(options){Owner=Window.GetWindow(this)};
        if(dialog.ShowDialog()!=true)return;
        var result=await _service.CreateFromReceptionAsync(dialog.SelectedReceptionId,_user.Id);
        // A zero or negative id counts as failure even when Success is set.
        if(!result.Success||result.Value<=0){ModernDialog.Show(result.Error,"WELNETIX Solution",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        await OpenAsync(result.Value);
        await LoadAsync();
    }

    private async void GridInspections_MouseDoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e)
    {
        if(GridInspections.SelectedItem is VehicleInspectionListItem row){await OpenAsync(row.Id);await LoadAsync();}
    }

    private async Task OpenAsync(int id)
    {
        var inspection=await _service.GetAsync(id);if(inspection is null)return;

        // ShowDialog blocks until the editor closes, so callers reload the grid only after edits
        // are done.
        new InspectionEditorWindow(_service,_user,inspection){Owner=Window.GetWindow(this)}.ShowDialog();
    }
}
