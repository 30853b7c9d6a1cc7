/*
 * Manages customer authorizations for quotes. One grid lists quotes that can get an authorization,
 * a second lists existing authorizations, and four counters show totals by state. Create, code
 * regeneration and decision each check CanEdit, then need a selected row, then call
 * CustomerAuthorizationService with the user's id. They warn with the service error or a default
 * message on failure and call RefreshAsync on success. Each search box debounces independently. A
 * newly issued approval code is only displayed in a dialog; the view keeps no copy.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

public partial class CustomerAuthorizationsView : UserControl
{
    private readonly LorveVo.Services.CustomerAuthorizationService _service;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Each search box has its own source, so typing in one never cancels a pending search in the
    /// other.
    /// </summary>
    private System.Threading.CancellationTokenSource? _candidateCts;
    private System.Threading.CancellationTokenSource? _authorizationCts;

    public CustomerAuthorizationsView(
        LorveVo.Services.CustomerAuthorizationService service,
        AuthenticatedUser user)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Reads both search boxes, so a manual refresh keeps the current filters. The summary counts
    /// are fetched after both grids and written to the four text blocks. No token is used, so a
    /// refresh cannot be cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync()
    {
        CandidateGrid.ItemsSource = await _service.GetQuoteCandidatesAsync(CandidateSearchBox.Text);
        AuthorizationGrid.ItemsSource = await _service.SearchAsync(AuthorizationSearchBox.Text);
        var summary = await _service.GetSummaryAsync();
        PendingText.Text = summary.Pending.ToString();
        ExpiringText.Text = summary.Expiring.ToString();
        ApprovedText.Text = summary.Approved.ToString();
        RejectedText.Text = summary.Rejected.ToString();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Permission is checked before selection. A user without rights sees the permission
        // warning even when no row is selected.
        if (!CanEdit()) return;
        if (CandidateGrid.SelectedItem is not AuthorizationQuoteCandidate candidate)
        {
            ModernDialog.Show("Seleccione una cotización.", "WELNETIX Solution",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = await _service.CreateAsync(candidate.QuoteId, _user.Id);
        // A success with no Value counts as failure, because the number and code below are read
        // from it.
        if (!result.Success || result.Value is null)
        {
            ModernDialog.Show(result.Error ?? "No fue posible crear la autorización.",
                "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This dialog is the only place the view shows the new code to the user.
        ModernDialog.Show(
            $"Autorización {result.Value.AuthorizationNumber} creada.\n\n" +
            $"Código del cliente: {result.Value.ApprovalCode}\n\n" +
            "Entréguelo al cliente por un canal seguro. El sistema solo conservará su huella criptográfica.",
            "Código de autorización", MessageBoxButton.OK, MessageBoxImage.Information);
        await RefreshAsync();
    }

    private async void Regenerate_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (AuthorizationGrid.SelectedItem is not ServiceAuthorizationListItem item)
        {
            ModernDialog.Show("Seleccione una autorización.", "WELNETIX Solution",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Works on the selected authorization's Id. On success the dialog reports that the
        // previous code is no longer valid.
        var result = await _service.RegenerateCodeAsync(item.Id, _user.Id);
        if (!result.Success || result.Value is null)
        {
            ModernDialog.Show(result.Error ?? "No fue posible regenerar el código.",
                "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ModernDialog.Show(
            $"Nuevo código: {result.Value.ApprovalCode}\n\n" +
            "El código anterior dejó de ser válido.",
            "Código regenerado", MessageBoxButton.OK, MessageBoxImage.Information);
        await RefreshAsync();
    }

    private async void Decision_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        if (AuthorizationGrid.SelectedItem is not ServiceAuthorizationListItem item)
        {
            ModernDialog.Show("Seleccione una autorización.", "WELNETIX Solution",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog gets the number and customer for display. It collects the typed code, the
        // approve/reject choice, the customer name and notes. The view does no check of its own
        // and forwards the code as typed.
        var dialog = new AuthorizationDecisionDialog(
            item.AuthorizationNumber, item.Customer)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true) return;

        var result = await _service.DecideAsync(
            item.Id, dialog.ApprovalCode, dialog.IsApproved,
            dialog.CustomerName, dialog.Notes, _user.Id);

        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No fue posible registrar la decisión.",
                "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await RefreshAsync();
    }

    private bool CanEdit()
    {
        // Administrators pass without holding the CUSTOMER_APPROVAL.EDIT permission string.
        if (_user.IsAdministrator ||
            _user.HasPermission("CUSTOMER_APPROVAL.EDIT"))
            return true;

        ModernDialog.Show("No tiene permiso para modificar autorizaciones.",
            "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async void CandidateSearchBox_TextChanged(
        object sender, TextChangedEventArgs e)
    {
        _candidateCts?.Cancel();
        _candidateCts = new System.Threading.CancellationTokenSource();
        try
        {
            // Waits 180 ms. A keystroke within that window cancels the wait, so only the last text
            // in a pause is searched.
            await System.Threading.Tasks.Task.Delay(180, _candidateCts.Token);
            CandidateGrid.ItemsSource = await _service
                .GetQuoteCandidatesAsync(CandidateSearchBox.Text,
                    _candidateCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void AuthorizationSearchBox_TextChanged(
        object sender, TextChangedEventArgs e)
    {
        _authorizationCts?.Cancel();
        _authorizationCts = new System.Threading.CancellationTokenSource();
        try
        {
            await System.Threading.Tasks.Task.Delay(180, _authorizationCts.Token);
            AuthorizationGrid.ItemsSource = await _service
                .SearchAsync(AuthorizationSearchBox.Text,
                    _authorizationCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
