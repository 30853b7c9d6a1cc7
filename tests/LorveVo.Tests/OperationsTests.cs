/*
 * Exercises the workshop's operational services against a test database. Each test builds a
 * service from the TestDb factory and audit log, then checks both the returned error messages and
 * the state that was stored. Where a service's own creation path needs SQL Server numbering, the
 * test inserts rows directly through a context instead. The two helpers insert a vehicle reception
 * or a technician and return it for later lookups. Expected errors are matched by Spanish
 * substrings of Error, so changing a service's wording breaks these assertions.
 */
using System.Security.Cryptography;
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Tests;

public class OperationsTests
{
    /// <summary>
    /// Creates a vehicle with the given plate and a received reception for it, attributed to the
    /// admin user. The reception number is built from the plate, so distinct plates keep the
    /// numbers distinct. The context is disposed on return, and callers only read the Id and
    /// VehicleId of the returned entity.
    /// </summary>
    private static VehicleReception AddReception(TestDb t, string plate = "REC1")
    {
        var vehicle = t.AddVehicle(plate);
        using var db = t.Db();
        var reception = new VehicleReception { ReceptionNumber = "REC-" + plate, VehicleId = vehicle.Id, ReceivedAtUtc = DateTime.UtcNow, MileageIn = 50_000, Status = "Recibido", CustomerConcern = "Ruido al frenar", ReceivedByUserId = t.AdminId };
        db.VehicleReceptions.Add(reception);
        db.SaveChanges();
        return reception;
    }

    /// <summary>
    /// Inserts a technician whose code is built from the name and returns the generated Id. The
    /// default name is the one the attendance search for "Luis" later matches.
    /// </summary>
    private static int AddTechnician(TestDb t, string name = "Luis Gómez")
    {
        using var db = t.Db();
        var technician = new Technician { Code = "TEC-" + name, FullName = name };
        db.Technicians.Add(technician);
        db.SaveChanges();
        return technician.Id;
    }

    [Fact]
    public async Task Customer_saved_is_found_edited_and_deactivated()
    {
        using var t = new TestDb();
        var service = new CustomerService(t.Factory, t.Audit);

        // A whitespace-only first name counts as missing, so the save fails before anything is
        // stored.
        Assert.Contains("obligatorios", (await service.SaveAsync(new Customer { FirstName = " ", LastName = "López" }, t.AdminId)).Error);
        // Padding is trimmed and a blank phone is stored as null, as the "Marta López" name and
        // the null Phone checks below show.
        var saved = await service.SaveAsync(new Customer { FirstName = " Marta ", LastName = "López", Phone = " ", Email = "marta@correo.com" }, t.AdminId);
        Assert.True(saved.Success, saved.Error);

        // Searching by last name must find exactly this one row, and its display name joins the
        // trimmed first and last names.
        var found = Assert.Single(await service.SearchAsync("López"));
        Assert.Equal("Marta López", found.Name);
        var customer = (await service.GetAsync(found.Id))!;
        Assert.Null(customer.Phone);
        customer.Phone = "6111-2222";
        Assert.True((await service.SaveAsync(customer, t.AdminId)).Success);
        // Deactivation does not hide the customer from search: the phone search that follows still
        // returns it, now with IsActive false.
        Assert.True((await service.SetActiveAsync(found.Id, false, t.AdminId)).Success);

        var after = Assert.Single(await service.SearchAsync("6111"));
        Assert.False(after.IsActive);
    }

