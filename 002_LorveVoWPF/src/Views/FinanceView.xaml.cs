/*
 * Drives a finance screen that shows today's invoicing, collection, outstanding and cash-drawer
 * figures above searchable invoice and payment grids, all read from the injected FinanceService.
 * Every action (create invoice, register payment, open or close the cash drawer) collects input in
 * a modal dialog, calls the service with the signed-in user's id, shows any error in a warning and
 * otherwise reloads the whole screen. Typing in a search box goes through a shared debounce, so
 * only the last text typed reaches the service.
 */
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.Services.Models;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views
{
    public partial class FinanceView : UserControl
    {
        private readonly FinanceService _service;
        private readonly AuthenticatedUser _user;
        /// <summary>
        /// The same token source serves both search boxes, so a keystroke in either box cancels any
        /// search still pending from the other.
        /// </summary>
        private CancellationTokenSource? _cts;

        public FinanceView(FinanceService service, AuthenticatedUser user)
        {
            InitializeComponent();
            _service = service;
            _user = user;
            // Data is loaded once the control is in the visual tree, not in the constructor.
            Loaded += async (_, _) => await LoadAllAsync();
        }

        /// <summary>
        /// The current search-box texts are passed along so that a reload after an action keeps
        /// whatever filters the user had typed; "C" formats amounts in the current culture's
        /// currency.
        /// </summary>
        private async Task LoadAllAsync()
        {
            var summary = await _service.GetSummaryAsync();
            InvoicedText.Text = summary.InvoicedToday.ToString("C");
            CollectedText.Text = summary.CollectedToday.ToString("C");
            OutstandingText.Text = summary.Outstanding.ToString("C");
            CashStatusText.Text = summary.CashStatus;
            ExpectedCashText.Text = summary.ExpectedCash.ToString("C") + " esperado";
            InvoicesGrid.ItemsSource = await _service.SearchInvoicesAsync(InvoiceSearchBox.Text);
            PaymentsGrid.ItemsSource = await _service.SearchPaymentsAsync(PaymentSearchBox.Text);
        }

        /// <summary>
        /// Each call cancels the previous wait, so typing "abc" quickly starts three delays but
        /// only the one for "c" survives its 250 ms and runs the search; cancellation is swallowed,
        /// whether it comes from the delay or from a search that observes the token.
        /// </summary>
        private async Task Debounce(Func<CancellationToken, Task> action)
        {
            _cts?.Cancel();
            _cts = new();
            try
            {
                await Task.Delay(250, _cts.Token);
                await action(_cts.Token);
            }
            catch (OperationCanceledException) { }
        }

        private async void InvoiceSearchBox_TextChanged(object s, TextChangedEventArgs e) =>
            await Debounce(async ct => InvoicesGrid.ItemsSource = await _service.SearchInvoicesAsync(InvoiceSearchBox.Text, ct));

        private async void PaymentSearchBox_TextChanged(object s, TextChangedEventArgs e) =>
            await Debounce(async ct => PaymentsGrid.ItemsSource = await _service.SearchPaymentsAsync(PaymentSearchBox.Text, ct));

        private async void CreateInvoice_Click(object s, RoutedEventArgs e)
        {
            var orders = await _service.GetBillableWorkOrdersAsync();
            // Returning early here also guarantees the combo below has at least one item for its
            // preselected index.
            if (orders.Count == 0)
            {
                Warn("No hay órdenes completadas pendientes de facturar.");
                return;
            }

            var win = new Window
            {
                Title = "Seleccionar OT",
                Width = 520,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };
            var grid = new Grid { Margin = new Thickness(20) };
            grid.RowDefinitions.Add(new());
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var combo = new ComboBox { ItemsSource = orders, DisplayMemberPath = "Display", SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 15) };
            grid.Children.Add(combo);
            var btn = new Button { Content = "Crear factura", Width = 120, Height = 38, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(btn, 1);
            grid.Children.Add(btn);
            // Setting DialogResult closes the modal window; closing it any other way leaves
            // ShowDialog returning false.
            btn.Click += (_, _) => { win.DialogResult = true; };
            win.Content = grid;

            // ShowDialog returns bool?, so "!= true" covers both cancel and null, and the type
            // pattern guards against a missing selection.
            if (win.ShowDialog() != true || combo.SelectedItem is not InvoiceWorkOrderOption selected) return;

            var r = await _service.CreateInvoiceFromWorkOrderAsync(selected.Id, _user.Id);
            if (!r.Success) { Warn(r.Error); return; }
            await LoadAllAsync();
        }

        private async void RegisterPayment_Click(object s, RoutedEventArgs e)
        {
            // Payments attach to the invoice row selected in the grid, so nothing opens without
            // one.
            if (InvoicesGrid.SelectedItem is not InvoiceListItem invoice)
            {
                Warn("Seleccione una factura.");
                return;
            }
            var d = new PaymentDialog { Owner = Window.GetWindow(this) };
            if (d.ShowDialog() != true) return;
            var r = await _service.RegisterPaymentAsync(invoice.Id, d.Amount, d.Method, d.Reference, d.Notes, _user.Id);
            if (!r.Success) { Warn(r.Error); return; }
            await LoadAllAsync();
        }

        private async void OpenCash_Click(object s, RoutedEventArgs e)
        {
            var d = new CashDialog("Abrir caja", "Fondo inicial") { Owner = Window.GetWindow(this) };
            if (d.ShowDialog() != true) return;
            var r = await _service.OpenCashAsync(d.Amount, d.Notes, _user.Id);
            if (!r.Success) { Warn(r.Error); return; }
            await LoadAllAsync();
        }

        private async void CloseCash_Click(object s, RoutedEventArgs e)
        {
            var d = new CashDialog("Cerrar caja", "Efectivo contado") { Owner = Window.GetWindow(this) };
            if (d.ShowDialog() != true) return;
            var r = await _service.CloseCashAsync(d.Amount, d.Notes, _user.Id);
            if (!r.Success) { Warn(r.Error); return; }
            await LoadAllAsync();
        }

        /// <summary>
        /// A null service error falls back to a generic message so the warning never shows empty
        /// text.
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
