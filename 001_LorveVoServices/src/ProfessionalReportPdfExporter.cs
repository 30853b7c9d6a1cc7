/*
 * Renders a ReportSummary as a hand-written PDF 1.4 file in four sections. Build creates a
 * PdfDocument and may attach a JPEG logo. It then drives a ReportWriter through the cover,
 * operations, finance and commercial sections, stamps footers and serializes the result.
 * ReportWriter keeps the current page and a vertical cursor, _y, that moves down from the header
 * band toward BottomLimit; it opens continuation pages when a block would not fit. Each PdfPage
 * only collects content-stream operators as text, and PdfDocument numbers the objects, writes them
 * with their byte offsets and emits the cross-reference table. Coordinates are in points, with the
 * origin at the bottom-left of a 612 by 792 page.
 */
using System.Globalization;
using System.Text;
using LorveVo.Services.Models;

namespace LorveVo.Services;

/// <summary>
/// PDF 1.4 nativo y reproducible. No depende de bibliotecas externas.
/// </summary>
public static class ProfessionalReportPdfExporter
{
    /// <summary>
    /// Page size in points: 612 by 792 is US Letter at 72 points per inch. It is also written into
    /// every page's MediaBox.
    /// </summary>
    private const double PageWidth = 612.0;
    private const double PageHeight = 792.0;
    /// <summary>
    /// Left edge for most content. Right edges are hard-coded at 570 (612 - 42), so the 528-wide
    /// bands run from margin to margin.
    /// </summary>
    private const double Margin = 42.0;
    /// <summary>
    /// Lowest y that body content may reach. The footer rule at y 36 and footer text at y 22 sit
    /// below it, so they never collide with body rows.
    /// </summary>
    private const double BottomLimit = 62.0;

    /// <summary>
    /// The section order matters. WriteCover must run first because it opens the first page that
    /// ReportWriter._page points to. AddFooters must run after every section because its "Página i
    /// de N" text needs the final page count.
    /// </summary>
    public static byte[] Build(ReportSummary report, ReportPdfProfile? profile = null, DateTime? generatedLocal = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A null profile falls back to ReportPdfProfile.Default, so every later profile access has
        // an object to read.
        profile ??= ReportPdfProfile.Default;
        var document = new PdfDocument();
        // If the logo bytes are rejected by TrySetLogo, HasLogo stays false and headers are drawn
        // without the logo box.
        if (profile.LogoJpeg is { Length: > 0 })
            document.TrySetLogo(profile.LogoJpeg);
        // This is the only clock read. Passing generatedLocal fixes the footer timestamp, so
        // repeated builds from the same data can produce the same bytes.
        var writer = new ReportWriter(document, profile, generatedLocal ?? DateTime.Now);
        writer.WriteCover(report);
        writer.WriteOperations(report);
        writer.WriteFinance(report);
        writer.WriteCommercial(report);
        writer.AddFooters();
        return document.Build();
    }