    [Fact]
    public async Task Diagnostic_is_edited_with_codes_and_listed()
    {
        using var t = new TestDb();
        var service = new DiagnosticService(t.Factory, t.Audit);
        var reception = AddReception(t);
        // A new reception that has no diagnostic yet is the only option offered for diagnosis.
        Assert.Equal(reception.Id, Assert.Single(await service.GetReceptionOptionsAsync()).Id);
        // Creation needs SQL Server numbering; what runs before it refuses an unknown reception.
        Assert.False((await service.CreateFromReceptionAsync(999, t.AdminId)).Success);
        int id;
        using (var db = t.Db())
        {
            var seeded = new VehicleDiagnostic { VehicleReceptionId = reception.Id, DiagnosticNumber = "DIA-1", StartedAtUtc = DateTime.UtcNow, Status = "En proceso", Severity = "Normal", DiagnosedByUserId = t.AdminId };
            db.VehicleDiagnostics.Add(seeded);
            db.SaveChanges();
            id = seeded.Id;
        }

        var diagnostic = (await service.GetAsync(id))!;
        diagnostic.Status = "Completado";
        // An unknown severity is not refused. Reloading shows it was replaced by "Normal", and the
        // diagnosis text was trimmed.
        diagnostic.Severity = "Desconocida";
        diagnostic.TechnicalDiagnosis = " Pastillas gastadas ";
        Assert.True((await service.SaveAsync(diagnostic, t.AdminId)).Success);
        // A blank code is refused with a message that names the code.
        Assert.Contains("código", (await service.AddCodeAsync(id, " ", "", "", null, t.AdminId)).Error);
        // Codes are trimmed and uppercased on save, so " p0301 " is reloaded as "P0301" with the
        // status it was given.
        Assert.True((await service.AddCodeAsync(id, " p0301 ", "Falla cilindro 1", "Motor", "Resuelto", t.AdminId)).Success);

        var reloaded = (await service.GetAsync(id))!;
        Assert.Equal(("Completado", "Normal", "Pastillas gastadas"), (reloaded.Status, reloaded.Severity, reloaded.TechnicalDiagnosis));
        var code = Assert.Single(reloaded.Codes);
        Assert.Equal(("P0301", "Resuelto"), (code.Code, code.Status));
        // Searching "REC1" returns the single diagnostic with a code count of 1.
        Assert.Equal(1, Assert.Single(await service.SearchAsync("REC1")).CodeCount);
    }

    [Fact]
    public async Task Attendance_clock_rules_manual_records_and_totals()
    {
        using var t = new TestDb();
        var service = new AttendanceService(t.Factory, t.Audit);
        var technicianId = AddTechnician(t);

        // The first clock-in opens a shift, and a second clock-in is refused while that shift is
        // open.
        Assert.True((await service.ClockInAsync(technicianId, t.AdminId)).Success);
        Assert.Contains("jornada abierta", (await service.ClockInAsync(technicianId, t.AdminId)).Error);
        // The open shift appears both in the technician status list and as one present technician
        // in today's summary.
        Assert.NotNull(Assert.Single(await service.GetTechnicianStatusAsync()).OpenAttendanceId);
        Assert.Equal(1, (await service.GetSummaryAsync(DateTime.Today, DateTime.Today)).PresentNow);
        // A second open shift can't be entered by hand either.
        Assert.Contains("jornada abierta", (await service.SaveManualAsync(0, technicianId, DateTime.Today.AddHours(-20), null, 0, null, t.AdminId)).Error);
        // A second argument of 721 is refused with an error naming the 720 limit, which leaves the
        // shift open for the next call.
        Assert.Contains("720", (await service.ClockOutAsync(technicianId, 721, null, t.AdminId)).Error);
        Assert.True((await service.ClockOutAsync(technicianId, 0, "Fin", t.AdminId)).Success);
        // Once the shift is closed, a further clock-out finds no open shift to close.
        Assert.Contains("no tiene una jornada abierta", (await service.ClockOutAsync(technicianId, 0, null, t.AdminId)).Error);

        var day = DateTime.Today.AddDays(-1);
        // A manual record whose end comes before its start is refused.
        Assert.Contains("posterior", (await service.SaveManualAsync(0, technicianId, day.AddHours(9), day.AddHours(8), 0, null, t.AdminId)).Error);
        // Worked hours subtract the 60-minute break: 8:00 to 17:00 is 9 hours, minus 1, which
        // gives the 8 asserted below.
        Assert.True((await service.SaveManualAsync(0, technicianId, day.AddHours(8), day.AddHours(17), 60, "Manual", t.AdminId)).Success);

        var records = await service.SearchAsync(day, DateTime.Today, "Luis");
        // The search finds two records by the technician's first name: today's clocked shift and
        // yesterday's manual one.
        Assert.Equal(2, records.Count);
        var manual = records.Single(x => x.Notes == "Manual");
        Assert.Equal((day, 8m), (manual.WorkDateLocal, manual.WorkedHours));
        // Productivity for yesterday alone counts only the manual shift.
        Assert.Equal(1, Assert.Single(await service.GetProductivityAsync(day, day)).Shifts);
        Assert.True((await service.DeleteAsync(manual.Id, t.AdminId)).Success);
        // After the manual record is deleted, an empty filter returns only the clocked shift.
        Assert.Single(await service.SearchAsync(day, DateTime.Today, ""));
    }

