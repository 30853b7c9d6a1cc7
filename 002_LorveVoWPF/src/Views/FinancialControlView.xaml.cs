/*
 * Drives a screen for operating expenses, supplier payables and supplier payments, plus a cash
 * profitability summary over a date range, all read from the injected FinanceService. Create and
 * pay buttons are enabled only for administrators or users holding the matching permission,
 * checked once at construction. Each action gathers input in a modal dialog, calls the service
 * with the signed-in user's id, warns on failure and otherwise reloads the three grids and the
 * profit figures. Search boxes share one debounce token, and the profit figures can also be
 * recalculated on their own from the date pickers.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views
{
    public partial class FinancialControlView : UserControl
    {
        private readonly FinanceService _service;
        private readonly AuthenticatedUser _user;
        /// <summary>
        /// A single token source is shared by all three search boxes, so typing in one cancels a
        /// pending search started from another.
        /// </summary>
        private CancellationTokenSource? _cts;

        public FinancialControlView(FinanceService service, AuthenticatedUser user)
        {
            InitializeComponent();
            _service = service;
            _user = user;
            // The default range runs from the first day of the current month to today, so on day
            // 17 it covers days 1 through 17.
            FromPicker.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToPicker.SelectedDate = DateTime.Today;
            // Permissions only set the enabled state here; the handlers below do not check them
            // again.
            NewExpenseButton.IsEnabled = user.IsAdministrator || user.HasPermission("EXPENSES.EDIT");
            NewPayableButton.IsEnabled = PaySupplierButton.IsEnabled = user.IsAdministrator || user.HasPermission("PAYABLES.EDIT");
            Loaded += async (_,_) => await LoadAllAsync();
        }

        /// <summary>
        /// Grids load one after another and then the profit figures, so a failure in an earlier
        /// call stops the later ones from refreshing.
        /// </summary>
        private async Task LoadAllAsync()
        {
            ExpensesGrid.ItemsSource = await _service.SearchExpensesAsync(ExpenseSearchBox.Text);
            PayablesGrid.ItemsSource = await _service.SearchPayablesAsync(PayableSearchBox.Text);
            SupplierPaymentsGrid.ItemsSource = await _service.SearchSupplierPaymentsAsync(SupplierPaymentSearchBox.Text);
            await LoadProfitAsync();
        }

        private async Task LoadProfitAsync()
        {
            // A cleared picker falls back to the last 30 days ending today, and a cleared end date
            // falls back to today.
            var p = await _service.GetProfitabilityAsync(FromPicker.SelectedDate ?? DateTime.Today.AddDays(-30), ToPicker.SelectedDate ?? DateTime.Today);
            // The same service figures fill both the summary cards and the profitability panel, so
            // any change to one set of text blocks should be mirrored in the other.
            IncomeText.Text = p.CollectedIncome.ToString("C");
            ExpenseText.Text = p.OperatingExpenses.ToString("C");
            SupplierPaymentText.Text = p.SupplierPayments.ToString("C");
            NetText.Text = p.NetCashResult.ToString("C");
            OpenPayablesText.Text = p.OpenPayables.ToString("C");
            OverdueText.Text = p.OverduePayables.ToString("C") + " vencido";
            ProfitIncomeText.Text = p.CollectedIncome.ToString("C");
            // Total outflow is derived here rather than by the service: expenses of 1,000 plus
            // supplier payments of 500 show as 1,500, while the net value comes straight from
            // NetCashResult.
            ProfitOutflowText.Text = (p.OperatingExpenses + p.SupplierPayments).ToString("C");
            ProfitNetText.Text = p.NetCashResult.ToString("C");
            ProfitPayablesText.Text = $"Cuentas por pagar abiertas: {p.OpenPayables:C}\nVencidas: {p.OverduePayables:C}";
        }

        private async Task Debounce(Func<CancellationToken, Task> action)
        {
            _cts?.Cancel();
            _cts = new();
            try
            {
                // Only the search that arrives 250 ms after the last keystroke runs; earlier ones
                // are cancelled and their cancellation is swallowed below.
                await Task.Delay(250, _cts.Token);
                await action(_cts.Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void ExpenseSearchBox_TextChanged(object sender, TextChangedEventArgs e) => await Debounce(async ct =>
            ExpensesGrid.ItemsSource = await _service.SearchExpensesAsync(ExpenseSearchBox.Text, ct));

        private async void PayableSearchBox_TextChanged(object sender, TextChangedEventArgs e) => await Debounce(async ct =>
            PayablesGrid.ItemsSource = await _service.SearchPayablesAsync(PayableSearchBox.Text, ct));

        private async void SupplierPaymentSearchBox_TextChanged(object sender, TextChangedEventArgs e) => await Debounce(async ct =>
            SupplierPaymentsGrid.ItemsSource = await _service.SearchSupplierPaymentsAsync(SupplierPaymentSearchBox.Text, ct));

        private async void NewExpense_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ExpenseDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            var result = await _service.CreateExpenseAsync(dialog.ExpenseDate, dialog.Category, dialog.Description, dialog.Amount, dialog.Method, dialog.Reference, dialog.Notes, _user.Id);
            if (!result.Success) { Warn(result.Error); return; }
            await LoadAllAsync();
        }

        private async void NewPayable_Click(object sender, RoutedEventArgs e)
        {
            var suppliers = await _service.GetSupplierOptionsAsync();
            // Payables must reference a supplier chosen in the dialog, so without suppliers there
            // is nothing to pick.
            if (suppliers.Count == 0)
            {
                Warn("Debe crear al menos un proveedor antes de registrar una cuenta por pagar.");
                return;
            }
            var dialog = new PayableDialog(suppliers) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            var result = await _service.CreatePayableAsync(dialog.SupplierId, dialog.DocumentNumber, dialog.IssuedDate, dialog.DueDate, dialog.Amount, dialog.Notes, _user.Id);
            if (!result.Success) { Warn(result.Error); return; }
            await LoadAllAsync();
        }

        private async void PaySupplier_Click(object sender, RoutedEventArgs e)
        {
            if (PayablesGrid.SelectedItem is not PayableListItem payable)
            {
                Warn("Seleccione una cuenta por pagar.");
                return;
            }
            // A zero or negative balance means nothing is owed, so the payment dialog is never
            // opened for such rows.
            if (payable.BalanceDue <= 0)
            {
                Warn("La cuenta seleccionada ya está pagada.");
                return;
            }
            // The remaining balance is handed to the dialog so it can work from the amount still
            // owed.
            var dialog = new SupplierPaymentDialog(payable.BalanceDue) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            var result = await _service.RegisterSupplierPaymentAsync(payable.Id, dialog.Amount, dialog.Method, dialog.Reference, dialog.Notes, _user.Id);
            if (!result.Success) { Warn(result.Error); return; }
            await LoadAllAsync();
        }

        /// <summary>
        /// Only the profit figures are recalculated from the current pickers; the grids keep their
        /// existing data.
        /// </summary>
        private async void CalculateProfit_Click(object sender, RoutedEventArgs e) => await LoadProfitAsync();
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAllAsync();

        /// <summary>
        /// A null service error falls back to a generic message so the warning is never blank.
        /// </summary>
        private static void Warn(string? text)
        {
            ModernDialog.Show(
                text ?? "Operación no completada.",
                "LorveVo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
