/*
 * Lists maintenance plans and their vehicle assignments with summary counts, and lets the user
 * create, edit and archive plans, edit a plan's items, assign plans to vehicles, create quotes
 * from an assignment and record maintenance as done. Every editing action first passes CanEdit,
 * then opens a dialog or calls MaintenancePlanService, and most end with RefreshAsync, which
 * reloads both grids and the counters. Typing in either search box goes through one shared
 * debounce, so only the last pause reloads.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class MaintenancePlansView : UserControl
{
    private readonly MaintenancePlanService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Source of the pending debounce delay, shared by both search boxes and replaced on every
    /// keystroke.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MaintenancePlansView(MaintenancePlanService service, AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Shows the warning itself when permission is missing, so callers just return on false.
    /// </summary>
    private bool CanEdit()
    {
        if (_user.IsAdministrator || _user.HasPermission("MAINTENANCE_PLANS.EDIT"))
        {
            return true;
        }
        ModernDialog.Show("No tiene permiso para modificar planes de mantenimiento.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Each grid is filtered by its own box's text at call time, so a reload started from one box
    /// still applies the other box's filter.
    /// </summary>
    private async Task RefreshAsync()
    {
        PlansGrid.ItemsSource = await _service.SearchPlansAsync(PlanSearchBox.Text);
        AssignmentsGrid.ItemsSource = await _service.SearchAssignmentsAsync(AssignmentSearchBox.Text);
        var summary = await _service.GetSummaryAsync();
        PlansText.Text = summary.TotalPlans.ToString();
        AssignedText.Text = summary.AssignedVehicles.ToString();
        DueSoonText.Text = summary.DueSoon.ToString();
        OverdueText.Text = summary.Overdue.ToString();
    }

    private async void NewPlan_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        var code = await _service.GetNextCodeAsync();
        // A null plan together with a newly fetched code makes the dialog create a plan rather
        // than edit one.
        var window = new LorveVo.WPF.Dialogs.MaintenancePlanEditorWindow(_service, _user.Id, null, code)
        {
            Owner = Window.GetWindow(this)
        };
        // Reloads only when the dialog returns true.
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void EditPlan_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (PlansGrid.SelectedItem is not MaintenancePlanListItem summary)
        {
            ModernDialog.Show("Seleccione un plan.");
            return;
        }
        var plan = await _service.GetPlanAsync(summary.Id);
        // A plan that cannot be loaded ends the action without a message.
        if (plan is null) return;
        var window = new LorveVo.WPF.Dialogs.MaintenancePlanEditorWindow(_service, _user.Id, plan)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void Items_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (PlansGrid.SelectedItem is not MaintenancePlanListItem summary)
        {
            ModernDialog.Show("Seleccione un plan.");
            return;
        }
        var window = new MaintenancePlanItemsWindow(_service, _user.Id, summary.Id, summary.Name)
        {
            Owner = Window.GetWindow(this)
        };
        // The reload runs regardless of the dialog result.
        window.ShowDialog();
        await RefreshAsync();
    }

    private async void ArchivePlan_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (PlansGrid.SelectedItem is not MaintenancePlanListItem summary)
        {
            ModernDialog.Show("Seleccione un plan.");
            return;
        }
        if (ModernDialog.Show($"¿Archivar {summary.Code} · {summary.Name}?", "Archivar plan", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        var result = await _service.ArchivePlanAsync(summary.Id, _user.Id);
        // The grids are reloaded even when archiving fails.
        if (!result.Success) ModernDialog.Show(result.Error);
        await RefreshAsync();
    }

    private async void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        var window = new VehicleMaintenancePlanWindow(_service, _user.Id)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void CreateQuote_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (AssignmentsGrid.SelectedItem is not VehicleMaintenancePlanListItem item)
        {
            ModernDialog.Show("Seleccione una asignación.");
            return;
        }
        var result = await _service.CreateQuoteAsync(item.Id, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error);
            return;
        }
        // On success only a confirmation is shown; the grids are not reloaded.
        ModernDialog.Show("Cotización creada correctamente. Puede abrirla desde el módulo Cotizaciones.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (AssignmentsGrid.SelectedItem is not VehicleMaintenancePlanListItem item)
        {
            ModernDialog.Show("Seleccione una asignación.");
            return;
        }
        if (ModernDialog.Show($"¿Registrar como realizado el mantenimiento {item.PlanName} para {item.Plate}?", "Mantenimiento realizado", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Uses the CurrentMileage of the selected row as it was last loaded.
        var result = await _service.CompleteAsync(item.Id, item.CurrentMileage, _user.Id);
        if (!result.Success) ModernDialog.Show(result.Error);
        await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void PlanSearch_TextChanged(object sender, TextChangedEventArgs e) => await DebounceAsync();
    private async void AssignmentSearch_TextChanged(object sender, TextChangedEventArgs e) => await DebounceAsync();

    private async Task DebounceAsync()
    {
        // Text changes before the control is loaded are ignored; the Loaded handler does the first
        // reload.
        if (!IsLoaded) return;
        // Cancelling makes the previous call's Task.Delay throw OperationCanceledException, caught
        // below; typing three characters 100 ms apart gives one reload, 180 ms after the last.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        try
        {
            // The token covers only the delay; once RefreshAsync starts it runs to the end even if
            // another keystroke arrives.
            await Task.Delay(180, _cts.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