    [Fact]
    public async Task Custody_is_unique_per_vehicle_and_key_tag_and_release_records_who()
    {
        using var t = new TestDb();
        var service = new VehicleCustodyService(t.Factory, t.Audit);
        var first = AddReception(t, "CUS1");
        var second = AddReception(t, "CUS2");
        // Each vehicle option carries a reception id, and the first reception's entry supplies the
        // ids for the first custody.
        var option = (await service.GetVehicleOptionsAsync()).Single(x => x.ReceptionId == first.Id);

        // A blank zone is refused.
        Assert.Contains("zona", (await service.CreateAsync(option.VehicleId, option.ReceptionId, "L-1", " ", "", "", "", t.AdminId)).Error);
        Assert.True((await service.CreateAsync(option.VehicleId, option.ReceptionId, "L-1", "Patio A", "", "Tablero", "", t.AdminId)).Success);
        // The same vehicle cannot get a second open custody, even in a different zone.
        Assert.Contains("custodia abierta", (await service.CreateAsync(first.VehicleId, first.Id, "", "Patio B", "", "", "", t.AdminId)).Error);
        // Key tags are compared after trimming, so " L-1 " collides with the tag of the custody
        // that is already open.
        Assert.Contains("L-1", (await service.CreateAsync(second.VehicleId, second.Id, " L-1 ", "Patio B", "", "", "", t.AdminId)).Error);
        // With the first vehicle in custody, only the second vehicle is still offered.
        Assert.Single(await service.GetVehicleOptionsAsync());
        // The second vehicle can be taken into custody without a key tag.
        Assert.True((await service.CreateAsync(second.VehicleId, second.Id, "", "Patio B", "7", "", "", t.AdminId)).Success);
        Assert.Equal(new VehicleCustodySummary(2, 1, 1, 2), await service.GetSummaryAsync());

        var row = Assert.Single(await service.SearchAsync("CUS1", false));
        Assert.True((await service.UpdateLocationAsync(row.Id, "L-1", "Patio C", "3", "Tablero", "", t.AdminId)).Success);
        // Release closes the custody, and releasing it again is refused as already closed.
        Assert.True((await service.ReleaseAsync(row.Id, t.AdminId)).Success);
        Assert.Contains("cerrada", (await service.ReleaseAsync(row.Id, t.AdminId)).Error);

        // Released records are hidden unless the second search argument is true. When shown, they
        // carry a release time, and the row stores the user who released it.
        Assert.Empty(await service.SearchAsync("CUS1", false));
        Assert.NotNull(Assert.Single(await service.SearchAsync("CUS1", true)).ReleasedAtLocal);
        using var db = t.Db();
        Assert.Equal(t.AdminId, db.VehicleCustodyRecords.Single(x => x.Id == row.Id).ReleasedByUserId);
    }

