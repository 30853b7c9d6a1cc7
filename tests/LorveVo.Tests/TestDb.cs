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
