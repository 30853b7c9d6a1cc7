/*
 * Tests FinanceService and PayrollService against stored rows. Finance covers invoice and payment
 * listings, billable work orders, the day's summary, cash movements and closing, profitability
 * over a date range, and supplier payables. Payroll covers the preview and the draft, approve and
 * pay lifecycle of a period. AddInvoice and AddTechnicianWithCompletedWork seed the shared
 * starting data, and t.AddOpenCash opens a cash session. Several tests call a cash-dependent
 * operation both before and after opening the session, so the order of calls inside them is part
 * of what is checked.
 */
using LorveVo.Core.Entities;
using LorveVo.Services;

namespace LorveVo.Tests;

public class FinanceTests
{
    /// <summary>Stores an invoice of 250 with a card payment of 100 for a new work order.</summary>
    private static Invoice AddInvoice(TestDb t, string plate = "WO1")
    {
        var workOrder = t.AddWorkOrder("Completada", 250m, plate: plate);
        using var db = t.Db();
        // The stored figures agree with each other: a total of 250 minus 100 paid leaves 150 due,
        // with status "Parcial".
        var invoice = new Invoice { WorkOrderId = workOrder.Id, InvoiceNumber = "FAC-" + plate, InvoiceDateUtc = DateTime.UtcNow, Subtotal = 250, TotalAmount = 250, PaidAmount = 100, BalanceDue = 150, Status = "Parcial", CreatedByUserId = t.AdminId };
        db.Invoices.Add(invoice);
        // The payment references the invoice object rather than an id, so EF Core fills in the
        // foreign key when both rows are saved together.
        db.Payments.Add(new Payment { Invoice = invoice, PaymentNumber = "PAG-" + plate, Amount = 100, Method = "Tarjeta", PaidAtUtc = DateTime.UtcNow, ReceivedByUserId = t.AdminId });
        db.SaveChanges();
        return invoice;
    }

    [Fact]
    public async Task Invoices_payments_and_the_day_are_listed_and_payments_are_checked()
    {
        using var t = new TestDb();
        var finance = new FinanceService(t.Factory, t.Audit);
        var invoice = AddInvoice(t);
        // A second completed order with no invoice; only this order should be listed as billable.
        var billable = t.AddWorkOrder("Completada", plate: "WO2");

        Assert.Equal(150m, Assert.Single(await finance.SearchInvoicesAsync("FAC")).BalanceDue);
        Assert.Single(await finance.SearchPaymentsAsync(""));
        Assert.Equal(billable.Id, Assert.Single(await finance.GetBillableWorkOrdersAsync()).Id);
        var summary = await finance.GetSummaryAsync();
        // Today's figures are 250 invoiced, 100 collected by card and 150 outstanding. The cash
        // status is "Cerrada" because no session has been opened.
        Assert.Equal((250m, 100m, 150m, "Cerrada"), (summary.InvoicedToday, summary.CollectedToday, summary.Outstanding, summary.CashStatus));
        // 151 is one more than the 150 balance, so the payment is refused.
        Assert.Contains("balance", (await finance.RegisterPaymentAsync(invoice.Id, 151m, "Tarjeta", "", "", t.AdminId)).Error);
        // 50 fits within the balance, but a cash payment is refused while no cash session is open.
        Assert.Contains("abrir la caja", (await finance.RegisterPaymentAsync(invoice.Id, 50m, "Efectivo", "", "", t.AdminId)).Error);
    }

    [Fact]
    public async Task Cash_movements_and_closing_work_on_the_open_session()
    {
        using var t = new TestDb();
        var finance = new FinanceService(t.Factory, t.Audit);
        // A movement attempted before any session exists fails.
        Assert.Contains("abierta", (await finance.AddCashMovementAsync("Entrada", 10m, "Cambio", null, null, t.AdminId)).Error);
        var session = t.AddOpenCash(100m);

        Assert.True((await finance.AddCashMovementAsync("Entrada", 50m, "Cambio", null, null, t.AdminId)).Success);
        Assert.True((await finance.AddCashMovementAsync("Salida", 30m, "Compras", "R-1", null, t.AdminId)).Success);
        // Expected cash is 100 opening + 50 in − 30 out = 120.
        Assert.Equal(120m, (await finance.GetSummaryAsync()).ExpectedCash);
        Assert.True((await finance.CloseCashAsync(115m, "Cierre", t.AdminId)).Success);

        using var db = t.Db();
        var closed = db.CashSessions.Single();
        // Counting 115 against an expected 120 gives a difference of 115 − 120 = −5, the counted
        // amount minus the expected one.
        Assert.Equal(("Cerrada", 120m, 115m, -5m), (closed.Status, closed.ExpectedAmount, closed.ClosingAmount, closed.DifferenceAmount));
        // Both movements belong to the session that was opened, and they are listed in the order
        // they were written.
        Assert.Equal(["Entrada", "Salida"], db.CashMovements.Where(x => x.CashSessionId == session.Id).OrderBy(x => x.Id).Select(x => x.MovementType).ToList());
        // The only session is now closed, so a second closing finds no open session.
        Assert.Contains("abierta", (await finance.CloseCashAsync(115m, null, t.AdminId)).Error);
        Assert.Contains("negativo", (await finance.OpenCashAsync(-1m, null, t.AdminId)).Error);
    }