    [Fact]
    public async Task Authorization_is_decided_only_with_its_code()
    {
        using var t = new TestDb();
        var service = new CustomerAuthorizationService(t.Factory, t.Audit);
        var reception = AddReception(t, "AUT1");
        int authorizationId, quoteId;
        using (var db = t.Db())
        {
            // The quote's validity ended yesterday, which keeps the authorization below expired
            // until the quote is extended.
            var quote = new Quote { VehicleReceptionId = reception.Id, QuoteNumber = "COT-1", QuoteDateUtc = DateTime.UtcNow, ValidUntilUtc = DateTime.UtcNow.AddDays(-1), Status = "Enviada", TotalAmount = 80m, CreatedByUserId = t.AdminId };
            quote.Items.Add(new QuoteItem { ItemType = "Mano de obra", Code = "SRV-1", Description = "Frenos", Quantity = 1, UnitPrice = 80m, LineTotal = 80m });
            db.Quotes.Add(quote);
            db.SaveChanges();
            // A sent quote for the reception is offered as a candidate when searching by its
            // plate.
            Assert.Equal(quote.Id, Assert.Single(await service.GetQuoteCandidatesAsync("AUT1")).QuoteId);
            // Creation needs SQL Server numbering, so the pending authorization is stored here.
            var authorization = new ServiceAuthorization { AuthorizationNumber = "AUT-1", QuoteId = quote.Id, CustomerId = db.Vehicles.Single(v => v.Id == reception.VehicleId).CustomerId, Status = "Pendiente", ExpiresAtUtc = quote.ValidUntilUtc, ApprovalCodeHash = "x", CreatedByUserId = t.AdminId };
            db.ServiceAuthorizations.Add(authorization);
            db.SaveChanges();
            (authorizationId, quoteId) = (authorization.Id, quote.Id);
        }

        // With the authorization now stored, an empty search yields no quote candidates.
        Assert.Empty(await service.GetQuoteCandidatesAsync(""));
        // A second authorization for the same quote is refused with an error naming the existing
        // AUT-1.
        Assert.Contains("AUT-1", (await service.CreateAsync(quoteId, t.AdminId)).Error);
        // An expired authorization is decided once its quote's validity is extended and its code regenerated.
        var code = (await service.RegenerateCodeAsync(authorizationId, t.AdminId)).Value.ApprovalCode;
        // While the quote is still expired, even the correct regenerated code is refused as
        // expired.
        Assert.Contains("vencida", (await service.DecideAsync(authorizationId, code, true, "Ana Pérez", "", t.AdminId)).Error);
        using (var db = t.Db())
        {
            // Extending the quote's validity is what lets the next regenerated code be decided.
            db.Quotes.Find(quoteId)!.ValidUntilUtc = DateTime.UtcNow.AddDays(15);
            db.SaveChanges();
        }
        code = (await service.RegenerateCodeAsync(authorizationId, t.AdminId)).Value.ApprovalCode;
        // Regenerated codes are exactly six decimal digits.
        Assert.Matches("^[0-9]{6}$", code);
        // The wrong code is chosen so that it always differs from the real one.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Contains("no es válido", (await service.DecideAsync(authorizationId, wrong, true, "Ana Pérez", "", t.AdminId)).Error);
        Assert.True((await service.DecideAsync(authorizationId, code, true, "Ana Pérez", "Por teléfono", t.AdminId)).Success);
        // A decision is final: a second one is refused even when the code is correct.
        Assert.Contains("ya tiene una decisión", (await service.DecideAsync(authorizationId, code, false, "Ana Pérez", "", t.AdminId)).Error);

        var item = Assert.Single(await service.SearchAsync("AUT-1"));
        // The listing masks the code and shows only its last two digits after four asterisks.
        Assert.Equal(("Aprobada", "****" + code[^2..], "Ana Pérez"), (item.Status, item.CodeHint, item.DecisionBy));
        Assert.Equal(new AuthorizationSummary(0, 0, 1, 0), await service.GetSummaryAsync());
        using var check = t.Db();
        var stored = check.ServiceAuthorizations.Include(x => x.Quote).ThenInclude(x => x.VehicleReception).Single();
        // Only the SHA-256 hash of the code's UTF-8 bytes is stored, written as uppercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code))), stored.ApprovalCodeHash);
        // Approval also updates the status of the quote and of its reception.
        Assert.Equal(("Aprobada", "Aprobado"), (stored.Quote.Status, stored.Quote.VehicleReception.Status));
    }

