using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace LorveVo.Tests;

/// <summary>
/// The SQLite stand-in for SQL Server: one in-memory database per test, created from the program's
/// own model, with an administrator (AdminId) and a user without permissions (ClerkId).
/// </summary>
public sealed class TestDb : IDisposable
{
    public const string AdminPassword = "Taller#2026Seguro";
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public DbContextFactory Factory { get; }
    public AuditService Audit { get; }
    public int AdminId { get; }
    public int ClerkId { get; }

    public TestDb()
    {
        _connection.Open();
        var options = new DbContextOptionsBuilder<LorveVoDbContext>()
            .UseSqlite(_connection)
            .ReplaceService<IModelCustomizer, SqliteRowVersionCustomizer>()
            .Options;
        Factory = new DbContextFactory(options);
        Audit = new AuditService(Factory);
        using var db = Factory.Create();
        db.Database.EnsureCreated();
        var (hash, salt, iterations) = new PasswordHasher().Hash(AdminPassword);
        var admin = new Role { Name = "Administrador" };
        var adminUser = new User { Username = "admin", DisplayName = "Admin", PasswordHash = hash, PasswordSalt = salt, PasswordIterations = iterations };
        adminUser.UserRoles.Add(new UserRole { Role = admin });
        var clerk = new User { Username = "clerk", DisplayName = "Clerk", PasswordHash = hash, PasswordSalt = salt, PasswordIterations = iterations };
        db.Users.AddRange(adminUser, clerk);
        db.SaveChanges();
        AdminId = adminUser.Id;
        ClerkId = clerk.Id;
    }

    public LorveVoDbContext Db() => Factory.Create();

    /// <summary>Stores a customer with one vehicle and returns the vehicle.</summary>
    public Vehicle AddVehicle(string plate = "ABC123", int? mileage = 50_000)
    {
        using var db = Factory.Create();
        var vehicle = new Vehicle
        {
            Customer = new Customer { FirstName = "Ana", LastName = "Pérez", Phone = "6000-0000" },
            LicensePlate = plate,
            Make = "Toyota",
            Model = "Corolla",
            Year = 2018,
            Mileage = mileage
        };
        db.Vehicles.Add(vehicle);
        db.SaveChanges();
        return vehicle;
    }

    /// <summary>
    /// Stores the chain reception → approved quote → work order for a new vehicle, with one labour
    /// line of the given amount on the quote and the work order.
    /// </summary>
    public WorkOrder AddWorkOrder(string status = "Pendiente", decimal labor = 100m, int? technicianId = null, string plate = "WO1")
    {
        var vehicle = AddVehicle(plate);
        using var db = Factory.Create();
        var reception = new VehicleReception { ReceptionNumber = "REC-" + plate, VehicleId = vehicle.Id, ReceivedAtUtc = DateTime.UtcNow, MileageIn = 50_000, Status = "Orden de trabajo", ReceivedByUserId = AdminId };
        var quote = new Quote { VehicleReception = reception, QuoteNumber = "COT-" + plate, QuoteDateUtc = DateTime.UtcNow, ValidUntilUtc = DateTime.UtcNow.AddDays(15), Status = "Aprobada", LaborSubtotal = labor, TotalAmount = labor, CreatedByUserId = AdminId };
        quote.Items.Add(new QuoteItem { ItemType = "Mano de obra", Code = "SRV-1", Description = "Servicio", Quantity = 1, UnitPrice = labor, LineTotal = labor });
        var workOrder = new WorkOrder { WorkOrderNumber = "OT-" + plate, VehicleReception = reception, Quote = quote, TechnicianId = technicianId, Status = status, Priority = "Normal", CreatedByUserId = AdminId };
        workOrder.Items.Add(new WorkOrderItem { ItemType = "Mano de obra", Code = "SRV-1", Description = "Servicio", Quantity = 1, UnitPrice = labor, LineTotal = labor, Status = "Completado" });
        db.WorkOrders.Add(workOrder);
        db.SaveChanges();
        return workOrder;
    }

    /// <summary>The repository root: the nearest folder above the test binaries holding LorveVo.slnx.</summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "LorveVo.slnx")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("LorveVo.slnx no encontrado.");
        return dir.FullName;
    }

    /// <summary>Stores an open cash session (opening it through FinanceService needs SQL Server's app lock).</summary>
    public CashSession AddOpenCash(decimal expected)
    {
        using var db = Factory.Create();
        var session = new CashSession { SessionNumber = "CAJ-1", OpeningAmount = expected, ExpectedAmount = expected, Status = "Abierta", OpenedByUserId = AdminId };
        db.CashSessions.Add(session);
        db.SaveChanges();
        return session;
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>SQLite has no rowversion type: a random default fills the concurrency tokens.</summary>
    private sealed class SqliteRowVersionCustomizer(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                         .Where(p => p.IsConcurrencyToken && p.ClrType == typeof(byte[])))
                property.SetDefaultValueSql("randomblob(8)");
        }
    }
}
