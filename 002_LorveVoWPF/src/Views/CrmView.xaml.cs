/*
 * Shows CRM opportunities, campaigns and customer contacts in three grids and refills all three
 * when the view loads, after a pause in either search box, and after each successful create. A new
 * campaign comes from CampaignDialog. A new contact needs a customer/vehicle chosen in
 * PickerWindow first and then CustomerContactDialog. Both pass the signed-in user's id to
 * AfterSalesService. On failure they show the service error through Warn; on success they reload.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class CrmView : UserControl
{
    private readonly LorveVo.Services.AfterSalesService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Source for the newest search wait. It is replaced on each keystroke after the old one is
    /// cancelled.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    public CrmView(LorveVo.Services.AfterSalesService service, AuthenticatedUser user) { InitializeComponent(); _service=service; _user=user; Loaded += async (_,_) => await LoadAsync(); }
    /// <summary>
    /// The three grids load one after another with the same token. Both search texts are always
    /// applied, whichever box changed. If a later call fails or is cancelled, the grids already
    /// assigned keep their new data.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken ct = default)
    {
        OpportunityGrid.ItemsSource = await _service.GetCrmOpportunitiesAsync(ct);
        CampaignGrid.ItemsSource = await _service.SearchCampaignsAsync(CampaignSearchBox.Text, ct);
        ContactGrid.ItemsSource = await _service.SearchCustomerContactsAsync(ContactSearchBox.Text, ct);
    }
    /// <summary>
    /// Shared by both search boxes. Each keystroke cancels the previous 220 ms wait, so only the
    /// last change in a pause reloads, and also a load still running, so older results never
    /// replace newer ones.
    /// </summary>
    private async void SearchChanged(object s, TextChangedEventArgs e)
    {
        _cts?.Cancel(); _cts=new System.Threading.CancellationTokenSource();
        try { await System.Threading.Tasks.Task.Delay(220,_cts.Token); await LoadAsync(_cts.Token); } catch(OperationCanceledException){}
    }
    private async void Campaign_Click(object s, RoutedEventArgs e)
    {
        var dlg=new CampaignDialog(){Owner=Window.GetWindow(this)};
        if(dlg.ShowDialog()!=true) return;
        var r=await _service.CreateCrmCampaignAsync(dlg.CampaignName,dlg.Channel,dlg.Segment,dlg.Message,dlg.Scheduled,_user.Id);
        if(!r.Success) Warn(r.Error); else await LoadAsync();
    }
    private async void Contact_Click(object s, RoutedEventArgs e)
    {
        // When the option list is empty, a warning is shown and the picker never opens.
        var options=await _service.GetCustomerContactOptionsAsync(); if(options.Count==0){Warn("No hay clientes/vehículos disponibles.");return;}
        // A null pick ends here, before the contact dialog is created.
        var target=PickerWindow.Pick("Seleccionar cliente / vehículo",options,Window.GetWindow(this)); if(target is null) return;
        var dlg=new CustomerContactDialog(){Owner=Window.GetWindow(this)}; if(dlg.ShowDialog()!=true) return;
        var r=await _service.RegisterCustomerContactAsync(target.CustomerId,target.VehicleId,dlg.Channel,dlg.Direction,dlg.Subject,dlg.Notes,dlg.Outcome,dlg.FollowUp,_user.Id);
        if(!r.Success) Warn(r.Error); else await LoadAsync();
    }
    /// <summary>
    /// A null service error falls back to a generic Spanish message.
    /// </summary>
    private static void Warn(string? t)=>ModernDialog.Show(t??"Operación no completada.","WELNETIX Solution",MessageBoxButton.OK,MessageBoxImage.Warning);
}