    [Fact]
    public async Task Profitability_and_payables_come_from_stored_rows()
    {
        using var t = new TestDb();
        var finance = new FinanceService(t.Factory, t.Audit);
        AddInvoice(t);
        using (var db = t.Db())
        {
            var supplier = new Supplier { Code = "PRV-000001", CompanyName = "Repuestos SA" };
            // CXP-1 was due yesterday and has 500 − 200 = 300 left. CXP-2 is due in a week and has
            // 100 left.
            var overdue = new SupplierPayable { Supplier = supplier, PayableNumber = "CXP-1", IssuedAtUtc = DateTime.UtcNow.AddDays(-30), DueAtUtc = DateTime.UtcNow.AddDays(-1), OriginalAmount = 500, PaidAmount = 200, BalanceDue = 300, Status = "Parcial" };
            db.SupplierPayables.AddRange(overdue, new SupplierPayable { Supplier = supplier, PayableNumber = "CXP-2", IssuedAtUtc = DateTime.UtcNow, DueAtUtc = DateTime.UtcNow.AddDays(7), OriginalAmount = 100, BalanceDue = 100, Status = "Pendiente" });
            db.SupplierPayments.Add(new SupplierPayment { SupplierPayable = overdue, PaymentNumber = "PRV-1", Amount = 200, Method = "ACH" });
            // Only the 80 expense falls on today; the 40 expense is ten days back and lies outside
            // the range queried below.
            db.Expenses.AddRange(
                new Expense { ExpenseNumber = "GAS-1", ExpenseDateUtc = DateTime.UtcNow, Category = "Servicios", Description = "Luz", Amount = 80 },
                new Expense { ExpenseNumber = "GAS-2", ExpenseDateUtc = DateTime.UtcNow.AddDays(-10), Category = "Servicios", Description = "Agua", Amount = 40 });
            db.SaveChanges();
        }

        var p = await finance.GetProfitabilityAsync(DateTime.Today, DateTime.Today);

        // For today only: 100 collected from the AddInvoice payment, 80 in expenses and 200 paid
        // to the supplier, so the net is 100 − 80 − 200 = −180.
        Assert.Equal((100m, 80m, 200m, -180m), (p.CollectedIncome, p.OperatingExpenses, p.SupplierPayments, p.NetCashResult));
        // Open balances are 300 + 100 = 400, and only CXP-1's 300 is overdue.
        Assert.Equal((400m, 300m), (p.OpenPayables, p.OverduePayables));
        var first = (await finance.SearchPayablesAsync("Repuestos"))[0];
        // CXP-1 is stored as "Parcial" but listed as "Vencida" with IsOverdue set, since its due
        // date was yesterday. Searching by the supplier's name returns it first.
        Assert.Equal(("CXP-1", "Vencida", true), (first.PayableNumber, first.Status, first.IsOverdue));
        // A due date earlier than the issue date is refused.
        var backwards = await finance.CreatePayableAsync(1, "F-1", DateTime.Today, DateTime.Today.AddDays(-1), 10m, null, t.AdminId);
        Assert.Contains("vencimiento", backwards.Error);
    }

    /// <summary>
    /// A technician at 20/h and 10 % with one completed order: labour 1 h · 100 and 2 h · 150 count,
    /// a part and a line not done do not.
    /// </summary>
    private static Technician AddTechnicianWithCompletedWork(TestDb t)
    {
        var technician = new Technician { Code = "TEC-1", FullName = "Luis Mora", HourlyRate = 20m, CommissionPercent = 10m };
        // Saved first so that its Id exists before the work order is created.
        using (var db = t.Db()) { db.Technicians.Add(technician); db.SaveChanges(); }
        var workOrder = t.AddWorkOrder("Completada", 100m, technician.Id);
        using (var db = t.Db())
        {
            var stored = db.WorkOrders.Single(x => x.Id == workOrder.Id);
            // The completion time is now, which falls inside the window the payroll tests query.
            stored.CompletedAtUtc = DateTime.UtcNow;
            db.WorkOrderItems.AddRange(
                new WorkOrderItem { WorkOrderId = stored.Id, ItemType = "Mano de obra", Quantity = 2, LineTotal = 150, Status = "Completado" },
                new WorkOrderItem { WorkOrderId = stored.Id, ItemType = "Pieza", Quantity = 1, LineTotal = 80, Status = "Completado" },
                new WorkOrderItem { WorkOrderId = stored.Id, ItemType = "Servicio", Quantity = 1, LineTotal = 50, Status = "No realizado" });
            db.SaveChanges();
        }
        return technician;
    }