    [Fact]
    public async Task Documents_are_listed_opened_archived_and_uploads_validated()
    {
        using var t = new TestDb();
        var service = new DocumentService(t.Factory, t.Audit);
        var vehicle = t.AddVehicle("DOC1");
        // The vehicle list carries the owner's id, and that owner is the only customer.
        Assert.Equal(vehicle.CustomerId, Assert.Single(await service.GetVehiclesAsync()).CustomerId);
        Assert.Single(await service.GetCustomersAsync());

        // Uploading needs SQL Server numbering; what runs before it refuses missing and empty files.
        var empty = Path.GetTempFileName();
        try
        {
            // A path to a file that does not exist is refused.
            Assert.Contains("no existe", (await service.AddAsync(new DocumentCreateRequest { SourceFilePath = empty + ".none", Title = "X" }, t.AdminId)).Error);
            // An existing zero-byte temp file is refused as empty.
            Assert.Contains("vacío", (await service.AddAsync(new DocumentCreateRequest { SourceFilePath = empty, Title = "X" }, t.AdminId)).Error);
        }
        finally
        {
            File.Delete(empty);
        }

        int id;
        using (var db = t.Db())
        {
            // The relative path points at a file that is never created, so the physical-path
            // lookup below reports it as unavailable rather than not found.
            var record = new DocumentRecord { DocumentNumber = "DOC-1", Title = "Factura taller", Category = "Factura", OriginalFileName = "f.pdf", RelativePath = Path.Combine("none", Guid.NewGuid().ToString("N") + ".pdf"), SizeBytes = 2048, Sha256 = new string('a', 64), VehicleId = vehicle.Id, CreatedByUserId = t.AdminId };
            db.DocumentRecords.Add(record);
            db.SaveChanges();
            id = record.Id;
        }

        Assert.Equal("DOC1", Assert.Single(await service.SearchAsync("DOC1", "Factura")).Vehicle);
        Assert.Empty(await service.SearchAsync("", "Foto"));
        // The last summary value equals this record's 2048 bytes.
        Assert.Equal(new DocumentSummary(1, 1, 2048), await service.GetSummaryAsync());
        Assert.Contains("no está disponible", (await service.GetPhysicalPathAsync(id)).Error);
        Assert.True((await service.ArchiveAsync(id, t.AdminId)).Success);
        // Archived records drop out even of the "Todas" search, and the path lookup then treats
        // the record as not found.
        Assert.Empty(await service.SearchAsync("", "Todas"));
        Assert.Equal("Documento no encontrado.", (await service.GetPhysicalPathAsync(id)).Error);
    }

    [Fact]
    public async Task Clerk_without_permissions_is_refused_everywhere()
    {
        using var t = new TestDb();
        var clerk = t.ClerkId;
        // The ids need not exist, because each call is expected to throw
        // UnauthorizedAccessException for the clerk rather than return an error result.
        var refusals = new Func<Task>[]
        {
            () => new CustomerService(t.Factory, t.Audit).SaveAsync(new Customer { FirstName = "A", LastName = "B" }, clerk),
            () => new DiagnosticService(t.Factory, t.Audit).AddCodeAsync(1, "P0001", "", "", null, clerk),
            () => new AttendanceService(t.Factory, t.Audit).ClockInAsync(1, clerk),
            () => new VehicleCustodyService(t.Factory, t.Audit).ReleaseAsync(1, clerk),
            () => new CustomerAuthorizationService(t.Factory, t.Audit).DecideAsync(1, "123456", true, "Ana", "", clerk),
            () => new DocumentService(t.Factory, t.Audit).ArchiveAsync(1, clerk)
        };
        foreach (var call in refusals)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(call);
    }
}
