/*
 * Handles the finance side of the workshop: invoices built from finished work orders, customer
 * payments, a cash-drawer session, manual cash movements, expenses, and supplier payables and
 * their payments, plus searches and summaries over them. Every method creates and disposes its own
 * context from the factory. Each write awaits a permission check with its own permission code,
 * validates input, saves, and writes an audit entry only after the save or commit succeeds. The
 * state shared across calls is the session whose Status is "Abierta": cash customer payments raise
 * its ExpectedAmount, while cash expenses, cash supplier payments and "Salida" movements lower it,
 * and CloseCashAsync settles it. OpenCashAsync must therefore run before any cash operation. The
 * search methods read stored UTC timestamps and convert them to local time before returning them.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Services;

public sealed class FinanceService
{
    /// <summary>
    /// Only creates contexts; no context is kept between calls, so each method sees current
    /// database state and owns the context it opens.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    /// <summary>
    /// Called only after data has been saved or committed, so a failing audit write cannot undo the
    /// saved change.
    /// </summary>
    private readonly AuditService _auditService;

    public FinanceService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// An empty, null or whitespace search returns every active invoice, newest first; otherwise
    /// the trimmed term is matched against invoice number, work order number, plate, and customer
    /// first or last name.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceListItem>> SearchInvoicesAsync(string? search, CancellationToken ct = default)
    {
        var term = (search ?? "").Trim();
        await using var db = _dbFactory.Create();
        var query = db.Invoices.AsNoTracking().Where(x => x.IsActive);

        if (term.Length > 0)
        {
            query = query.Where(x =>
                x.InvoiceNumber.Contains(term) ||
                x.WorkOrder.WorkOrderNumber.Contains(term) ||
                x.WorkOrder.VehicleReception.Vehicle.LicensePlate.Contains(term) ||
                x.WorkOrder.VehicleReception.Vehicle.Customer.FirstName.Contains(term) ||
                x.WorkOrder.VehicleReception.Vehicle.Customer.LastName.Contains(term));
        }

        // The projection first copies the UTC value into InvoiceDateLocal; it is converted to
        // local time after materialization.
        var rows = await query.OrderByDescending(x => x.InvoiceDateUtc)
            .Select(x => new InvoiceListItem
            {
                Id = x.Id,
                InvoiceNumber = x.InvoiceNumber,
                InvoiceDateLocal = x.InvoiceDateUtc,
                WorkOrderNumber = x.WorkOrder.WorkOrderNumber,
                CustomerName = x.WorkOrder.VehicleReception.Vehicle.Customer.FirstName + " " + x.WorkOrder.VehicleReception.Vehicle.Customer.LastName,
                LicensePlate = x.WorkOrder.VehicleReception.Vehicle.LicensePlate,
                TotalAmount = x.TotalAmount,
                PaidAmount = x.PaidAmount,
                BalanceDue = x.BalanceDue,
                Status = x.Status
            })
            .ToListAsync(ct);

        // SpecifyKind marks the value as UTC, so ToLocalTime converts from UTC whatever Kind the
        // value was read with.
        foreach (var row in rows) row.InvoiceDateLocal = DateTime.SpecifyKind(row.InvoiceDateLocal, DateTimeKind.Utc).ToLocalTime();
        return rows;
    }

    /// <summary>
    /// Same pattern as the invoice search: inactive payments are excluded, the trimmed term is
    /// matched against payment number, invoice number, method and reference, and results are newest
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<PaymentListItem>> SearchPaymentsAsync(string? search, CancellationToken ct = default)
    {
        var term = (search ?? "").Trim();
        await using var db = _dbFactory.Create();
        var query = db.Payments.AsNoTracking().Where(x => x.IsActive);

        if (term.Length > 0)
        {
            query = query.Where(x =>
                x.PaymentNumber.Contains(term) ||
                x.Invoice.InvoiceNumber.Contains(term) ||
                x.Method.Contains(term) ||
                x.Reference.Contains(term));
        }

        var rows = await query.OrderByDescending(x => x.PaidAtUtc)
            .Select(x => new PaymentListItem
            {
                Id = x.Id,
                PaymentNumber = x.PaymentNumber,
                PaidAtLocal = x.PaidAtUtc,
                InvoiceNumber = x.Invoice.InvoiceNumber,
                CustomerName = x.Invoice.WorkOrder.VehicleReception.Vehicle.Customer.FirstName + " " + x.Invoice.WorkOrder.VehicleReception.Vehicle.Customer.LastName,
                Amount = x.Amount,
                Method = x.Method,
                Reference = x.Reference
            })
            .ToListAsync(ct);

        // Marks the stored time as UTC before converting it, as in the invoice search.
        foreach (var row in rows) row.PaidAtLocal = DateTime.SpecifyKind(row.PaidAtLocal, DateTimeKind.Utc).ToLocalTime();
        return rows;
    }

    /// <summary>
    /// Lists work orders that CreateInvoiceFromWorkOrderAsync would accept: active, status
    /// "Completada" or "Entregada", and with no active invoice yet. The most recently completed
    /// orders come first.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceWorkOrderOption>> GetBillableWorkOrdersAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.WorkOrders.AsNoTracking()
            .Where(w => w.IsActive && (w.Status == "Completada" || w.Status == "Entregada") && !db.Invoices.Any(i => i.IsActive && i.WorkOrderId == w.Id))
            .OrderByDescending(w => w.CompletedAtUtc)
            .Select(w => new InvoiceWorkOrderOption
            {
                Id = w.Id,
                Display = w.WorkOrderNumber + " · " + w.VehicleReception.Vehicle.LicensePlate + " · " + w.VehicleReception.Vehicle.Customer.FirstName + " " + w.VehicleReception.Vehicle.Customer.LastName + " · " + w.Quote.TotalAmount.ToString("C")
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Builds and saves one invoice for a finished work order, copying its billable items and
    /// prorating the quote's discount and tax over them. All checks and the insert happen inside
    /// one transaction.
    /// </summary>
    public async Task<OperationResult<int>> CreateInvoiceFromWorkOrderAsync(int workOrderId, int userId, CancellationToken ct = default)
    {
        // The permission check gets the factory, not this method's context, and runs before any
        // transaction is opened.
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INVOICES.EDIT", ct);
        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Called inside the transaction with a key built from the work order id, before the
        // duplicate-invoice check that follows.
        await DatabaseInvariantGuard.AcquireAsync(db, $"LorveVo:Invoice:WorkOrder:{workOrderId}", ct);
        var wo = await db.WorkOrders.Include(w => w.Items).Include(w => w.Quote).Include(w => w.VehicleReception)
            .FirstOrDefaultAsync(w => w.Id == workOrderId && w.IsActive, ct);
        // Early returns leave the transaction uncommitted; disposal through await using ends it
        // without saving anything.
        if (wo is null) return OperationResult<int>.Fail("Orden de trabajo no encontrada.");
        if (wo.Status is not ("Completada" or "Entregada")) return OperationResult<int>.Fail("Solo una OT completada o entregada puede facturarse.");
        // Re-checks inside the transaction the same rule GetBillableWorkOrdersAsync applies, so a
        // work order picked from an older list cannot be billed twice.
        if (await db.Invoices.AnyAsync(i => i.IsActive && i.WorkOrderId == wo.Id, ct)) return OperationResult<int>.Fail("Esta orden ya fue facturada.");

        // Items that are inactive or marked "No realizado" are dropped, and the rest keep their
        // SortOrder so invoice lines appear in work-order order.
        var active = wo.Items.Where(i => i.IsActive && i.Status != "No realizado").OrderBy(i => i.SortOrder).ToList();
        if (active.Count == 0) return OperationResult<int>.Fail("La OT no contiene trabajos facturables.");
        // The subtotal comes from the work order's billable lines, not from the quote, so it can
        // be lower than the quoted pre-tax amount.
        var subtotal = active.Sum(i => i.LineTotal);
        // preTax is the quote's total before discount and tax; it is the base for scaling the
        // discount and deriving the tax rate.
        var preTax = wo.Quote.LaborSubtotal + wo.Quote.PartsSubtotal + wo.Quote.OtherSubtotal;
        // The quote discount is scaled by the share of the quote actually billed. Example: preTax
        // 150, quote discount 15, subtotal 120 gives 15 × 0.8 = 12.00. When preTax is zero, no
        // discount is applied.
        var discount = preTax > 0 ? Math.Round(wo.Quote.DiscountAmount * (subtotal / preTax), 2) : 0;
        var taxBase = Math.Max(0, subtotal - discount);
        // The effective rate is the quote's tax divided by its discounted base. Example: tax 13.50
        // over 150 − 15 = 135 gives 0.10. With a zero or negative base the rate is 0.
        var taxRate = preTax - wo.Quote.DiscountAmount > 0 ? wo.Quote.TaxAmount / (preTax - wo.Quote.DiscountAmount) : 0;
        var tax = Math.Round(taxBase * taxRate, 2);
        // Continuing the example: taxBase 108, tax Round(108 × 0.10, 2) = 10.80, total 118.80. The
        // invoice starts with that amount as BalanceDue.
        var total = taxBase + tax;

        var invoice = new Invoice
        {
            WorkOrderId = wo.Id,
            InvoiceNumber = await GenerateInvoiceNumberAsync(db, ct),
            Subtotal = subtotal,
            DiscountAmount = discount,
            TaxAmount = tax,
            TotalAmount = total,
            PaidAmount = 0,
            BalanceDue = total,
            Status = "Pendiente",
            CreatedByUserId = userId,
            Items = active.Select(i => new InvoiceItem
            {
                WorkOrderItemId = i.Id,
                ItemType = i.ItemType,
                Code = i.Code,
                Description = i.Description,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                LineTotal = i.LineTotal,
                SortOrder = i.SortOrder
            }).ToList()
        };

        db.Invoices.Add(invoice);
        // The save assigns invoice.Id, which the audit entry and the returned result then use.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await _auditService.WriteAsync(userId, "CREATE_FROM_WORKORDER", nameof(Invoice), invoice.Id.ToString(), invoice.InvoiceNumber + " · " + wo.WorkOrderNumber, ct);
        return OperationResult<int>.Ok(invoice.Id);
    }

    /// <summary>
    /// Records a customer payment against an invoice's open balance. Cash payments are also added
    /// to the open cash session's ExpectedAmount without creating a CashMovement.
    /// </summary>
    public async Task<OperationResult> RegisterPaymentAsync(int invoiceId, decimal amount, string? method, string? reference, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYMENTS.EDIT", ct);
        // Zero and negative amounts are rejected before any context is opened.
        if (amount <= 0) return OperationResult.Fail("El monto debe ser mayor que cero.");
        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var inv = await db.Invoices.FirstOrDefaultAsync(i => i.Id == invoiceId && i.IsActive, ct);
        if (inv is null) return OperationResult.Fail("Factura no encontrada.");
        if (inv.BalanceDue <= 0) return OperationResult.Fail("La factura ya está pagada.");
        // Overpayment is refused, so PaidAmount never exceeds TotalAmount through this method.
        // Example: balance 68.80 rejects 70 but accepts 68.80.
        if (amount > inv.BalanceDue) return OperationResult.Fail("El pago no puede superar el balance pendiente.");
        // Any blank or unrecognized method becomes "Efectivo", so it then requires an open cash
        // session.
        var m = NormalizeMethod(method);
        CashSession? session = null;
        if (m == "Efectivo")
        {
            // Takes the first open session. OpenCashAsync refuses to open another while one is
            // open.
            session = await db.CashSessions.FirstOrDefaultAsync(c => c.IsActive && c.Status == "Abierta", ct);
            if (session is null) return OperationResult.Fail("Debe abrir la caja antes de registrar un pago en efectivo.");
        }
        var pay = new Payment
        {
            InvoiceId = inv.Id,
            CashSessionId = session?.Id,
            PaymentNumber = await GeneratePaymentNumberAsync(db, ct),
            Amount = amount,
            Method = m,
            Reference = Clean(reference),
            Notes = Clean(notes),
            ReceivedByUserId = userId
        };
        db.Payments.Add(pay);
        inv.PaidAmount += amount;
        // Example: total 118.80, paid 50 earlier, payment 68.80 gives PaidAmount 118.80,
        // BalanceDue 0 and Status "Pagada". A payment of 30 would instead leave 38.80 and
        // "Parcial".
        inv.BalanceDue = Math.Max(0, inv.TotalAmount - inv.PaidAmount);
        inv.Status = inv.BalanceDue == 0 ? "Pagada" : "Parcial";
        inv.UpdatedAtUtc = DateTime.UtcNow;
        if (session is not null)
        {
            // The session's expected cash rises by the payment, so CloseCashAsync compares the
            // counted amount against it.
            session.ExpectedAmount += amount;
            session.UpdatedAtUtc = DateTime.UtcNow;
        }
        // PaidAmount is a concurrency token: a payment saved by someone else since the invoice was
        // read makes this save fail instead of overwriting it.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { return OperationResult.Fail("La factura recibió otro pago al mismo tiempo. Recárguela e intente de nuevo."); }
        await tx.CommitAsync(ct);
        await _auditService.WriteAsync(userId, "PAYMENT", nameof(Invoice), inv.Id.ToString(), $"{pay.PaymentNumber} · {amount:C} · {m}", ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Opens a new cash session whose expected amount starts at the opening float; it fails if any
    /// active session is still "Abierta".
    /// </summary>
    public async Task<OperationResult<int>> OpenCashAsync(decimal openingAmount, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CASH.EDIT", ct);
        if (openingAmount < 0) return OperationResult<int>.Fail("El fondo inicial no puede ser negativo.");
        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Awaited inside the transaction with a fixed key, before the open-session check, so that
        // check and the insert happen under it.
        await DatabaseInvariantGuard.AcquireAsync(db, "LorveVo:Cash:SingleOpen", ct);
        if (await db.CashSessions.AnyAsync(c => c.IsActive && c.Status == "Abierta", ct))
        {
            // Rolled back explicitly here; the other early returns in this file rely on disposal
            // instead.
            await tx.RollbackAsync(ct);
            return OperationResult<int>.Fail("Ya existe una caja abierta.");
        }
        var c = new CashSession
        {
            SessionNumber = await GenerateCashNumberAsync(db, ct),
            OpeningAmount = openingAmount,
            ExpectedAmount = openingAmount,
            Status = "Abierta",
            Notes = Clean(notes),
            OpenedByUserId = userId
        };
        db.CashSessions.Add(c);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await _auditService.WriteAsync(userId, "OPEN", nameof(CashSession), c.Id.ToString(), $"{c.SessionNumber} · {openingAmount:C}", ct);
        return OperationResult<int>.Ok(c.Id);
    }

    /// <summary>
    /// Adds a manual movement to the open session and shifts its ExpectedAmount: "Entrada" adds the
    /// amount and "Salida" subtracts it. No transaction is opened because only one context save is
    /// involved.
    /// </summary>
    public async Task<OperationResult> AddCashMovementAsync(string movementType, decimal amount, string category, string? reference, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CASH.EDIT", ct);
        if (amount <= 0) return OperationResult.Fail("El monto debe ser mayor que cero.");
        // Only the exact string "Salida" counts as an outflow; anything else, including null or
        // other casing, is recorded as "Entrada".
        var type = movementType == "Salida" ? "Salida" : "Entrada";
        await using var db = _dbFactory.Create();
        var c = await db.CashSessions.FirstOrDefaultAsync(x => x.IsActive && x.Status == "Abierta", ct);
        if (c is null) return OperationResult.Fail("No existe una caja abierta.");
        var movement = new CashMovement
        {
            CashSessionId = c.Id,
            MovementType = type,
            Amount = amount,
            Category = Clean(category),
            Reference = Clean(reference),
            Notes = Clean(notes),
            CreatedByUserId = userId
        };
        db.CashMovements.Add(movement);
        c.ExpectedAmount += type == "Entrada" ? amount : -amount;
        c.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _auditService.WriteAsync(userId, "CASH_MOVEMENT", nameof(CashSession), c.Id.ToString(), $"{type} · {amount:C}", ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Closes the open session by recording the counted amount and its difference from the expected
    /// amount.
    /// </summary>
    public async Task<OperationResult> CloseCashAsync(decimal closingAmount, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "CASH.EDIT", ct);
        if (closingAmount < 0) return OperationResult.Fail("El cierre no puede ser negativo.");
        await using var db = _dbFactory.Create();
        var c = await db.CashSessions.FirstOrDefaultAsync(x => x.IsActive && x.Status == "Abierta", ct);
        if (c is null) return OperationResult.Fail("No existe una caja abierta.");
        c.ClosingAmount = closingAmount;
        // A negative difference means less cash was counted than expected. Example: expected 500,
        // counted 480 gives −20.
        c.DifferenceAmount = closingAmount - c.ExpectedAmount;
        c.ClosedAtUtc = DateTime.UtcNow;
        c.ClosedByUserId = userId;
        c.Status = "Cerrada";
        // New notes are appended on a new line; the outer Trim drops the leading newline when the
        // session had no earlier notes.
        if (!string.IsNullOrWhiteSpace(notes)) c.Notes = (c.Notes + "\n" + notes.Trim()).Trim();
        c.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await _auditService.WriteAsync(userId, "CLOSE", nameof(CashSession), c.Id.ToString(), $"{c.SessionNumber} · Esperado {c.ExpectedAmount:C} · Real {closingAmount:C}", ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Builds the dashboard figures. Today's totals use UTC midnight to the next UTC midnight, not
    /// the local day used by the search lists.
    /// </summary>
    public async Task<FinanceSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var today = DateTime.UtcNow.Date;
        var tomorrow = today.AddDays(1);
        // Read without tracking because the session is only reported, not changed.
        var cash = await db.CashSessions.AsNoTracking().FirstOrDefaultAsync(c => c.IsActive && c.Status == "Abierta", ct);
        return new FinanceSummary
        {
            InvoicedToday = await db.Invoices.Where(i => i.IsActive && i.InvoiceDateUtc >= today && i.InvoiceDateUtc < tomorrow).SumAsync(i => (decimal?)i.TotalAmount, ct) ?? 0,
            CollectedToday = await db.Payments.Where(p => p.IsActive && p.PaidAtUtc >= today && p.PaidAtUtc < tomorrow).SumAsync(p => (decimal?)p.Amount, ct) ?? 0,
            Outstanding = await db.Invoices.Where(i => i.IsActive && i.BalanceDue > 0).SumAsync(i => (decimal?)i.BalanceDue, ct) ?? 0,
            CashOpen = cash is not null,
            CashStatus = cash is null ? "Cerrada" : cash.SessionNumber + " · Abierta",
            ExpectedCash = cash?.ExpectedAmount ?? 0
        };
    }

    /// <summary>
    /// Uses Clean instead of inline trimming; the effect is the same, with blank input returning
    /// all active expenses newest first.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseListItem>> SearchExpensesAsync(string? search, CancellationToken ct = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.Expenses.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
            query = query.Where(x => x.ExpenseNumber.Contains(term) || x.Category.Contains(term) || x.Description.Contains(term) || x.Reference.Contains(term));
        var rows = await query.OrderByDescending(x => x.ExpenseDateUtc)
            .Select(x => new ExpenseListItem
            {
                Id = x.Id, ExpenseNumber = x.ExpenseNumber, ExpenseDateLocal = x.ExpenseDateUtc,
                Category = x.Category, Description = x.Description, Amount = x.Amount,
                PaymentMethod = x.PaymentMethod, Reference = x.Reference
            }).ToListAsync(ct);
        foreach (var r in rows) r.ExpenseDateLocal = DateTime.SpecifyKind(r.ExpenseDateLocal, DateTimeKind.Utc).ToLocalTime();
        return rows;
    }

    public async Task<IReadOnlyList<SupplierOption>> GetSupplierOptionsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Suppliers.AsNoTracking().Where(x => x.IsActive)
            .OrderBy(x => x.CompanyName)
            .Select(x => new SupplierOption { Id = x.Id, Display = x.CompanyName + (x.Code == "" ? "" : " · " + x.Code) })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Lists payables with open ones first, ordered by nearest due date. Overdue status is computed
    /// at read time.
    /// </summary>
    public async Task<IReadOnlyList<PayableListItem>> SearchPayablesAsync(string? search, CancellationToken ct = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var now = DateTime.UtcNow;
        var query = db.SupplierPayables.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
            query = query.Where(x => x.PayableNumber.Contains(term) || x.Supplier.CompanyName.Contains(term)
                || x.DocumentNumber.Contains(term) || x.Status.Contains(term));
        // False sorts before true, so payables with a balance come before settled ones; within
        // each group the earliest due date comes first.
        var rows = await query.OrderBy(x => x.BalanceDue <= 0).ThenBy(x => x.DueAtUtc)
            .Select(x => new PayableListItem
            {
                Id = x.Id, PayableNumber = x.PayableNumber, SupplierName = x.Supplier.CompanyName,
                DocumentNumber = x.DocumentNumber, IssuedAtLocal = x.IssuedAtUtc, DueAtLocal = x.DueAtUtc,
                OriginalAmount = x.OriginalAmount, PaidAmount = x.PaidAmount, BalanceDue = x.BalanceDue,
                Status = x.BalanceDue > 0 && x.DueAtUtc < now ? "Vencida" : x.Status,
                IsOverdue = x.BalanceDue > 0 && x.DueAtUtc < now
            }).ToListAsync(ct);
        foreach (var r in rows)
        {
            r.IssuedAtLocal = DateTime.SpecifyKind(r.IssuedAtLocal, DateTimeKind.Utc).ToLocalTime();
            r.DueAtLocal = DateTime.SpecifyKind(r.DueAtLocal, DateTimeKind.Utc).ToLocalTime();
        }
        return rows;
    }

    public async Task<IReadOnlyList<SupplierPaymentListItem>> SearchSupplierPaymentsAsync(string? search, CancellationToken ct = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.SupplierPayments.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
            query = query.Where(x => x.PaymentNumber.Contains(term) || x.SupplierPayable.PayableNumber.Contains(term)
                || x.SupplierPayable.Supplier.CompanyName.Contains(term) || x.Reference.Contains(term));
        var rows = await query.OrderByDescending(x => x.PaidAtUtc)
            .Select(x => new SupplierPaymentListItem
            {
                Id = x.Id, PaymentNumber = x.PaymentNumber, PaidAtLocal = x.PaidAtUtc,
                PayableNumber = x.SupplierPayable.PayableNumber, SupplierName = x.SupplierPayable.Supplier.CompanyName,
                Amount = x.Amount, Method = x.Method, Reference = x.Reference
            }).ToListAsync(ct);
        foreach (var r in rows) r.PaidAtLocal = DateTime.SpecifyKind(r.PaidAtLocal, DateTimeKind.Utc).ToLocalTime();
        return rows;
    }

    /// <summary>
    /// Records an expense. A cash expense also writes a "Salida" movement on the open session and
    /// lowers its ExpectedAmount, and the transaction commits all three changes together.
    /// </summary>
    public async Task<OperationResult<int>> CreateExpenseAsync(DateTime expenseDateLocal, string category, string description,
        decimal amount, string method, string? reference, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "EXPENSES.EDIT", ct);
        if (amount <= 0) return OperationResult<int>.Fail("El gasto debe ser mayor que cero.");
        var cat = Clean(category);
        var desc = Clean(description);
        // Category and description are checked after cleaning, so whitespace-only input is
        // rejected like empty input.
        if (cat.Length == 0) return OperationResult<int>.Fail("Seleccione una categoría.");
        if (desc.Length == 0) return OperationResult<int>.Fail("La descripción es obligatoria.");

        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var m = NormalizeMethod(method);
        CashSession? cash = null;
        if (m == "Efectivo")
        {
            cash = await db.CashSessions.FirstOrDefaultAsync(x => x.IsActive && x.Status == "Abierta", ct);
            if (cash is null) return OperationResult<int>.Fail("Debe abrir la caja antes de registrar un gasto en efectivo.");
        }

        var expense = new Expense
        {
            ExpenseNumber = await GenerateExpenseNumberAsync(db, ct),
            ExpenseDateUtc = expenseDateLocal.ToUniversalTime(),
            Category = cat,
            Description = desc,
            Amount = amount,
            PaymentMethod = m,
            Reference = Clean(reference),
            Notes = Clean(notes),
            CashSessionId = cash?.Id,
            CreatedByUserId = userId
        };
        db.Expenses.Add(expense);

        if (cash is not null)
        {
            db.CashMovements.Add(new CashMovement
            {
                CashSessionId = cash.Id,
                OccurredAtUtc = DateTime.UtcNow,
                MovementType = "Salida",
                Amount = amount,
                Category = "Gasto: " + cat,
                Reference = expense.ExpenseNumber,
                Notes = desc,
                CreatedByUserId = userId
            });
            cash.ExpectedAmount -= amount;
            cash.UpdatedAtUtc = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await _auditService.WriteAsync(userId, "CREATE", nameof(Expense), expense.Id.ToString(),
            $"{expense.ExpenseNumber} · {cat} · {amount:C}", ct);
        return OperationResult<int>.Ok(expense.Id);
    }

    /// <summary>
    /// Creates a supplier payable with its full amount open. It uses no transaction, because only
    /// the payable row is inserted.
    /// </summary>
    public async Task<OperationResult<int>> CreatePayableAsync(int supplierId, string? documentNumber, DateTime issuedLocal,
        DateTime dueLocal, decimal amount, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYABLES.EDIT", ct);
        if (supplierId <= 0) return OperationResult<int>.Fail("Seleccione un proveedor.");
        if (amount <= 0) return OperationResult<int>.Fail("El monto debe ser mayor que cero.");
        // Only the calendar dates are compared, so a due date on the same day as the document is
        // allowed whatever the times are.
        if (dueLocal.Date < issuedLocal.Date) return OperationResult<int>.Fail("El vencimiento no puede ser anterior a la fecha del documento.");

        await using var db = _dbFactory.Create();
        // The supplier must exist and be active; inactive suppliers are refused like missing ones.
        if (!await db.Suppliers.AnyAsync(x => x.Id == supplierId && x.IsActive, ct))
            return OperationResult<int>.Fail("Proveedor no disponible.");

        var payable = new SupplierPayable
        {
            PayableNumber = await GeneratePayableNumberAsync(db, ct),
            SupplierId = supplierId,
            DocumentNumber = Clean(documentNumber),
            IssuedAtUtc = issuedLocal.ToUniversalTime(),
            DueAtUtc = dueLocal.ToUniversalTime(),
            OriginalAmount = amount,
            PaidAmount = 0,
            BalanceDue = amount,
            Status = "Pendiente",
            Notes = Clean(notes),
            CreatedByUserId = userId
        };
        db.SupplierPayables.Add(payable);
        await db.SaveChangesAsync(ct);
        await _auditService.WriteAsync(userId, "CREATE", nameof(SupplierPayable), payable.Id.ToString(),
            $"{payable.PayableNumber} · {amount:C}", ct);
        return OperationResult<int>.Ok(payable.Id);
    }

    /// <summary>
    /// Applies a payment to a supplier payable. A cash payment also writes a "Salida" movement and
    /// lowers the open session's ExpectedAmount within the same transaction.
    /// </summary>
    public async Task<OperationResult> RegisterSupplierPaymentAsync(int payableId, decimal amount, string method,
        string? reference, string? notes, int userId, CancellationToken ct = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PAYABLES.EDIT", ct);
        if (amount <= 0) return OperationResult.Fail("El pago debe ser mayor que cero.");

        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The supplier is loaded because the cash movement notes use its company name.
        var payable = await db.SupplierPayables.Include(x => x.Supplier)
            .FirstOrDefaultAsync(x => x.Id == payableId && x.IsActive, ct);
        if (payable is null) return OperationResult.Fail("Cuenta por pagar no encontrada.");
        if (payable.BalanceDue <= 0) return OperationResult.Fail("La cuenta ya está pagada.");
        if (amount > payable.BalanceDue) return OperationResult.Fail("El pago no puede superar el balance pendiente.");

        var m = NormalizeMethod(method);
        CashSession? cash = null;
        if (m == "Efectivo")
        {
            cash = await db.CashSessions.FirstOrDefaultAsync(x => x.IsActive && x.Status == "Abierta", ct);
            if (cash is null) return OperationResult.Fail("Debe abrir la caja antes de pagar en efectivo.");
        }

        var payment = new SupplierPayment
        {
            PaymentNumber = await GenerateSupplierPaymentNumberAsync(db, ct),
            SupplierPayableId = payable.Id,
            Amount = amount,
            Method = m,
            Reference = Clean(reference),
            Notes = Clean(notes),
            CashSessionId = cash?.Id,
            PaidByUserId = userId
        };
        db.SupplierPayments.Add(payment);
        payable.PaidAmount += amount;
        // Example: original 1000, already paid 400, payment 600 gives PaidAmount 1000 and
        // BalanceDue 0.
        payable.BalanceDue = Math.Max(0, payable.OriginalAmount - payable.PaidAmount);
        // With a balance left, the status is "Vencida" if the due date has passed, otherwise
        // "Parcial".
        payable.Status = payable.BalanceDue == 0 ? "Pagada"
            : payable.DueAtUtc < DateTime.UtcNow ? "Vencida" : "Parcial";
        payable.UpdatedAtUtc = DateTime.UtcNow;

        if (cash is not null)
        {
            db.CashMovements.Add(new CashMovement
            {
                CashSessionId = cash.Id,
                MovementType = "Salida",
                Amount = amount,
                Category = "Pago a proveedor",
                Reference = payment.PaymentNumber,
                Notes = payable.Supplier.CompanyName + " · " + payable.PayableNumber,
                CreatedByUserId = userId
            });
            cash.ExpectedAmount -= amount;
            cash.UpdatedAtUtc = DateTime.UtcNow;
        }

        // A concurrency conflict reported on save becomes a failure result, and the transaction is
        // disposed uncommitted, so the payment, the balance change and any cash movement are all
        // discarded.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { return OperationResult.Fail("La cuenta por pagar recibió otro pago al mismo tiempo. Recárguela e intente de nuevo."); }
        await tx.CommitAsync(ct);
        await _auditService.WriteAsync(userId, "PAYMENT", nameof(SupplierPayable), payable.Id.ToString(),
            $"{payment.PaymentNumber} · {amount:C} · {m}", ct);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Totals income, expenses and supplier payments over a range of local days; open and overdue
    /// payables are current totals and ignore the range.
    /// </summary>
    public async Task<ProfitabilitySummary> GetProfitabilityAsync(DateTime fromLocal, DateTime toLocal, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // The start is local midnight of fromLocal, converted to UTC.
        var from = fromLocal.Date.ToUniversalTime();
        // The end is local midnight of the day after toLocal, used as an exclusive bound. Example:
        // from the 1st to the 3rd covers the 1st at 00:00 up to, but not including, the 4th at
        // 00:00 local.
        var to = toLocal.Date.AddDays(1).ToUniversalTime();
        var now = DateTime.UtcNow;
        return new ProfitabilitySummary
        {
            CollectedIncome = await db.Payments.Where(x => x.IsActive && x.PaidAtUtc >= from && x.PaidAtUtc < to)
                .SumAsync(x => (decimal?)x.Amount, ct) ?? 0,
            OperatingExpenses = await db.Expenses.Where(x => x.IsActive && x.ExpenseDateUtc >= from && x.ExpenseDateUtc < to)
                .SumAsync(x => (decimal?)x.Amount, ct) ?? 0,
            SupplierPayments = await db.SupplierPayments.Where(x => x.IsActive && x.PaidAtUtc >= from && x.PaidAtUtc < to)
                .SumAsync(x => (decimal?)x.Amount, ct) ?? 0,
            OpenPayables = await db.SupplierPayables.Where(x => x.IsActive && x.BalanceDue > 0)
                .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0,
            OverduePayables = await db.SupplierPayables.Where(x => x.IsActive && x.BalanceDue > 0 && x.DueAtUtc < now)
                .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0
        };
    }

    /// <summary>
    /// Each document type passes its own prefix together with the caller's context, so the number
    /// is generated inside that context and inside its transaction when one is open.
    /// </summary>
    private static Task<string> GenerateExpenseNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "GAS", ct);

    private static Task<string> GeneratePayableNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "CXP", ct);

    private static Task<string> GenerateSupplierPaymentNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "PRV", ct);

    /// <summary>
    /// Matching is exact and case-sensitive against six accepted methods. Example: "Tarjeta" is
    /// kept, while "tarjeta", null or " " become "Efectivo".
    /// </summary>
    private static string NormalizeMethod(string? v)
    {
        var m = Clean(v);
        return m is "Efectivo" or "Tarjeta" or "ACH" or "Transferencia" or "Cheque" or "Otro" ? m : "Efectivo";
    }

    /// <summary>
    /// Null or whitespace-only input becomes an empty string, so values stored through it are never
    /// null.
    /// </summary>
    private static string Clean(string? v) => string.IsNullOrWhiteSpace(v) ? string.Empty : v.Trim();

    private static Task<string> GenerateInvoiceNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "FAC", ct);

    private static Task<string> GeneratePaymentNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "PAG", ct);

    private static Task<string> GenerateCashNumberAsync(LorveVoDbContext db, CancellationToken ct) =>
        DocumentNumberGenerator.NextAsync(db, "CAJ", ct);
}