    [Fact]
    public async Task Payroll_preview_counts_labour_hours_and_commission_of_completed_work()
    {
        using var t = new TestDb();
        var payroll = new PayrollService(t.Factory, t.Audit);
        AddTechnicianWithCompletedWork(t);

        var row = Assert.Single(await payroll.PreviewAsync(DateTime.Today.AddDays(-1), DateTime.Today));

        // Hours are 1 + 2 = 3 and labour sales are 100 + 150 = 250, all from the one completed
        // order.
        Assert.Equal((1, 3m, 250m), (row.CompletedWorkOrders, row.LaborHours, row.LaborSales));
        // Base pay is 3 h × 20 = 60, the commission is 10 % of 250 = 25, and the total is 60 + 25
        // = 85.
        Assert.Equal((60m, 25m, 85m), (row.BasePay, row.CommissionAmount, row.TotalPay));
        // The work was completed today, so a window from twenty to ten days back holds none, and
        // creating a period over it also fails.
        Assert.Empty(await payroll.PreviewAsync(DateTime.Today.AddDays(-20), DateTime.Today.AddDays(-10)));
        var empty = await payroll.CreatePeriodAsync(DateTime.Today.AddDays(-20), DateTime.Today.AddDays(-10), null, t.AdminId);
        Assert.Contains("No hay trabajos", empty.Error);
    }

    [Fact]
    public async Task Payroll_is_approved_before_it_is_paid_and_cash_pay_leaves_the_drawer()
    {
        using var t = new TestDb();
        var payroll = new PayrollService(t.Factory, t.Audit);
        var technician = AddTechnicianWithCompletedWork(t);
        int periodId;
        using (var db = t.Db())
        {
            // Seeded as a draft whose totals match the preview. It runs from two days before now
            // to one day after.
            var period = new TechnicianPayrollPeriod { PeriodNumber = "NOM-1", StartDateUtc = DateTime.UtcNow.AddDays(-2), EndDateUtc = DateTime.UtcNow.AddDays(1), Status = "Borrador", TotalBasePay = 60, TotalCommission = 25, TotalPay = 85, CreatedByUserId = t.AdminId };
            period.Entries.Add(new TechnicianPayrollEntry { TechnicianId = technician.Id, CompletedWorkOrders = 1, LaborHours = 3, LaborSales = 250, BasePay = 60, CommissionAmount = 25, TotalPay = 85 });
            db.TechnicianPayrollPeriods.Add(period);
            db.SaveChanges();
            periodId = period.Id;
        }

        // Paying a draft fails because the period has to be approved first.
        Assert.Contains("aprobada", (await payroll.PayAsync(periodId, "Efectivo", t.AdminId)).Error);
        Assert.True((await payroll.ApproveAsync(periodId, t.AdminId)).Success);
        // A second approval fails because the period is no longer a draft.
        Assert.Contains("borrador", (await payroll.ApproveAsync(periodId, t.AdminId)).Error);
        Assert.Equal(85m, (await payroll.GetSummaryAsync()).PendingToPay);
        // The period is approved, but paying it in cash with no open session is refused.
        Assert.Contains("abrir la caja", (await payroll.PayAsync(periodId, "Efectivo", t.AdminId)).Error);
        t.AddOpenCash(200m);
        Assert.True((await payroll.PayAsync(periodId, "Efectivo", t.AdminId)).Success);

        var listed = Assert.Single(await payroll.SearchPeriodsAsync("NOM"));
        Assert.Equal(("Pagada", "Efectivo"), (listed.Status, listed.PaymentMethod));
        Assert.Equal("Luis Mora", Assert.Single(await payroll.GetEntriesAsync(periodId)).TechnicianName);
        Assert.Equal(85m, (await payroll.GetSummaryAsync()).PaidThisMonth);
        using var check = t.Db();
        // The drawer opened with 200 and paid out 85, so 200 − 85 = 115 is expected.
        Assert.Equal(115m, check.CashSessions.Single().ExpectedAmount);
        Assert.Equal(("Salida", 85m), check.CashMovements.Select(x => ValueTuple.Create(x.MovementType, x.Amount)).Single());
        // Today lies inside the seeded period, so a new period for today overlaps it.
        Assert.Contains("solapa", (await payroll.CreatePeriodAsync(DateTime.Today, DateTime.Today, null, t.AdminId)).Error);
    }
}
