using Microsoft.EntityFrameworkCore;
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;

namespace LorveVo.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Every figure is read at call time; today's counts and sums use the half-open window [local
    /// midnight, next local midnight), so a record stamped exactly at the next midnight falls into
    /// tomorrow.
    /// </summary>
    public async Task<DashboardSummary> GetDashboardAsync(CancellationToken ct = default)
    {
        var today = DateTime.Now.Date;
        // Local midnight converted to UTC gives the start of the workshop's local day, e.g. at
        // UTC-6 the window runs from 06:00 UTC to 06:00 UTC the next day.
        var dayStartUtc = today.ToUniversalTime();
        // Each boundary is converted on its own, so a day that gains or loses an hour for daylight
        // saving still ends at the next local midnight.
        var dayEndUtc = today.AddDays(1).ToUniversalTime();

        // One context serves every query below, so each count and list is awaited in turn; the
        // context is disposed when the method returns.
        await using var db = _contextFactory.Create();

        // This only builds the query for open receptions; each count that uses it sends its own
        // query to the database.
        var receptions = db.VehicleReceptions.AsNoTracking()
            .Where(x => x.IsActive && !FinalReceptionStatuses.Contains(x.Status));

        // Shared base for open work orders, reused by the repair, parts and bay counts so they all
        // leave out the same final statuses.
        var workOrders = db.WorkOrders.AsNoTracking()
            .Where(x => x.IsActive && !FinalWorkOrderStatuses.Contains(x.Status));

        // Initializers run in written order, so the queries run one after another on the same
        // context.
        var summary = new DashboardSummary
        {
            VehiclesInShop =
                await receptions.CountAsync(ct),

            InRepair = await workOrders.CountAsync(
                x => x.Status == "En reparación" || x.Status == "Asignada",
                ct),

            WaitingApproval = await db.Quotes.AsNoTracking().CountAsync(x =>
                x.IsActive && (x.Status == "Borrador" || x.Status == "Enviada"),
                ct),

            WaitingParts = await workOrders.CountAsync(
                x => x.Status == "Esperando piezas",
                ct),

            ReadyForDelivery = await db.WorkOrders.AsNoTracking().CountAsync(
                x => x.IsActive && x.Status == "Completada",
                ct),

            // La agenda es el día en que el asesor debe asomarse al panel: se
            // incluyen las citas ya atendidas para no mostrar "0 hoy" á media
            // mañana, pero se salta las canceladas para no engañarnos.
            AppointmentsToday = await db.Appointments.AsNoTracking().CountAsync(x =>
                x.IsActive &&
                x.ScheduledAtUtc >= dayStartUtc &&
                x.ScheduledAtUtc < dayEndUtc &&
                x.Status != "Cancelada",
                ct),

            // "enReparación" se mide á nivel de puesto: una bahía distinta con
            // una OT asignada siquiera (p. ej. Esperando piezas) sigue contando
            // como ocupada. Es una cuenta deliberadamente independiente del
            // filtro de IsActive de la bahía: queremos que un puesto bloqueado
            // sigue viéndose como ocupado hasta que se libere de verdad.
            OccupiedBays = await workOrders
                .Where(x => x.ServiceBayId != null)
                .Select(x => x.ServiceBayId)
                .Distinct()
                .CountAsync(ct),

            ActiveTechnicians = await db.Technicians.AsNoTracking().CountAsync(x => x.IsActive, ct),

            LowStockItems = await db.InventoryItems.AsNoTracking().CountAsync(x =>
                x.IsActive && x.StockQuantity <= x.MinimumStock, ct),

            InvoicedToday = await db.Invoices.AsNoTracking().Where(x =>
                x.IsActive && x.InvoiceDateUtc >= dayStartUtc && x.InvoiceDateUtc < dayEndUtc)
                .SumAsync(x => (decimal?)x.TotalAmount, ct) ?? 0m,

            CollectedToday = await db.Payments.AsNoTracking().Where(x =>
                x.IsActive && x.PaidAtUtc >= dayStartUtc && x.PaidAtUtc < dayEndUtc)
                .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m,

            Outstanding = await db.Invoices.AsNoTracking()
                .Where(x => x.IsActive && x.BalanceDue > 0)
                .SumAsync(x => (decimal?)x.BalanceDue, ct) ?? 0m,

            ActiveWorkOrders = await db.WorkOrders.AsNoTracking()
                .Where(x => x.IsActive && !FinalWorkOrderStatuses.Contains(x.Status))
                .OrderByDescending(x => x.OpenedAtUtc)
                .Take(8)
                .Select(x => new DashboardWorkOrderItem(
                    x.WorkOrderNumber,
                    x.VehicleReception.Vehicle.LicensePlate,
                    x.VehicleReception.Vehicle.Make + " " + x.VehicleReception.Vehicle.Model,
                    x.VehicleReception.Vehicle.Customer.FirstName + " " + x.VehicleReception.Vehicle.Customer.LastName,
                    x.Status,
                    x.Technician != null ? x.Technician.FullName : "Sin asignar",
                    x.ServiceBay != null ? x.ServiceBay.Name : "—",
                    x.EstimatedDeliveryUtc.HasValue
                        ? x.EstimatedDeliveryUtc.Value.ToString("MM/dd HH:mm")
                        : "—"))
                .ToListAsync(ct),

            TodayAppointments = (await db.Appointments.AsNoTracking()
                .Where(x => x.IsActive
                    && x.ScheduledAtUtc >= dayStartUtc
                    && x.ScheduledAtUtc < dayEndUtc
                    && x.Status != "Cancelada")
                .OrderBy(x => x.ScheduledAtUtc)
                .Take(8)
                .Select(x => new
                {
                    x.ScheduledAtUtc,
                    Customer = x.Customer.FirstName + " " + x.Customer.LastName,
                    Vehicle = x.Vehicle != null ? x.Vehicle.Make + " " + x.Vehicle.Model : "—",
                    Plate = x.Vehicle != null ? x.Vehicle.LicensePlate : "—",
                    x.ServiceType,
                    x.Status
                })
                .ToListAsync(ct))
                .Select(x =>
                {
                    // The stored value is treated as UTC before converting; without SpecifyKind, a
                    // value with an unspecified kind would be converted as if it were local time
                    // and the hour would shift. This step runs in memory after ToListAsync, so the
                    // conversion and formatting use the server's time zone.
                    var local = DateTime.SpecifyKind(x.ScheduledAtUtc, DateTimeKind.Utc).ToLocalTime();
                    return new DashboardAppointmentItem(
                        local.ToString("HH:mm"),
                        x.Customer,
                        x.Vehicle,
                        x.Plate,
                        x.ServiceType,
                        x.Status);
                })
                .ToList(),

            InventoryAlerts = await db.InventoryItems.AsNoTracking()
                .Where(x => x.IsActive && x.StockQuantity <= x.MinimumStock)
                .OrderBy(x => x.StockQuantity - x.MinimumStock)
                .Take(8)
                .Select(x => new DashboardInventoryAlertItem(
                    x.Sku,
                    x.Name,
                    x.StockQuantity,
                    x.MinimumStock,
                    x.StockQuantity <= 0 ? "Agotado" : "Bajo"))
                .ToListAsync(ct)
        };

        // Empty tables give zeros and empty lists, because the sums fall back to 0m when there are
        // no rows.
        return summary;
    }
}