    public static void Save(
        string filePath,
        ReportSummary report,
        ReportPdfProfile? profile = null,
        DateTime? generatedLocal = null)
    {
        // A blank path is rejected before any rendering work is done.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("La ruta de salida del PDF es obligatoria.", nameof(filePath));

        var fullPath = Path.GetFullPath(filePath);
        // GetDirectoryName can return null or empty, for example for a root path; then no
        // directory is created.
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var bytes = Build(report, profile, generatedLocal);
        // WriteAllBytes replaces any existing file at the path.
        File.WriteAllBytes(fullPath, bytes);
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var result = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            result.Append(ch switch
            {
                '–' or '—' => '-',
                '“' or '”' => '"',
                '‘' or '’' => '\'',
                '•' => '·',
                '→' => '>',
                '←' => '<',
                '…' => '.',
                '\t' or '\r' or '\n' => ' ',
                _ when ch <= 255 => ch,
                _ => '?'
            });
        }
        return result.ToString();
    }

    /// <summary>
    /// Formats numbers with at most three decimals and always a '.' separator, as PDF operators
    /// require: 12.34567 gives "12.346" and 1.0 gives "1".
    /// </summary>
    private static string F(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Components are 0 to 1, the range the rg and RG operators take. default(PdfColor) is black.
    /// </summary>
    private readonly record struct PdfColor(double R, double G, double B)
    {
        public static PdfColor Navy => new(0.035, 0.090, 0.180);
        public static PdfColor Cyan => new(0.000, 0.690, 0.930);
        public static PdfColor White => new(1.000, 1.000, 1.000);
        public static PdfColor Text => new(0.100, 0.150, 0.230);
        public static PdfColor Muted => new(0.350, 0.420, 0.520);
        public static PdfColor LightText => new(0.700, 0.800, 0.920);
        public static PdfColor Card => new(0.975, 0.985, 0.998);
        public static PdfColor Section => new(0.925, 0.955, 0.990);
        public static PdfColor RowAlt => new(0.970, 0.980, 0.992);
        public static PdfColor LightBlue => new(0.925, 0.965, 1.000);
        public static PdfColor Line => new(0.820, 0.860, 0.910);
        public static PdfColor LineDark => new(0.220, 0.300, 0.420);
        public static PdfColor Positive => new(0.050, 0.500, 0.240);
        public static PdfColor Warning => new(0.820, 0.260, 0.120);
    }

    /// <summary>
    /// Holds the layout state while the sections are written. All drawing goes to _page at
    /// positions derived from _y.
    /// </summary>
    private sealed class ReportWriter(PdfDocument document, ReportPdfProfile profile, DateTime generated)
    {
        private readonly PdfDocument _document = document;
        private readonly ReportPdfProfile _profile = profile;
        private readonly DateTime _generated = generated;
        /// <summary>
        /// Stays null until the first NewPage call, which is why WriteCover must run before any
        /// other writer method.
        /// </summary>
        private PdfPage _page = null!;
        /// <summary>
        /// Top of the next block in points. It only decreases on a page, and NewPage resets it to
        /// 646.
        /// </summary>
        private double _y;

        public void WriteCover(ReportSummary r)
        {
            NewPage("REPORTE EJECUTIVO");
            Text(Margin, _y, 10, $"Período: {r.FromLocal:MM/dd/yyyy} - {r.ToLocal:MM/dd/yyyy}", bold: true, color: PdfColor.Muted);
            _y -= 24;

            SectionTitle("Indicadores principales");
            // right = 570 - 250 = 320, so the two cards span 42–292 and 320–570 with a 28-point
            // gap.
            const double cardWidth = 250;
            const double cardHeight = 62;
            const double left = Margin;
            const double right = 570 - cardWidth;
            KpiCard(left, _y, cardWidth, cardHeight, "Facturado", Money(r.Invoiced), "vs anterior: " + Percent(r.InvoicedChangePercent));
            KpiCard(right, _y, cardWidth, cardHeight, "Cobrado", Money(r.Collected), "vs anterior: " + Percent(r.CollectedChangePercent));
            // Each card row uses 62 for the card plus 12 of spacing. KpiCard itself neither checks
            // space nor moves _y.
            _y -= cardHeight + 12;

            KpiCard(left, _y, cardWidth, cardHeight, "Resultado operativo", Money(r.NetOperatingCash), "vs anterior: " + Percent(r.NetCashChangePercent));
            KpiCard(right, _y, cardWidth, cardHeight, "Ticket promedio", Money(r.AverageTicket), $"Cobranza: {r.CollectionRate:N1}%");
            _y -= cardHeight + 12;

            KpiCard(left, _y, cardWidth, cardHeight, "OT completadas", r.CompletedWorkOrders.ToString(CultureInfo.InvariantCulture), $"Tasa: {r.CompletionRate:N1}%");
            KpiCard(right, _y, cardWidth, cardHeight, "Por cobrar", Money(r.Outstanding), "Cartera abierta");
            _y -= cardHeight + 12;

            KpiCard(left, _y, cardWidth, cardHeight, "CxP abiertas", Money(r.OpenPayables), "Vencidas: " + Money(r.OverduePayables));
            KpiCard(right, _y, cardWidth, cardHeight, "Inventario a costo", Money(r.InventoryValue), "Valor actual");
            // The last card row adds 24 instead of 12, giving extra room before the next section
            // band.
            _y -= cardHeight + 24;

            SectionTitle("Resumen ejecutivo");
            KeyValue("Recepciones", r.Receptions.ToString(CultureInfo.InvariantCulture));
            KeyValue("Órdenes de trabajo creadas", r.WorkOrders.ToString(CultureInfo.InvariantCulture));
            KeyValue("Vehículos entregados", r.DeliveredVehicles.ToString(CultureInfo.InvariantCulture));
            KeyValue("Citas", r.Appointments.ToString(CultureInfo.InvariantCulture));
            KeyValue("Clientes nuevos", r.NewCustomers.ToString(CultureInfo.InvariantCulture));
            KeyValue("Mano de obra", Money(r.LaborRevenue));
            KeyValue("Piezas", Money(r.PartsRevenue));
            KeyValue("Gastos operativos", Money(r.OperatingExpenses));
            KeyValue("Pagos a proveedores", Money(r.SupplierPayments));
            KeyValue("Nómina pagada", Money(r.PayrollPaid));
            _y -= 10;

            SectionTitle("Comparativo contra período anterior");
            CompareLine("Facturado", r.PreviousInvoiced, r.Invoiced, r.InvoicedChangePercent);
            CompareLine("Cobrado", r.PreviousCollected, r.Collected, r.CollectedChangePercent);
            CompareLine("Resultado operativo", r.PreviousNetOperatingCash, r.NetOperatingCash, r.NetCashChangePercent);
        }

        public void WriteOperations(ReportSummary r)
        {
            // Each section method starts a fresh page, whatever space is left on the previous one.
            NewPage("OPERACIÓN Y PRODUCTIVIDAD");
            SectionTitle("Órdenes por estado");
            // The column widths sum to 460, less than the 528 content width, so this table ends
            // short of the right margin.
            WriteTable(
                ["Estado", "Cantidad"],
                [340, 120],
                r.WorkOrdersByStatus.Select(x => new[] { x.Status, x.Quantity.ToString(CultureInfo.InvariantCulture) }),
                fontSize: 8.1);
            _y -= 14;

            SectionTitle("Rendimiento de técnicos");
            WriteTable(
                ["Técnico", "OT", "Completadas", "Monto trabajos"],
                [230, 70, 100, 110],
                r.TechnicianPerformance.Select(x => new[]
                {
                    x.Technician,
                    x.WorkOrders.ToString(CultureInfo.InvariantCulture),
                    x.Completed.ToString(CultureInfo.InvariantCulture),
                    Money(x.BilledAmount)
                }),
                fontSize: 8.1);
        }

        public void WriteFinance(ReportSummary r)
        {
            NewPage("FINANZAS DEL PERÍODO");
            SectionTitle("Flujo diario");
            // Six columns sum to 508. At font size 7.3 the per-character estimate in Truncate is
            // floored at 4.1, so the 78-wide date column keeps up to 19 characters.
            WriteTable(
                ["Fecha", "Facturado", "Cobrado", "Gastos", "Proveedores", "Resultado"],
                [78, 88, 82, 76, 92, 92],
                r.DailyFinance.Select(x => new[]
                {
                    x.Date,
                    Money(x.Invoiced),
                    Money(x.Collected),
                    Money(x.Expenses),
                    Money(x.SupplierPayments),
                    Money(x.NetCash)
                }),
                fontSize: 7.3);
            _y -= 14;

            SectionTitle("Gastos por categoría");
            WriteTable(
                ["Categoría", "Total"],
                [360, 150],
                r.ExpensesByCategory.Select(x => new[] { x.Name, Money(x.Amount) }),
                fontSize: 8.1);
        }

        public void WriteCommercial(ReportSummary r)
        {
            NewPage("CLIENTES Y SERVICIOS");
            SectionTitle("Top clientes por facturación");
            WriteTable(
                ["Cliente", "Facturado"],
                [360, 150],
                r.TopCustomers.Select(x => new[] { x.Name, Money(x.Amount) }),
                fontSize: 8.1);
            _y -= 18;

            SectionTitle("Servicios con mayor facturación");
            WriteTable(
                ["Servicio", "Facturado"],
                [360, 150],
                r.TopServices.Select(x => new[] { x.Name, Money(x.Amount) }),
                fontSize: 8.1);

            _y -= 22;
            // Reserves room for the 72-high closing box plus spacing, so the box is never split
            // across the bottom limit.
            EnsureSpace(96);
            _page.FillRect(Margin, _y - 72, 528, 72, PdfColor.LightBlue);
            Text(56, _y - 20, 10, "Documento generado por LorveVo", bold: true, color: PdfColor.Navy);
            // Blank profile texts fall back to fixed Spanish sentences.
            var commercialMessage = string.IsNullOrWhiteSpace(_profile.CommercialMessage)
                ? "La información refleja los datos registrados en el sistema para el período seleccionado."
                : _profile.CommercialMessage;
            // Truncate at width 500 and size 8.3 allows 500 / 4.316 = 115 characters; a longer
            // message is cut to 112 characters plus "...".
            Text(56, _y - 39, 8.3, Truncate(commercialMessage, 500, 8.3), color: PdfColor.Muted);
            var invoiceNote = string.IsNullOrWhiteSpace(_profile.InvoiceFooter)
                ? "Conserve este PDF como evidencia gerencial; el CSV permanece disponible para análisis externo."
                : _profile.InvoiceFooter;
            Text(56, _y - 57, 8.1, Truncate(invoiceNote, 500, 8.1), color: PdfColor.Muted);

        }

        public void AddFooters()
        {
            // Runs after all sections, so _document.Pages.Count is final and each page shows its
            // number out of the true total.
            for (var i = 0; i < _document.Pages.Count; i++)
            {
                var page = _document.Pages[i];
                page.Line(Margin, 36, 570, 36, 0.6, PdfColor.Line);
                // The footer is appended after the body content of the page, so it is painted on
                // top of anything drawn there earlier.
                page.Text(Margin, 22, 7.5, Normalize($"{_profile.WorkshopName} · LorveVo · Generado {_generated:MM/dd/yyyy HH:mm}"), color: PdfColor.Muted);
                page.Text(498, 22, 7.5, $"Página {i + 1} de {_document.Pages.Count}", color: PdfColor.Muted);
            }
        }

        private void NewPage(string title)
        {
            _page = _document.AddPage();
            // The navy band covers y 676 to 792 and the cyan strip covers y 672 to 676, directly
            // beneath it.
            _page.FillRect(0, PageHeight - 116, PageWidth, 116, PdfColor.Navy);
            _page.FillRect(0, PageHeight - 120, PageWidth, 4, PdfColor.Cyan);
            var textLeft = Margin;
            if (_document.HasLogo)
            {
                // The white logo box spans y 702 to 766. The image is fitted into an 82 by 54 area
                // inset 5 points on each side, and "ImLogo" must match the XObject name that
                // PdfDocument.Build puts in each page's resources.
                const double boxBottom = PageHeight - 90;
                _page.FillRect(Margin, boxBottom, 92, 64, PdfColor.White);
                _page.Image("ImLogo", Margin + 5, boxBottom + 5, 82, 54, _document.LogoAspectRatio);
                // With a logo, the header text moves right by the 92-wide box plus 14 points of
                // gap.
                textLeft = Margin + 106;
            }

            _page.Text(textLeft, PageHeight - 40, 15.5, Normalize(_profile.WorkshopName), bold: true, color: PdfColor.White);
            // The legal name is shown only when it is non-blank and differs from the workshop name
            // after trimming, ignoring case.
            if (!string.IsNullOrWhiteSpace(_profile.LegalName) &&
                !string.Equals(_profile.LegalName.Trim(), _profile.WorkshopName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _page.Text(textLeft, PageHeight - 57, 8.6, Normalize(Truncate(_profile.LegalName, 245, 8.6)), color: PdfColor.LightText);
            }

            var taxId = string.IsNullOrWhiteSpace(_profile.TaxId) ? string.Empty : "RNC / Tax ID: " + _profile.TaxId.Trim();
            if (!string.IsNullOrWhiteSpace(taxId))
                _page.Text(textLeft, PageHeight - 73, 8.3, Normalize(taxId), color: PdfColor.LightText);

            _page.Text(376, PageHeight - 42, 12.2, title, bold: true, color: PdfColor.White);
            // Blank phone, email or website entries are skipped, so the separator appears only
            // between values that are present.
            var contact = string.Join("  ·  ", new[] { _profile.Phone, _profile.Email, _profile.Website }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(contact))
                _page.Text(376, PageHeight - 61, 7.7, Normalize(Truncate(contact, 194, 7.7)), color: PdfColor.LightText);
            var location = _profile.FullLocation;
            if (!string.IsNullOrWhiteSpace(location))
                _page.Text(376, PageHeight - 77, 7.5, Normalize(Truncate(location, 194, 7.5)), color: PdfColor.LightText);
            _page.Text(376, PageHeight - 94, 7.4, "Generado por LorveVo", color: PdfColor.LightText);
            // Body content starts 26 points below the cyan strip.
            _y = PageHeight - 146;
        }

        private void SectionTitle(string title)
        {
            // Needs 36 points. The band is drawn from _y - 20 to _y + 4, and the cursor then drops
            // 34 points.
            EnsureSpace(36);
            _page.FillRect(Margin, _y - 20, 528, 24, PdfColor.Section);
            Text(52, _y - 12, 10.5, title, bold: true, color: PdfColor.Navy);
            _y -= 34;
        }

        /// <summary>
        /// topY is the card's top edge. The rectangles are placed at topY - height because PDF
        /// rectangles grow upward from their lower-left corner.
        /// </summary>
        private void KpiCard(double x, double topY, double width, double height, string label, string value, string note)
        {
            _page.FillRect(x, topY - height, width, height, PdfColor.Card);
            _page.StrokeRect(x, topY - height, width, height, 0.7, PdfColor.Line);
            _page.FillRect(x, topY - height, 4, height, PdfColor.Cyan);
            _page.Text(x + 14, topY - 19, 8.5, Normalize(label), color: PdfColor.Muted);
            _page.Text(x + 14, topY - 39, 15, Normalize(value), bold: true, color: PdfColor.Navy);
            _page.Text(x + 14, topY - 54, 7.5, Normalize(note), color: PdfColor.Muted);
        }

        private void KeyValue(string label, string value)
        {
            // Each row takes 21 points. The divider rule sits 7 points below the text baseline.
            EnsureSpace(21);
            Text(Margin, _y, 8.8, label, color: PdfColor.Muted);
            Text(405, _y, 9, value, bold: true, color: PdfColor.Navy);
            _page.Line(Margin, _y - 7, 570, _y - 7, 0.35, PdfColor.Line);
            _y -= 21;
        }

        private void CompareLine(string label, decimal previous, decimal current, decimal percent)
        {
            EnsureSpace(25);
            Text(Margin, _y, 9, label, bold: true, color: PdfColor.Navy);
            Text(180, _y, 8.5, "Anterior: " + Money(previous), color: PdfColor.Muted);
            Text(330, _y, 8.5, "Actual: " + Money(current), color: PdfColor.Muted);
            // Zero counts as positive and is shown in green, matching Percent, which prints
            // "+0.0%".
            Text(475, _y, 8.5, Percent(percent), bold: true, color: percent < 0 ? PdfColor.Warning : PdfColor.Positive);
            _y -= 24;
        }

        /// <summary>
        /// Draws a header row, then 22-point data rows, repeating the header on each continuation
        /// page. Cell text is truncated to an estimated column capacity. Mismatched header and
        /// width counts throw before anything is drawn.
        /// </summary>
        private void WriteTable(
            IReadOnlyList<string> headers,
            IReadOnlyList<double> widths,
            IEnumerable<string[]> rows,
            double fontSize = 8.1)
        {
            if (headers.Count != widths.Count)
                throw new ArgumentException("Encabezados y anchos no coinciden.");

            // The rows are materialized once, so the emptiness check and the row loop see the same
            // sequence.
            var rowList = rows.ToList();
            DrawHeader();
            // For an empty table, one placeholder row spanning the sum of the widths replaces the
            // data rows.
            if (rowList.Count == 0)
            {
                _page.FillRect(Margin, _y - 22, widths.Sum(), 22, PdfColor.White);
                _page.StrokeRect(Margin, _y - 22, widths.Sum(), 22, 0.35, PdfColor.Line);
                _page.Text(Margin + 7, _y - 15, fontSize, "Sin datos para el período seleccionado.", color: PdfColor.Muted);
                _y -= 22;
                return;
            }

            var index = 0;
            foreach (var row in rowList)
            {
                // Rows are checked one by one. A row whose bottom edge would fall below 62 moves
                // to a new page, after the header is redrawn there.
                if (_y - 22 < BottomLimit)
                {
                    NewPage("CONTINUACIÓN DEL REPORTE");
                    DrawHeader();
                }

                var x = Margin;
                // The stripe index is not reset on page breaks, so the alternation continues
                // across pages.
                var background = index % 2 == 0 ? PdfColor.White : PdfColor.RowAlt;
                for (var col = 0; col < headers.Count; col++)
                {
                    _page.FillRect(x, _y - 22, widths[col], 22, background);
                    _page.StrokeRect(x, _y - 22, widths[col], 22, 0.35, PdfColor.Line);
                    // Missing cells render empty and cells beyond the header count are ignored.
                    var value = col < row.Length ? row[col] : string.Empty;
                    _page.Text(x + 6, _y - 15, fontSize, Normalize(Truncate(value, widths[col], fontSize)), color: PdfColor.Text);
                    x += widths[col];
                }
                _y -= 22;
                index++;
            }

            void DrawHeader()
            {
                // 46 = the 24-point header plus one 22-point row, so a header is never left alone
                // at a page bottom.
                EnsureSpace(46);
                var x0 = Margin;
                for (var i = 0; i < headers.Count; i++)
                {
                    _page.FillRect(x0, _y - 24, widths[i], 24, PdfColor.Navy);
                    _page.StrokeRect(x0, _y - 24, widths[i], 24, 0.4, PdfColor.LineDark);
                    _page.Text(x0 + 6, _y - 16, 7.8, Normalize(headers[i]), bold: true, color: PdfColor.White);
                    x0 += widths[i];
                }
                _y -= 24;
            }
        }

        private void EnsureSpace(double required)
        {
            // Opens a continuation page only when the block would cross BottomLimit. The new page
            // resets _y to 646, so any block up to 584 points fits there.
            if (_y - required < BottomLimit)
                NewPage("CONTINUACIÓN DEL REPORTE");
        }

        private void Text(double x, double y, double size, string text, bool bold = false, PdfColor? color = null)
            => _page.Text(x, y, size, Normalize(text), bold, color ?? PdfColor.Text);

        /// <summary>
        /// Formats with the current culture. With an empty currency the leading space is trimmed,
        /// so 1234.5 becomes "1,234.50" under en-US, and with currency "$" it becomes "$ 1,234.50".
        /// </summary>
        private string Money(decimal value)
            => $"{Normalize(_profile.Currency)} {value:N2}".Trim();

        /// <summary>
        /// Adds "+" for zero and positive values: 12.345 gives "+12.3%" and -5 gives "-5.0%". The
        /// minus sign comes from the number format.
        /// </summary>
        private static string Percent(decimal value)
            => $"{(value >= 0 ? "+" : string.Empty)}{value:N1}%";

        /// <summary>
        /// Estimates the characters that fit as width divided by the larger of 4.1 and 0.52 × font
        /// size, never below 5. For example, width 340 at size 8.1 gives 340 / 4.212 = 80
        /// characters; a longer value keeps 77 characters plus "...".
        /// </summary>
        private static string Truncate(string value, double width, double fontSize)
        {
            var capacity = Math.Max(5, (int)(width / Math.Max(4.1, fontSize * 0.52)));
            if (value.Length <= capacity)
                return value;
            return value[..Math.Max(1, capacity - 3)] + "...";
        }
    }

    /// <summary>
    /// Collects one page's content-stream operators. PdfDocument.Build later encodes them as Latin1
    /// and wraps them in a stream object.
    /// </summary>
    private sealed class PdfPage
    {
        public StringBuilder Commands { get; } = new();

        /// <summary>
        /// The fill colour is set before every text object, because text is painted with the fill
        /// colour. F1 and F2 must match the font resource names declared on each page in Build.
        /// </summary>
        public void Text(double x, double y, double size, string text, bool bold = false, PdfColor color = default)
        {
            Commands.Append(F(color.R)).Append(' ').Append(F(color.G)).Append(' ').Append(F(color.B)).Append(" rg\n");
            Commands.Append("BT /").Append(bold ? "F2" : "F1").Append(' ').Append(F(size)).Append(" Tf ")
                .Append(F(x)).Append(' ').Append(F(y)).Append(" Td (")
                .Append(Escape(text)).Append(") Tj ET\n");
        }

        public void FillRect(double x, double y, double width, double height, PdfColor color)
        {
            // rg sets the fill colour and "re f" fills the rectangle whose lower-left corner is
            // (x, y).
            Commands.Append(F(color.R)).Append(' ').Append(F(color.G)).Append(' ').Append(F(color.B)).Append(" rg ")
                .Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(width)).Append(' ').Append(F(height))
                .Append(" re f\n");
        }

        public void StrokeRect(double x, double y, double width, double height, double lineWidth, PdfColor color)
        {
            // RG sets the stroke colour, w the line width, and "re S" outlines the rectangle.
            Commands.Append(F(color.R)).Append(' ').Append(F(color.G)).Append(' ').Append(F(color.B)).Append(" RG ")
                .Append(F(lineWidth)).Append(" w ")
                .Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(width)).Append(' ').Append(F(height))
                .Append(" re S\n");
        }

        public void Line(double x1, double y1, double x2, double y2, double lineWidth, PdfColor color)
        {
            Commands.Append(F(color.R)).Append(' ').Append(F(color.G)).Append(' ').Append(F(color.B)).Append(" RG ")
                .Append(F(lineWidth)).Append(" w ")
                .Append(F(x1)).Append(' ').Append(F(y1)).Append(" m ").Append(F(x2)).Append(' ').Append(F(y2))
                .Append(" l S\n");
        }

        public void Image(string resourceName, double x, double y, double boxWidth, double boxHeight, double aspectRatio)
        {
            // Nothing is drawn for a blank resource name or a non-positive box.
            if (string.IsNullOrWhiteSpace(resourceName) || boxWidth <= 0 || boxHeight <= 0)
                return;

            // Invalid ratios fall back to a square image.
            if (aspectRatio <= 0 || double.IsNaN(aspectRatio) || double.IsInfinity(aspectRatio))
                aspectRatio = 1;

            // The image fits inside the box while keeping its ratio. In an 82 by 54 box a ratio of
            // 2.0 gives 82 by 41, centred 6.5 points up; a ratio of 1.0 gives 82 high, which
            // exceeds 54, so it becomes 54 by 54, centred 14 points in.
            var drawWidth = boxWidth;
            var drawHeight = drawWidth / aspectRatio;
            if (drawHeight > boxHeight)
            {
                drawHeight = boxHeight;
                drawWidth = drawHeight * aspectRatio;
            }

            var drawX = x + (boxWidth - drawWidth) / 2;
            var drawY = y + (boxHeight - drawHeight) / 2;

            // The cm matrix scales the image's unit square to the drawn size and moves it to
            // (drawX, drawY). q and Q save and restore the graphics state, so the transform does
            // not affect later operators.
            Commands.Append("q ")
                .Append(F(drawWidth)).Append(" 0 0 ")
                .Append(F(drawHeight)).Append(' ')
                .Append(F(drawX)).Append(' ')
                .Append(F(drawY)).Append(" cm /")
                .Append(resourceName).Append(" Do Q\n");
        }

        /// <summary>
        /// Backslashes are escaped first; otherwise the backslashes added before parentheses would
        /// be doubled again.
        /// </summary>
        private static string Escape(string text)
            => Normalize(text)
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("(", "\\(", StringComparison.Ordinal)
                .Replace(")", "\\)", StringComparison.Ordinal);
    }

    /// <summary>
    /// Owns the pages and the optional logo and turns them into the final file bytes.
    /// </summary>
    private sealed class PdfDocument
    {
        private PdfImage? _logo;
        public List<PdfPage> Pages { get; } = [];

        public bool HasLogo => _logo is not null;
        /// <summary>
        /// Width divided by height, so a 200 by 100 logo gives 2.0. It falls back to 1.0 when there
        /// is no logo.
        /// </summary>
        public double LogoAspectRatio
            => _logo is not null && _logo.Height > 0 ? (double)_logo.Width / _logo.Height : 1.0;

        public void TrySetLogo(byte[] jpeg)
        {
            // Inputs shorter than 16 bytes are rejected, as are bytes whose frame header cannot be
            // read, leaving any earlier logo in place.
            if (jpeg is null || jpeg.Length < 16)
                return;
            if (!TryReadJpegDimensions(jpeg, out var width, out var height, out var components))
                return;
            // The bytes are copied, so later changes to the caller's array do not alter the
            // embedded image.
            _logo = new PdfImage(jpeg.ToArray(), width, height, components);
        }

        public PdfPage AddPage()
        {
            var page = new PdfPage();
            Pages.Add(page);
            return page;
        }

        public byte[] Build()
        {
            // A file with no pages still gets one blank page, so the page tree's Kids array is
            // never empty.
            if (Pages.Count == 0)
                AddPage();

            const int fontRegular = 3;
            const int fontBold = 4;
            const int fixedObjects = 4; // Catalog, Pages, Helvetica y Helvetica-Bold
            // Numbers start after the four fixed objects. With a logo and two pages, the logo is
            // 5, the pages are 6 and 8, their contents are 7 and 9, and nextObject ends at 10.
            // That value is both the xref entry count and /Size.
            var nextObject = fixedObjects + 1;
            var logoObject = _logo is null ? (int?)null : nextObject++;
            var pageObjects = new List<int>();
            var contentObjects = new List<int>();
            foreach (var unused in Pages)
            {
                pageObjects.Add(nextObject++);
                contentObjects.Add(nextObject++);
            }

            // Sorting by object number writes the objects in ascending order. Every number from 1
            // to nextObject - 1 is assigned, which the xref loop below relies on.
            var objects = new SortedDictionary<int, byte[]>();
            objects[1] = Ascii("<< /Type /Catalog /Pages 2 0 R >>");
            objects[2] = Ascii("<< /Type /Pages /Count " + Pages.Count + " /Kids [" + string.Join(" ", pageObjects.Select(x => x + " 0 R")) + "] >>");
            objects[fontRegular] = Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            objects[fontBold] = Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

            if (logoObject is int logoId && _logo is not null)
            {
                // With DCTDecode the JPEG bytes are embedded unchanged. /Length must equal their
                // byte count for the stream to parse, and the colour space follows the frame's
                // component count.
                var colorSpace = _logo.Components switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" };
                objects[logoId] = Combine(
                    Ascii($"<< /Type /XObject /Subtype /Image /Width {_logo.Width} /Height {_logo.Height} /ColorSpace /{colorSpace} /BitsPerComponent 8 /Filter /DCTDecode /Interpolate true /Length {_logo.Data.Length} >>\nstream\n"),
                    _logo.Data,
                    Ascii("\nendstream"));
            }

            for (var i = 0; i < Pages.Count; i++)
            {
                var pageId = pageObjects[i];
                var contentId = contentObjects[i];
                // Latin1 gives one byte per character for Normalize's output, so the content
                // length in bytes matches the text.
                var content = Latin1(Pages[i].Commands.ToString());
                // The logo resource is declared on every page, because each header may draw it.
                var xObjectResources = logoObject is int imageId ? $" /XObject << /ImLogo {imageId} 0 R >>" : string.Empty;
                objects[pageId] = Ascii(
                    "<< /Type /Page /Parent 2 0 R " +
                    $"/MediaBox [0 0 {PageWidth:0} {PageHeight:0}] " +
                    $"/Resources << /Font << /F1 {fontRegular} 0 R /F2 {fontBold} 0 R >>{xObjectResources} >> " +
                    $"/Contents {contentId} 0 R >>");
                objects[contentId] = Combine(
                    Ascii($"<< /Length {content.Length} >>\nstream\n"),
                    content,
                    Ascii("\nendstream"));
            }

            using var stream = new MemoryStream();
            // Latin1 is used here because the second header line contains non-ASCII characters
            // that ASCII encoding would not preserve.
            Write(stream, Latin1("%PDF-1.4\n%âãÏÓ\n"));
            var offsets = new Dictionary<int, long>();
            foreach (var item in objects)
            {
                // Records where each "N 0 obj" begins. The xref table must give these exact byte
                // positions.
                offsets[item.Key] = stream.Position;
                Write(stream, Ascii($"{item.Key} 0 obj\n"));
                Write(stream, item.Value);
                Write(stream, Ascii("\nendobj\n"));
            }

            var xref = stream.Position;
            // The subsection starts at object 0, which is the required free-list head entry
            // written next.
            Write(stream, Ascii($"xref\n0 {nextObject}\n"));
            Write(stream, Ascii("0000000000 65535 f \n"));
            for (var i = 1; i < nextObject; i++)
                Write(stream, Ascii($"{offsets[i]:D10} 00000 n \n"));
            // startxref points to the byte where the xref keyword begins, so readers can find the
            // table from the end of the file.
            Write(stream, Ascii($"trailer\n<< /Size {nextObject} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF"));
            return stream.ToArray();
        }

        private sealed record PdfImage(byte[] Data, int Width, int Height, int Components);

        /// <summary>
        /// This walks the JPEG markers up to the first start-of-frame segment. After the two length
        /// bytes come precision (1 byte), height (2) and width (2), all big-endian, then the
        /// component count (1), which is why bytes offset+3 to offset+7 are read. Returns false
        /// when no frame header is found or either size is zero.
        /// </summary>
        private static bool TryReadJpegDimensions(byte[] data, out int width, out int height, out int components)
        {
            width = 0;
            height = 0;
            components = 0;
            // The first two bytes must be the JPEG signature; otherwise no scan is attempted.
            if (data.Length < 10 || data[0] != 0xFF || data[1] != 0xD8)
                return false;

            var offset = 2;
            // Stray bytes that are not 0xFF are stepped over one at a time until a marker prefix
            // is found.
            while (offset + 8 < data.Length)
            {
                if (data[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }
                // Repeated 0xFF bytes are consumed so that the next byte read is the marker code.
                while (offset < data.Length && data[offset] == 0xFF)
                    offset++;
                if (offset >= data.Length)
                    break;

                var marker = data[offset++];
                // Markers in this set are skipped without reading a length field.
                if (marker == 0xD8 || marker == 0xD9 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    continue;
                if (offset + 1 >= data.Length)
                    break;

                // The big-endian length counts its own two bytes, so offset + segmentLength is the
                // start of the next marker.
                var segmentLength = (data[offset] << 8) | data[offset + 1];
                // A length that is impossible or that runs past the data ends the scan with false.
                if (segmentLength < 2 || offset + segmentLength > data.Length)
                    break;

                var isStart = marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7
                    or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF;
                // Requiring at least 8 keeps the reads up to offset + 7 inside the segment.
                if (isStart && segmentLength >= 8)
                {
                    height = (data[offset + 3] << 8) | data[offset + 4];
                    width = (data[offset + 5] << 8) | data[offset + 6];
                    components = data[offset + 7];
                    return width > 0 && height > 0;
                }

                // For example, a segment with length 17 whose length bytes start at offset 20 puts
                // the next marker at offset 37.
                offset += segmentLength;
            }

            return false;
        }

        private static byte[] Combine(params byte[][] arrays)
        {
            // Concatenates the arrays in argument order into one buffer sized to their total
            // length.
            var result = new byte[arrays.Sum(x => x.Length)];
            var index = 0;
            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, result, index, array.Length);
                index += array.Length;
            }
            return result;
        }

        private static void Write(Stream stream, byte[] bytes)
            => stream.Write(bytes, 0, bytes.Length);

        /// <summary>
        /// Used only for text made of ASCII characters, such as dictionary syntax and numbers.
        /// </summary>
        private static byte[] Ascii(string value)
            => Encoding.ASCII.GetBytes(value);

        private static byte[] Latin1(string value)
            => Encoding.Latin1.GetBytes(value);
    }
}
