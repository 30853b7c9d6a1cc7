/*
 * Code-behind for a reports screen that loads a summary for a chosen date range, shows it, and
 * exports it to CSV or PDF. LoadAsync runs when the control loads and again on each Generate
 * click. It fetches a ReportSummary from ReportService, fills the text blocks and grids, and keeps
 * the summary in _current. Both export handlers read only _current, so a report must load
 * successfully before either can export. Failures during loading and PDF export are written to the
 * support log and shown as a warning dialog.
 */
using LorveVo.Services;
using LorveVo.Services.Models;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class ReportsView : UserControl
{
    private readonly ReportService _reports;
    private readonly ProductionSupportService _support = new();
    /// <summary>
    /// Stays null until the first successful fetch in LoadAsync. Both export handlers check it
    /// before doing anything.
    /// </summary>
    private ReportSummary? _current;

    public ReportsView(ReportService reports)
    {
        InitializeComponent();

        _reports = reports;
        // Sets the default range to the last 30 days ending today. LoadAsync uses the same
        // fallback if a picker is cleared.
        FromDate.SelectedDate = DateTime.Today.AddDays(-30);
        ToDate.SelectedDate = DateTime.Today;

        // The handler awaits LoadAsync, so the first report is fetched without a button press. Any
        // exception is caught inside LoadAsync, not here.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // A cleared picker returns null and falls back to the default range. This means the
            // service always receives two dates.
            var report = await _reports.GetReportAsync(
                FromDate.SelectedDate ?? DateTime.Today.AddDays(-30),
                ToDate.SelectedDate ?? DateTime.Today);

            // Stored as soon as the fetch returns and before any control is updated. If a later
            // assignment throws, exports still use this new report. If the fetch itself throws,
            // the previous report is kept.
            _current = report;

            // The "C" and "N1" formats here use the current culture, unlike the CSV export, which
            // uses the invariant culture.
            InvoicedText.Text = report.Invoiced.ToString("C");
            CollectedText.Text = report.Collected.ToString("C");
            NetCashText.Text = report.NetOperatingCash.ToString("C");
            AverageTicketText.Text = report.AverageTicket.ToString("C");

            CompletedText.Text = report.CompletedWorkOrders.ToString();

            OutstandingText.Text = report.Outstanding.ToString("C");
            PayablesText.Text = report.OpenPayables.ToString("C");
            InventoryValueText.Text = report.InventoryValue.ToString("C");

            InvoicedChangeText.Text = $"vs anterior: {FormatPercent(report.InvoicedChangePercent)}";
            CollectedChangeText.Text = $"vs anterior: {FormatPercent(report.CollectedChangePercent)}";
            NetCashChangeText.Text = $"vs anterior: {FormatPercent(report.NetCashChangePercent)}";
            CollectionRateText.Text = $"Cobranza: {report.CollectionRate:N1}%";
            CompletionRateText.Text = $"Tasa: {report.CompletionRate:N1}%";
            OverduePayablesText.Text = $"Vencidas: {report.OverduePayables:C}";
            StatusesGrid.ItemsSource = report.WorkOrdersByStatus;
            // Each ranked list has a grid and an empty-state text. They are toggled opposite to
            // each other, so exactly one is visible.
            StatusesGrid.Visibility = report.WorkOrdersByStatus.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusesEmptyText.Visibility = report.WorkOrdersByStatus.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            TechniciansGrid.ItemsSource = report.TechnicianPerformance;
            DailyFinanceGrid.ItemsSource = report.DailyFinance;
            ExpensesGrid.ItemsSource = report.ExpensesByCategory;
            TopCustomersGrid.ItemsSource = report.TopCustomers;
            TopCustomersGrid.Visibility = report.TopCustomers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TopCustomersEmptyText.Visibility = report.TopCustomers.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            TopServicesGrid.ItemsSource = report.TopServices;
            TopServicesGrid.Visibility = report.TopServices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TopServicesEmptyText.Visibility = report.TopServices.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            OperationsDetailText.Text =
                $"Recepciones: {report.Receptions}\n" +
                $"OT creadas: {report.WorkOrders}\n" +
                $"OT completadas: {report.CompletedWorkOrders}\n" +
                $"Entregas: {report.DeliveredVehicles}\n" +
                $"Citas: {report.Appointments}\n" +
                $"Clientes nuevos: {report.NewCustomers}";

            FinanceDetailText.Text =
                $"Mano de obra: {report.LaborRevenue:C}   ·   Piezas: {report.PartsRevenue:C}   ·   " +
                $"Gastos: {report.OperatingExpenses:C}   ·   Proveedores: {report.SupplierPayments:C}   ·   " +
                $"Nómina pagada: {report.PayrollPaid:C}";

            ExecutiveSummaryText.Text =
                $"Facturación: {report.Invoiced:C}\n" +
                $"Cobros: {report.Collected:C}\n" +
                $"Resultado operativo de caja: {report.NetOperatingCash:C}\n" +
                $"Ticket promedio: {report.AverageTicket:C}\n" +
                $"Tasa de cobranza: {report.CollectionRate:N1}%\n" +
                $"Tasa de finalización de OT: {report.CompletionRate:N1}%\n" +
                $"Cartera por cobrar: {report.Outstanding:C}\n" +
                $"CxP abiertas: {report.OpenPayables:C} (vencidas {report.OverduePayables:C})\n" +
                $"Inventario valorizado a costo: {report.InventoryValue:C}";

            // The period uses a fixed month/day/year pattern, whatever the current culture.
            ComparisonText.Text =
                $"Período actual: {report.FromLocal:MM/dd/yyyy} – {report.ToLocal:MM/dd/yyyy}\n" +
                $"Facturado anterior: {report.PreviousInvoiced:C} → {FormatPercent(report.InvoicedChangePercent)}\n" +
                $"Cobrado anterior: {report.PreviousCollected:C} → {FormatPercent(report.CollectedChangePercent)}\n" +
                $"Resultado anterior: {report.PreviousNetOperatingCash:C} → {FormatPercent(report.NetCashChangePercent)}";
        }
        catch (Exception ex)
        {
            // The full exception goes to the support log, and the dialog shows only a generic
            // message.
            _support.WriteError("Reports.Generate", ex);
            ModernDialog.Show(
                "No fue posible generar el reporte. El detalle técnico quedó registrado en el log de soporte.",
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            ModernDialog.Show("Primero genera el reporte.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested file name embeds the period as yyyyMMdd start and end stamps, taken from
        // the stored report rather than the current pickers.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar reporte gerencial",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = $"LorveVo_Reporte_{_current.FromLocal:yyyyMMdd}_{_current.ToLocal:yyyyMMdd}.csv"
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as "do nothing".
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // UTF8Encoding(true) writes a byte order mark, so readers that check for it decode
            // labels such as "Nómina" as UTF-8.
            File.WriteAllText(dialog.FileName, BuildCsv(_current), new UTF8Encoding(true));
            ModernDialog.Show("Reporte exportado correctamente.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Here the exception message is shown directly to the user, and nothing is written to
            // the support log.
            ModernDialog.Show(
                $"No fue posible exportar el reporte.\n\n{ex.Message}",
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            ModernDialog.Show("Primero genera el reporte.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar reporte profesional PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"LorveVo_Reporte_Ejecutivo_{_current.FromLocal:yyyyMMdd}_{_current.ToLocal:yyyyMMdd}.pdf"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The export uses the stored summary, not the current picker values. It therefore
            // matches what was last displayed, even if the dates have changed since.
            await _reports.ExportProfessionalPdfAsync(dialog.FileName, _current);
            _support.WriteInfo("Reports.ExportPdf", "PDF gerencial exportado: " + Path.GetFileName(dialog.FileName));
            ModernDialog.Show("Reporte PDF generado correctamente.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _support.WriteError("Reports.ExportPdf", ex);
            ModernDialog.Show(
                "No fue posible generar el PDF. El detalle técnico quedó registrado en el log de soporte.",
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a header row, a two-column indicator/value block, and then four tables separated by
    /// blank lines. Indicator values are quoted strings, while table amounts are unquoted invariant
    /// numbers from N.
    /// </summary>
    private static string BuildCsv(ReportSummary r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Indicador,Valor");
        // Dates use the ISO yyyy-MM-dd form so the file does not depend on the machine culture.
        AddCsv(sb, "Desde", r.FromLocal.ToString("yyyy-MM-dd"));
        AddCsv(sb, "Hasta", r.ToLocal.ToString("yyyy-MM-dd"));
        AddCsv(sb, "Facturado", r.Invoiced);
        AddCsv(sb, "Cobrado", r.Collected);
        AddCsv(sb, "Resultado operativo", r.NetOperatingCash);
        AddCsv(sb, "Ticket promedio", r.AverageTicket);
        AddCsv(sb, "Tasa de cobranza %", r.CollectionRate);
        AddCsv(sb, "OT completadas", r.CompletedWorkOrders);
        AddCsv(sb, "Tasa finalización %", r.CompletionRate);
        AddCsv(sb, "Por cobrar", r.Outstanding);
        AddCsv(sb, "Gastos operativos", r.OperatingExpenses);
        AddCsv(sb, "Pagos a proveedores", r.SupplierPayments);
        AddCsv(sb, "Nómina pagada", r.PayrollPaid);
        AddCsv(sb, "CxP abiertas", r.OpenPayables);
        AddCsv(sb, "CxP vencidas", r.OverduePayables);
        AddCsv(sb, "Inventario a costo", r.InventoryValue);

        sb.AppendLine();
        sb.AppendLine("Flujo diario");
        sb.AppendLine("Fecha,Facturado,Cobrado,Gastos,Proveedores,Resultado");
        // Each daily row has six columns, matching the header line above it. Only the date is
        // quoted.
        foreach (var item in r.DailyFinance)
        {
            sb.AppendLine(string.Join(',', new[]
            {
                Csv(item.Date),
                N(item.Invoiced),
                N(item.Collected),
                N(item.Expenses),
                N(item.SupplierPayments),
                N(item.NetCash)
            }));
        }

        sb.AppendLine();
        sb.AppendLine("Top clientes");
        sb.AppendLine("Cliente,Facturado");
        foreach (var item in r.TopCustomers)
            sb.AppendLine($"{Csv(item.Name)},{N(item.Amount)}");

        sb.AppendLine();
        sb.AppendLine("Top servicios");
        sb.AppendLine("Servicio,Facturado");
        foreach (var item in r.TopServices)
            sb.AppendLine($"{Csv(item.Name)},{N(item.Amount)}");

        sb.AppendLine();
        sb.AppendLine("Gastos por categoría");
        sb.AppendLine("Categoría,Total");
        foreach (var item in r.ExpensesByCategory)
            sb.AppendLine($"{Csv(item.Name)},{N(item.Amount)}");

        return sb.ToString();
    }

    private static void AddCsv(StringBuilder sb, string label, object value)
    {
        // Converts through the invariant culture and then quotes, so decimals keep a dot
        // separator. For example, 1234.5m is written as "1234.5". The null fallback keeps Csv from
        // receiving null.
        sb.AppendLine($"{Csv(label)},{Csv(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)}");
    }

    /// <summary>
    /// Always two decimals, a dot separator and no grouping, so the comma delimiter stays
    /// unambiguous. For example, 1234.5m becomes 1234.50.
    /// </summary>
    private static string N(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote. For example, Taller "Sur" becomes
    /// "Taller ""Sur""", so embedded commas and quotes stay inside one field.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static string FormatPercent(decimal value)
    {
        // Zero and positive values get an explicit plus sign, and negative values already carry
        // their minus from N1. For example, 12.34 gives +12.3%, 0 gives +0.0%, and -5 gives -5.0%.
        var sign = value >= 0m ? "+" : string.Empty;
        return $"{sign}{value:N1}%";
    }
}
