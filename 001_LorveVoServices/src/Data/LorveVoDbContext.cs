/*
 * Defines the EF Core model behind the services. It declares one set per entity, then keys, unique
 * indexes, concurrency columns and three explicit user relationships, then two passes over the
 * model that give every decimal precision 18 and scale 2 and make every foreign key Restrict.
 * Services open it through DbContextFactory. The unique indexes and concurrency tokens set here
 * are what make a duplicate number or a conflicting edit fail at SaveChangesAsync.
 */
using LorveVo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Data;

/// <summary>
/// The program's EF Core model. It stays provider-neutral: the SQL Server types and defaults live in
/// database/LorveVo_Fase37.sql, which creates the same tables.
/// </summary>
public class LorveVoDbContext : DbContext
{
    /// <summary>
    /// Takes the typed options that DbContextFactory holds, so every context it creates shares the
    /// same provider and connection string.
    /// </summary>
    public LorveVoDbContext(DbContextOptions<LorveVoDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property returns the context's set for its entity type. A public DbSet property is also
    /// how EF Core finds the type when it builds the model.
    /// </summary>
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CrmCampaign> CrmCampaigns => Set<CrmCampaign>();
    public DbSet<CustomerContactLog> CustomerContactLogs => Set<CustomerContactLog>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DocumentRecord> DocumentRecords => Set<DocumentRecord>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<InspectionItem> InspectionItems => Set<InspectionItem>();
    public DbSet<InspectionPhoto> InspectionPhotos => Set<InspectionPhoto>();
    public DbSet<InventoryItem> InventoryItems => Set<InventoryItem>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<MaintenancePlanItem> MaintenancePlanItems => Set<MaintenancePlanItem>();
    public DbSet<MaintenancePlan> MaintenancePlans => Set<MaintenancePlan>();
    public DbSet<MaintenanceRecord> MaintenanceRecords => Set<MaintenanceRecord>();
    public DbSet<MaintenanceReminder> MaintenanceReminders => Set<MaintenanceReminder>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<PurchaseOrderItem> PurchaseOrderItems => Set<PurchaseOrderItem>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<QualityControlInspection> QualityControlInspections => Set<QualityControlInspection>();
    public DbSet<QuoteItem> QuoteItems => Set<QuoteItem>();
    public DbSet<Quote> Quotes => Set<Quote>();
    public DbSet<ReceptionPhoto> ReceptionPhotos => Set<ReceptionPhoto>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<ServiceAuthorization> ServiceAuthorizations => Set<ServiceAuthorization>();
    public DbSet<ServiceBay> ServiceBays => Set<ServiceBay>();
    public DbSet<ServiceCatalogItem> ServiceCatalogItems => Set<ServiceCatalogItem>();
    public DbSet<ServiceFollowUp> ServiceFollowUps => Set<ServiceFollowUp>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<SupplierPayable> SupplierPayables => Set<SupplierPayable>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SystemNotification> SystemNotifications => Set<SystemNotification>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
    public DbSet<TechnicianAttendance> TechnicianAttendances => Set<TechnicianAttendance>();
    public DbSet<TechnicianPayrollEntry> TechnicianPayrollEntries => Set<TechnicianPayrollEntry>();
    public DbSet<TechnicianPayrollPeriod> TechnicianPayrollPeriods => Set<TechnicianPayrollPeriod>();
    public DbSet<Technician> Technicians => Set<Technician>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<User> Users => Set<User>();
    public DbSet<VehicleCustodyRecord> VehicleCustodyRecords => Set<VehicleCustodyRecord>();
    public DbSet<VehicleDelivery> VehicleDeliveries => Set<VehicleDelivery>();
    public DbSet<VehicleDiagnosticCode> VehicleDiagnosticCodes => Set<VehicleDiagnosticCode>();
    public DbSet<VehicleDiagnostic> VehicleDiagnostics => Set<VehicleDiagnostic>();
    public DbSet<VehicleInspection> VehicleInspections => Set<VehicleInspection>();
    public DbSet<VehicleMaintenancePlan> VehicleMaintenancePlans => Set<VehicleMaintenancePlan>();
    public DbSet<VehicleReception> VehicleReceptions => Set<VehicleReception>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<Warranty> Warranties => Set<Warranty>();
    public DbSet<WorkOrderItem> WorkOrderItems => Set<WorkOrderItem>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();

    /// <summary>
    /// By default EF Core builds the model once per context type and reuses it, so this runs once
    /// rather than for every new context.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // SystemSetting is keyed by its string Key instead of a numeric Id, capped at 100
        // characters, so each setting name exists only once.
        modelBuilder.Entity<SystemSetting>().HasKey(x => x.Key);
        modelBuilder.Entity<SystemSetting>().Property(x => x.Key).HasMaxLength(100);
        // The user-role and role-permission join tables use composite keys, so the same pair
        // cannot be stored twice.
        modelBuilder.Entity<UserRole>().HasKey(x => new { x.UserId, x.RoleId });
        modelBuilder.Entity<RolePermission>().HasKey(x => new { x.RoleId, x.PermissionId });
        // Two users cannot share a Username, nor can two roles share a Name or two permissions
        // share a Code.
        modelBuilder.Entity<User>().HasIndex(x => x.Username).IsUnique();
        modelBuilder.Entity<Role>().HasIndex(x => x.Name).IsUnique();
        modelBuilder.Entity<Permission>().HasIndex(x => x.Code).IsUnique();
        // A notification key can appear only once per target user; saving the same key for the
        // same user again fails at save time.
        modelBuilder.Entity<SystemNotification>().HasIndex(x => new { x.TargetUserId, x.NotificationKey }).IsUnique();

        // Document numbers and master-data codes are unique; the services generate them.
        modelBuilder.Entity<VehicleReception>().HasIndex(x => x.ReceptionNumber).IsUnique();
        modelBuilder.Entity<VehicleInspection>().HasIndex(x => x.InspectionNumber).IsUnique();
        modelBuilder.Entity<VehicleDiagnostic>().HasIndex(x => x.DiagnosticNumber).IsUnique();
        modelBuilder.Entity<Quote>().HasIndex(x => x.QuoteNumber).IsUnique();
        modelBuilder.Entity<WorkOrder>().HasIndex(x => x.WorkOrderNumber).IsUnique();
        modelBuilder.Entity<Invoice>().HasIndex(x => x.InvoiceNumber).IsUnique();
        modelBuilder.Entity<Payment>().HasIndex(x => x.PaymentNumber).IsUnique();
        modelBuilder.Entity<CashSession>().HasIndex(x => x.SessionNumber).IsUnique();
        modelBuilder.Entity<Expense>().HasIndex(x => x.ExpenseNumber).IsUnique();
        modelBuilder.Entity<SupplierPayable>().HasIndex(x => x.PayableNumber).IsUnique();
        modelBuilder.Entity<SupplierPayment>().HasIndex(x => x.PaymentNumber).IsUnique();
        modelBuilder.Entity<PurchaseOrder>().HasIndex(x => x.PurchaseNumber).IsUnique();
        modelBuilder.Entity<TechnicianPayrollPeriod>().HasIndex(x => x.PeriodNumber).IsUnique();
        modelBuilder.Entity<VehicleDelivery>().HasIndex(x => x.DeliveryNumber).IsUnique();
        modelBuilder.Entity<Warranty>().HasIndex(x => x.WarrantyNumber).IsUnique();
        modelBuilder.Entity<QualityControlInspection>().HasIndex(x => x.QualityControlNumber).IsUnique();
        modelBuilder.Entity<ServiceFollowUp>().HasIndex(x => x.FollowUpNumber).IsUnique();
        modelBuilder.Entity<CrmCampaign>().HasIndex(x => x.CampaignNumber).IsUnique();
        modelBuilder.Entity<ServiceAuthorization>().HasIndex(x => x.AuthorizationNumber).IsUnique();
        modelBuilder.Entity<DocumentRecord>().HasIndex(x => x.DocumentNumber).IsUnique();
        // Master data is unique by business code instead: the inventory Sku, and the Code of
        // suppliers, technicians and service bays.
        modelBuilder.Entity<InventoryItem>().HasIndex(x => x.Sku).IsUnique();
        modelBuilder.Entity<Supplier>().HasIndex(x => x.Code).IsUnique();
        modelBuilder.Entity<Technician>().HasIndex(x => x.Code).IsUnique();
        modelBuilder.Entity<ServiceBay>().HasIndex(x => x.Code).IsUnique();

        // The database changes these five RowVersion columns on every update. EF Core adds the
        // column to the WHERE clause of each UPDATE and DELETE, and when no row matches,
        // SaveChangesAsync throws DbUpdateConcurrencyException, which CustomerService.SaveAsync
        // catches.
        modelBuilder.Entity<Customer>().Property(x => x.RowVersion).IsRowVersion();
        modelBuilder.Entity<Vehicle>().Property(x => x.RowVersion).IsRowVersion();
        modelBuilder.Entity<InventoryItem>().Property(x => x.RowVersion).IsRowVersion();
        modelBuilder.Entity<Quote>().Property(x => x.RowVersion).IsRowVersion();
        modelBuilder.Entity<WorkOrder>().Property(x => x.RowVersion).IsRowVersion();
        // Paid amounts and a bay's status are compared on save, so two users paying the same bill
        // or taking the same free bay at once cannot both succeed.
        modelBuilder.Entity<Invoice>().Property(x => x.PaidAmount).IsConcurrencyToken();
        modelBuilder.Entity<SupplierPayable>().Property(x => x.PaidAmount).IsConcurrencyToken();
        modelBuilder.Entity<ServiceBay>().Property(x => x.Status).IsConcurrencyToken();

        // Calling WithMany() with no argument declares the user side without a collection
        // navigation. Each of these three lines ties a user reference to its named foreign key
        // property.
        modelBuilder.Entity<Quote>().HasOne(x => x.CreatedByUser).WithMany().HasForeignKey(x => x.CreatedByUserId);
        modelBuilder.Entity<VehicleInspection>().HasOne(x => x.InspectedByUser).WithMany().HasForeignKey(x => x.InspectedByUserId);
        modelBuilder.Entity<VehicleDiagnostic>().HasOne(x => x.DiagnosedByUser).WithMany().HasForeignKey(x => x.DiagnosedByUserId);

        // Runs after the configuration above, so it reaches every decimal and decimal? property in
        // the model at this point. Precision 18 with 2 digits after the point leaves 16 before it,
        // up to 9999999999999999.99.
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
        {
            if (property.ClrType == typeof(decimal) || property.ClrType == typeof(decimal?))
            {
                property.SetPrecision(18);
                property.SetScale(2);
            }
        }

        // Records are soft-deleted through IsActive; nothing cascades, as SQL Server refuses the
        // several cascade paths this model has.
        foreach (var foreignKey in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            foreignKey.DeleteBehavior = DeleteBehavior.Restrict;
    }
}
