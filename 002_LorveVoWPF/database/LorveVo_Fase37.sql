-- LorveVo / WELNETIX Solution: SQL Server schema 37.1.
-- Generated from the EF model (LorveVoDbContext). Safe to run again: every object is created only
-- when it is missing, and the seeds insert only what is missing.
SET ANSI_NULLS ON;
SET QUOTED_IDENTIFIER ON;
GO

IF OBJECT_ID(N'dbo.AuditLogs', N'U') IS NULL
CREATE TABLE [AuditLogs] (
    [Id] int NOT NULL IDENTITY,
    [UserId] int NULL,
    [Action] nvarchar(max) NOT NULL,
    [EntityName] nvarchar(max) NOT NULL,
    [EntityId] nvarchar(max) NULL,
    [Details] nvarchar(max) NULL,
    [MachineName] nvarchar(max) NOT NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_AuditLogs] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.CashMovements', N'U') IS NULL
CREATE TABLE [CashMovements] (
    [Id] int NOT NULL IDENTITY,
    [CashSessionId] int NOT NULL,
    [MovementType] nvarchar(max) NOT NULL,
    [Amount] decimal(18,2) NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [Reference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [OccurredAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [CreatedByUserId] int NOT NULL,
    CONSTRAINT [PK_CashMovements] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.CashSessions', N'U') IS NULL
CREATE TABLE [CashSessions] (
    [Id] int NOT NULL IDENTITY,
    [SessionNumber] nvarchar(450) NOT NULL,
    [OpeningAmount] decimal(18,2) NOT NULL,
    [ExpectedAmount] decimal(18,2) NOT NULL,
    [ClosingAmount] decimal(18,2) NULL,
    [DifferenceAmount] decimal(18,2) NULL,
    [Status] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [OpenedByUserId] int NOT NULL,
    [ClosedByUserId] int NULL,
    [ClosedAtUtc] datetime2 NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    [OpenedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_CashSessions] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.CrmCampaigns', N'U') IS NULL
CREATE TABLE [CrmCampaigns] (
    [Id] int NOT NULL IDENTITY,
    [CampaignNumber] nvarchar(450) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Channel] nvarchar(max) NOT NULL,
    [Segment] nvarchar(max) NOT NULL,
    [Message] nvarchar(max) NOT NULL,
    [ScheduledAtUtc] datetime2 NULL,
    [Status] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_CrmCampaigns] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Customers', N'U') IS NULL
CREATE TABLE [Customers] (
    [Id] int NOT NULL IDENTITY,
    [FirstName] nvarchar(max) NOT NULL,
    [LastName] nvarchar(max) NOT NULL,
    [Phone] nvarchar(max) NULL,
    [Email] nvarchar(max) NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [Address] nvarchar(max) NULL,
    [Notes] nvarchar(max) NULL,
    [UpdatedAtUtc] datetime2 NULL,
    [RowVersion] rowversion NOT NULL,
    CONSTRAINT [PK_Customers] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Expenses', N'U') IS NULL
CREATE TABLE [Expenses] (
    [Id] int NOT NULL IDENTITY,
    [ExpenseNumber] nvarchar(450) NOT NULL,
    [ExpenseDateUtc] datetime2 NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Amount] decimal(18,2) NOT NULL,
    [PaymentMethod] nvarchar(max) NOT NULL,
    [Reference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CashSessionId] int NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_Expenses] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.InventoryItems', N'U') IS NULL
CREATE TABLE [InventoryItems] (
    [Id] int NOT NULL IDENTITY,
    [Sku] nvarchar(450) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [Brand] nvarchar(max) NOT NULL,
    [Unit] nvarchar(max) NOT NULL,
    [StockQuantity] decimal(18,2) NOT NULL,
    [MinimumStock] decimal(18,2) NOT NULL,
    [CostPrice] decimal(18,2) NOT NULL,
    [SalePrice] decimal(18,2) NOT NULL,
    [Location] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    [RowVersion] rowversion NOT NULL,
    CONSTRAINT [PK_InventoryItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.MaintenancePlans', N'U') IS NULL
CREATE TABLE [MaintenancePlans] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [IntervalMonths] int NULL,
    [IntervalMileage] int NULL,
    [PackagePrice] decimal(18,2) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_MaintenancePlans] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Permissions', N'U') IS NULL
CREATE TABLE [Permissions] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [Name] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_Permissions] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Roles', N'U') IS NULL
CREATE TABLE [Roles] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(450) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [Description] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_Roles] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.ServiceBays', N'U') IS NULL
CREATE TABLE [ServiceBays] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [BayType] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_ServiceBays] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.ServiceCatalogItems', N'U') IS NULL
CREATE TABLE [ServiceCatalogItems] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [ItemType] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [StandardHours] decimal(18,2) NOT NULL,
    [DefaultPrice] decimal(18,2) NOT NULL,
    [IsTaxable] bit NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_ServiceCatalogItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Suppliers', N'U') IS NULL
CREATE TABLE [Suppliers] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [CompanyName] nvarchar(max) NOT NULL,
    [ContactName] nvarchar(max) NOT NULL,
    [Phone] nvarchar(max) NOT NULL,
    [Email] nvarchar(max) NOT NULL,
    [Address] nvarchar(max) NOT NULL,
    [TaxId] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_Suppliers] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.SystemNotifications', N'U') IS NULL
CREATE TABLE [SystemNotifications] (
    [Id] int NOT NULL IDENTITY,
    [NotificationKey] nvarchar(450) NOT NULL,
    [TargetUserId] int NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [Severity] nvarchar(max) NOT NULL,
    [Title] nvarchar(max) NOT NULL,
    [Message] nvarchar(max) NOT NULL,
    [SourceType] nvarchar(max) NOT NULL,
    [SourceId] int NULL,
    [DueAtUtc] datetime2 NULL,
    [GeneratedAtUtc] datetime2 NOT NULL,
    [IsRead] bit NOT NULL,
    [ReadAtUtc] datetime2 NULL,
    [IsDismissed] bit NOT NULL,
    [DismissedAtUtc] datetime2 NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_SystemNotifications] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.SystemSettings', N'U') IS NULL
CREATE TABLE [SystemSettings] (
    [Key] nvarchar(100) NOT NULL,
    [Value] nvarchar(max) NULL,
    [UpdatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_SystemSettings] PRIMARY KEY ([Key])
);
GO

IF OBJECT_ID(N'dbo.TechnicianPayrollPeriods', N'U') IS NULL
CREATE TABLE [TechnicianPayrollPeriods] (
    [Id] int NOT NULL IDENTITY,
    [PeriodNumber] nvarchar(450) NOT NULL,
    [StartDateUtc] datetime2 NOT NULL,
    [EndDateUtc] datetime2 NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [TotalBasePay] decimal(18,2) NOT NULL,
    [TotalCommission] decimal(18,2) NOT NULL,
    [TotalPay] decimal(18,2) NOT NULL,
    [PaymentMethod] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [ApprovedAtUtc] datetime2 NULL,
    [ApprovedByUserId] int NULL,
    [PaidAtUtc] datetime2 NULL,
    [PaidByUserId] int NULL,
    [CashSessionId] int NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_TechnicianPayrollPeriods] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Technicians', N'U') IS NULL
CREATE TABLE [Technicians] (
    [Id] int NOT NULL IDENTITY,
    [Code] nvarchar(450) NOT NULL,
    [FullName] nvarchar(max) NOT NULL,
    [Specialty] nvarchar(max) NOT NULL,
    [Phone] nvarchar(max) NOT NULL,
    [Email] nvarchar(max) NOT NULL,
    [HourlyRate] decimal(18,2) NOT NULL,
    [CommissionPercent] decimal(18,2) NOT NULL,
    [HireDateUtc] datetime2 NULL,
    [Notes] nvarchar(max) NOT NULL,
    [IsAvailable] bit NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_Technicians] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Users', N'U') IS NULL
CREATE TABLE [Users] (
    [Id] int NOT NULL IDENTITY,
    [Username] nvarchar(450) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [PasswordHash] nvarchar(max) NOT NULL,
    [PasswordSalt] nvarchar(max) NOT NULL,
    [PasswordIterations] int NOT NULL,
    [LastLoginAtUtc] datetime2 NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [Email] nvarchar(max) NOT NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_Users] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Vehicles', N'U') IS NULL
CREATE TABLE [Vehicles] (
    [Id] int NOT NULL IDENTITY,
    [CustomerId] int NOT NULL,
    [Vin] nvarchar(450) NOT NULL,
    [LicensePlate] nvarchar(max) NOT NULL,
    [Make] nvarchar(max) NOT NULL,
    [Model] nvarchar(max) NOT NULL,
    [Year] int NULL,
    [Engine] nvarchar(max) NULL,
    [Color] nvarchar(max) NULL,
    [Mileage] int NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    [RowVersion] rowversion NOT NULL,
    CONSTRAINT [PK_Vehicles] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NULL
CREATE TABLE [StockMovements] (
    [Id] int NOT NULL IDENTITY,
    [InventoryItemId] int NOT NULL,
    [MovementType] nvarchar(max) NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [BalanceAfter] decimal(18,2) NOT NULL,
    [UnitCost] decimal(18,2) NOT NULL,
    [ReferenceType] nvarchar(max) NOT NULL,
    [ReferenceId] int NULL,
    [ReferenceNumber] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_StockMovements] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.RolePermissions', N'U') IS NULL
CREATE TABLE [RolePermissions] (
    [RoleId] int NOT NULL,
    [PermissionId] int NOT NULL,
    CONSTRAINT [PK_RolePermissions] PRIMARY KEY ([RoleId], [PermissionId])
);
GO

IF OBJECT_ID(N'dbo.MaintenancePlanItems', N'U') IS NULL
CREATE TABLE [MaintenancePlanItems] (
    [Id] int NOT NULL IDENTITY,
    [MaintenancePlanId] int NOT NULL,
    [ServiceCatalogItemId] int NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [SortOrder] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_MaintenancePlanItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.PurchaseOrders', N'U') IS NULL
CREATE TABLE [PurchaseOrders] (
    [Id] int NOT NULL IDENTITY,
    [PurchaseNumber] nvarchar(450) NOT NULL,
    [SupplierId] int NOT NULL,
    [OrderedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [ExpectedAtUtc] datetime2 NULL,
    [ReceivedAtUtc] datetime2 NULL,
    [Status] nvarchar(max) NOT NULL,
    [Subtotal] decimal(18,2) NOT NULL,
    [TaxAmount] decimal(18,2) NOT NULL,
    [TotalAmount] decimal(18,2) NOT NULL,
    [Reference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_PurchaseOrders] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.SupplierPayables', N'U') IS NULL
CREATE TABLE [SupplierPayables] (
    [Id] int NOT NULL IDENTITY,
    [PayableNumber] nvarchar(450) NOT NULL,
    [SupplierId] int NOT NULL,
    [DocumentNumber] nvarchar(max) NOT NULL,
    [IssuedAtUtc] datetime2 NOT NULL,
    [DueAtUtc] datetime2 NOT NULL,
    [OriginalAmount] decimal(18,2) NOT NULL,
    [PaidAmount] decimal(18,2) NOT NULL,
    [BalanceDue] decimal(18,2) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_SupplierPayables] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.TechnicianAttendances', N'U') IS NULL
CREATE TABLE [TechnicianAttendances] (
    [Id] int NOT NULL IDENTITY,
    [TechnicianId] int NOT NULL,
    [ClockInUtc] datetime2 NOT NULL,
    [ClockOutUtc] datetime2 NULL,
    [BreakMinutes] int NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_TechnicianAttendances] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.TechnicianPayrollEntries', N'U') IS NULL
CREATE TABLE [TechnicianPayrollEntries] (
    [Id] int NOT NULL IDENTITY,
    [TechnicianPayrollPeriodId] int NOT NULL,
    [TechnicianId] int NOT NULL,
    [CompletedWorkOrders] int NOT NULL,
    [LaborHours] decimal(18,2) NOT NULL,
    [LaborSales] decimal(18,2) NOT NULL,
    [HourlyRateSnapshot] decimal(18,2) NOT NULL,
    [CommissionPercentSnapshot] decimal(18,2) NOT NULL,
    [BasePay] decimal(18,2) NOT NULL,
    [CommissionAmount] decimal(18,2) NOT NULL,
    [TotalPay] decimal(18,2) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_TechnicianPayrollEntries] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.UserRoles', N'U') IS NULL
CREATE TABLE [UserRoles] (
    [UserId] int NOT NULL,
    [RoleId] int NOT NULL,
    CONSTRAINT [PK_UserRoles] PRIMARY KEY ([UserId], [RoleId])
);
GO

IF OBJECT_ID(N'dbo.Appointments', N'U') IS NULL
CREATE TABLE [Appointments] (
    [Id] int NOT NULL IDENTITY,
    [CustomerId] int NOT NULL,
    [VehicleId] int NULL,
    [ScheduledAtUtc] datetime2 NOT NULL,
    [DurationMinutes] int NOT NULL,
    [ServiceType] nvarchar(max) NOT NULL,
    [Reason] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL DEFAULT (N'Programada'),
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedByUserId] int NOT NULL,
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_Appointments] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.CustomerContactLogs', N'U') IS NULL
CREATE TABLE [CustomerContactLogs] (
    [Id] int NOT NULL IDENTITY,
    [CustomerId] int NOT NULL,
    [VehicleId] int NULL,
    [Channel] nvarchar(max) NOT NULL,
    [Direction] nvarchar(max) NOT NULL,
    [Subject] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [Outcome] nvarchar(max) NOT NULL,
    [ContactedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [FollowUpAtUtc] datetime2 NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_CustomerContactLogs] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.DocumentRecords', N'U') IS NULL
CREATE TABLE [DocumentRecords] (
    [Id] int NOT NULL IDENTITY,
    [DocumentNumber] nvarchar(450) NOT NULL,
    [Title] nvarchar(max) NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [OriginalFileName] nvarchar(max) NOT NULL,
    [RelativePath] nvarchar(max) NOT NULL,
    [SizeBytes] bigint NOT NULL,
    [Sha256] nvarchar(max) NOT NULL,
    [RelatedModule] nvarchar(max) NOT NULL,
    [RelatedReference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CustomerId] int NULL,
    [VehicleId] int NULL,
    [CreatedByUserId] int NOT NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_DocumentRecords] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.MaintenanceReminders', N'U') IS NULL
CREATE TABLE [MaintenanceReminders] (
    [Id] int NOT NULL IDENTITY,
    [VehicleId] int NOT NULL,
    [MaintenanceRecordId] int NULL,
    [ReminderType] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [DueDateUtc] datetime2 NULL,
    [DueMileage] int NULL,
    [Status] nvarchar(max) NOT NULL DEFAULT (N'Pendiente'),
    [CompletedAtUtc] datetime2 NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_MaintenanceReminders] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.ServiceFollowUps', N'U') IS NULL
CREATE TABLE [ServiceFollowUps] (
    [Id] int NOT NULL IDENTITY,
    [VehicleId] int NOT NULL,
    [WorkOrderId] int NULL,
    [FollowUpNumber] nvarchar(450) NOT NULL,
    [ScheduledAtUtc] datetime2 NOT NULL,
    [Channel] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL DEFAULT (N'Pendiente'),
    [SatisfactionScore] int NULL,
    [IssueReported] bit NOT NULL,
    [CustomerComments] nvarchar(max) NOT NULL,
    [ResolutionNotes] nvarchar(max) NOT NULL,
    [CompletedAtUtc] datetime2 NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_ServiceFollowUps] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleMaintenancePlans', N'U') IS NULL
CREATE TABLE [VehicleMaintenancePlans] (
    [Id] int NOT NULL IDENTITY,
    [VehicleId] int NOT NULL,
    [MaintenancePlanId] int NOT NULL,
    [LastServiceDateUtc] datetime2 NULL,
    [LastServiceMileage] int NULL,
    [NextDueDateUtc] datetime2 NULL,
    [NextDueMileage] int NULL,
    [Status] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_VehicleMaintenancePlans] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleReceptions', N'U') IS NULL
CREATE TABLE [VehicleReceptions] (
    [Id] int NOT NULL IDENTITY,
    [ReceptionNumber] nvarchar(450) NOT NULL,
    [VehicleId] int NOT NULL,
    [ReceivedAtUtc] datetime2 NOT NULL,
    [EstimatedDeliveryAtUtc] datetime2 NULL,
    [MileageIn] int NOT NULL,
    [FuelLevelPercent] int NULL,
    [CustomerConcern] nvarchar(max) NOT NULL,
    [VisibleDamageNotes] nvarchar(max) NOT NULL,
    [WarningLights] nvarchar(max) NOT NULL,
    [BelongingsNotes] nvarchar(max) NOT NULL,
    [InternalNotes] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [ReceivedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_VehicleReceptions] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Warranties', N'U') IS NULL
CREATE TABLE [Warranties] (
    [Id] int NOT NULL IDENTITY,
    [WarrantyNumber] nvarchar(450) NOT NULL,
    [WorkOrderId] int NOT NULL,
    [VehicleId] int NOT NULL,
    [WarrantyType] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [StartDateUtc] datetime2 NOT NULL,
    [EndDateUtc] datetime2 NULL,
    [StartMileage] int NULL,
    [MileageLimit] int NULL,
    [Status] nvarchar(max) NOT NULL DEFAULT (N'Activa'),
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_Warranties] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.PurchaseOrderItems', N'U') IS NULL
CREATE TABLE [PurchaseOrderItems] (
    [Id] int NOT NULL IDENTITY,
    [InventoryItemId] int NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [UnitCost] decimal(18,2) NOT NULL,
    [LineTotal] decimal(18,2) NOT NULL,
    [ReceivedQuantity] decimal(18,2) NOT NULL,
    [UpdatedAtUtc] datetime2 NULL,
    [PurchaseOrderId] int NOT NULL,
    CONSTRAINT [PK_PurchaseOrderItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.SupplierPayments', N'U') IS NULL
CREATE TABLE [SupplierPayments] (
    [Id] int NOT NULL IDENTITY,
    [PaymentNumber] nvarchar(450) NOT NULL,
    [SupplierPayableId] int NOT NULL,
    [Amount] decimal(18,2) NOT NULL,
    [Method] nvarchar(max) NOT NULL,
    [Reference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CashSessionId] int NULL,
    [PaidAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [PaidByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_SupplierPayments] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.ReceptionPhotos', N'U') IS NULL
CREATE TABLE [ReceptionPhotos] (
    [Id] int NOT NULL IDENTITY,
    [VehicleReceptionId] int NOT NULL,
    [FileName] nvarchar(max) NOT NULL,
    [RelativePath] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_ReceptionPhotos] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleCustodyRecords', N'U') IS NULL
CREATE TABLE [VehicleCustodyRecords] (
    [Id] int NOT NULL IDENTITY,
    [VehicleId] int NOT NULL,
    [VehicleReceptionId] int NULL,
    [KeyTag] nvarchar(max) NOT NULL,
    [ParkingZone] nvarchar(max) NOT NULL,
    [ParkingSpot] nvarchar(max) NOT NULL,
    [KeyLocation] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [ReceivedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [ReceivedByUserId] int NOT NULL,
    [ReleasedAtUtc] datetime2 NULL,
    [ReleasedByUserId] int NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_VehicleCustodyRecords] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleInspections', N'U') IS NULL
CREATE TABLE [VehicleInspections] (
    [Id] int NOT NULL IDENTITY,
    [VehicleReceptionId] int NOT NULL,
    [InspectionNumber] nvarchar(450) NOT NULL,
    [StartedAtUtc] datetime2 NOT NULL,
    [CompletedAtUtc] datetime2 NULL,
    [Status] nvarchar(max) NOT NULL,
    [Summary] nvarchar(max) NOT NULL,
    [Recommendations] nvarchar(max) NOT NULL,
    [InspectedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_VehicleInspections] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.InspectionItems', N'U') IS NULL
CREATE TABLE [InspectionItems] (
    [Id] int NOT NULL IDENTITY,
    [VehicleInspectionId] int NOT NULL,
    [Category] nvarchar(max) NOT NULL,
    [ItemName] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [TechnicianNotes] nvarchar(max) NOT NULL,
    [Recommendation] nvarchar(max) NOT NULL,
    [SortOrder] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_InspectionItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleDiagnostics', N'U') IS NULL
CREATE TABLE [VehicleDiagnostics] (
    [Id] int NOT NULL IDENTITY,
    [VehicleReceptionId] int NOT NULL,
    [DiagnosticNumber] nvarchar(450) NOT NULL,
    [StartedAtUtc] datetime2 NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [Severity] nvarchar(max) NOT NULL,
    [TechnicalDiagnosis] nvarchar(max) NOT NULL,
    [RecommendedSolution] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [VehicleInspectionId] int NULL,
    [DiagnosedByUserId] int NULL,
    [CustomerSymptom] nvarchar(max) NOT NULL,
    [TechnicianFindings] nvarchar(max) NOT NULL,
    [TestsPerformed] nvarchar(max) NOT NULL,
    [RootCause] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_VehicleDiagnostics] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.InspectionPhotos', N'U') IS NULL
CREATE TABLE [InspectionPhotos] (
    [Id] int NOT NULL IDENTITY,
    [InspectionItemId] int NOT NULL,
    [FileName] nvarchar(max) NOT NULL,
    [RelativePath] nvarchar(max) NOT NULL,
    CONSTRAINT [PK_InspectionPhotos] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Quotes', N'U') IS NULL
CREATE TABLE [Quotes] (
    [Id] int NOT NULL IDENTITY,
    [VehicleReceptionId] int NOT NULL,
    [VehicleDiagnosticId] int NULL,
    [QuoteNumber] nvarchar(450) NOT NULL,
    [QuoteDateUtc] datetime2 NOT NULL,
    [ValidUntilUtc] datetime2 NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [LaborSubtotal] decimal(18,2) NOT NULL,
    [PartsSubtotal] decimal(18,2) NOT NULL,
    [OtherSubtotal] decimal(18,2) NOT NULL,
    [DiscountAmount] decimal(18,2) NOT NULL,
    [TaxRate] decimal(18,2) NOT NULL,
    [TaxAmount] decimal(18,2) NOT NULL,
    [TotalAmount] decimal(18,2) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [Terms] nvarchar(max) NOT NULL,
    [DecisionAtUtc] datetime2 NULL,
    [DecisionNotes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    [RowVersion] rowversion NOT NULL,
    CONSTRAINT [PK_Quotes] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleDiagnosticCodes', N'U') IS NULL
CREATE TABLE [VehicleDiagnosticCodes] (
    [Id] int NOT NULL IDENTITY,
    [VehicleDiagnosticId] int NOT NULL,
    [Code] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [System] nvarchar(max) NOT NULL,
    [Status] nvarchar(max) NOT NULL DEFAULT (N'Detectado'),
    [IsActive] bit NOT NULL DEFAULT (1),
    [CreatedByUserId] int NOT NULL,
    [CreatedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    CONSTRAINT [PK_VehicleDiagnosticCodes] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.QuoteItems', N'U') IS NULL
CREATE TABLE [QuoteItems] (
    [Id] int NOT NULL IDENTITY,
    [QuoteId] int NOT NULL,
    [ItemType] nvarchar(max) NOT NULL,
    [Code] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [UnitPrice] decimal(18,2) NOT NULL,
    [LineTotal] decimal(18,2) NOT NULL,
    [IsTaxable] bit NOT NULL,
    [SortOrder] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_QuoteItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.ServiceAuthorizations', N'U') IS NULL
CREATE TABLE [ServiceAuthorizations] (
    [Id] int NOT NULL IDENTITY,
    [AuthorizationNumber] nvarchar(450) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [ExpiresAtUtc] datetime2 NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [QuoteId] int NOT NULL,
    [CustomerId] int NOT NULL,
    [RequestedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [DecisionAtUtc] datetime2 NULL,
    [DecisionByUserId] int NULL,
    [CustomerName] nvarchar(max) NOT NULL,
    [DecisionNotes] nvarchar(max) NOT NULL,
    [ApprovalCodeHash] nvarchar(max) NOT NULL,
    [CodeHint] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_ServiceAuthorizations] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.WorkOrders', N'U') IS NULL
CREATE TABLE [WorkOrders] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderNumber] nvarchar(450) NOT NULL,
    [VehicleReceptionId] int NOT NULL,
    [QuoteId] int NOT NULL,
    [TechnicianId] int NULL,
    [ServiceBayId] int NULL,
    [Status] nvarchar(max) NOT NULL,
    [Priority] nvarchar(max) NOT NULL,
    [OpenedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [StartedAtUtc] datetime2 NULL,
    [CompletedAtUtc] datetime2 NULL,
    [EstimatedDeliveryUtc] datetime2 NULL,
    [InternalNotes] nvarchar(max) NOT NULL,
    [QualityControlNotes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    [RowVersion] rowversion NOT NULL,
    CONSTRAINT [PK_WorkOrders] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Invoices', N'U') IS NULL
CREATE TABLE [Invoices] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderId] int NOT NULL,
    [InvoiceNumber] nvarchar(450) NOT NULL,
    [InvoiceDateUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [Subtotal] decimal(18,2) NOT NULL,
    [DiscountAmount] decimal(18,2) NOT NULL,
    [TaxAmount] decimal(18,2) NOT NULL,
    [TotalAmount] decimal(18,2) NOT NULL,
    [PaidAmount] decimal(18,2) NOT NULL,
    [BalanceDue] decimal(18,2) NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_Invoices] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.MaintenanceRecords', N'U') IS NULL
CREATE TABLE [MaintenanceRecords] (
    [Id] int NOT NULL IDENTITY,
    [VehicleId] int NOT NULL,
    [WorkOrderId] int NULL,
    [ServiceDateUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [Mileage] int NULL,
    [ServiceType] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [NextServiceDateUtc] datetime2 NULL,
    [NextServiceMileage] int NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CreatedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_MaintenanceRecords] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.QualityControlInspections', N'U') IS NULL
CREATE TABLE [QualityControlInspections] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderId] int NOT NULL,
    [QualityControlNumber] nvarchar(450) NOT NULL,
    [InspectedAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [InspectedByUserId] int NOT NULL,
    [RoadTestPassed] bit NOT NULL,
    [WarningLightsClear] bit NOT NULL,
    [FluidsChecked] bit NOT NULL,
    [LeaksChecked] bit NOT NULL,
    [WorkAreaClean] bit NOT NULL,
    [CustomerItemsVerified] bit NOT NULL,
    [Result] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [CorrectiveAction] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_QualityControlInspections] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.VehicleDeliveries', N'U') IS NULL
CREATE TABLE [VehicleDeliveries] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderId] int NOT NULL,
    [VehicleId] int NOT NULL,
    [DeliveryNumber] nvarchar(450) NOT NULL,
    [DeliveredAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [DeliveryMileage] int NULL,
    [DeliveredTo] nvarchar(max) NOT NULL,
    [ConditionNotes] nvarchar(max) NOT NULL,
    [CustomerNotes] nvarchar(max) NOT NULL,
    [FinalInspectionAccepted] bit NOT NULL,
    [DeliveredByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_VehicleDeliveries] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.WorkOrderItems', N'U') IS NULL
CREATE TABLE [WorkOrderItems] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderId] int NOT NULL,
    [QuoteItemId] int NULL,
    [ItemType] nvarchar(max) NOT NULL,
    [Code] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [UnitPrice] decimal(18,2) NOT NULL,
    [LineTotal] decimal(18,2) NOT NULL,
    [SortOrder] int NOT NULL,
    [Status] nvarchar(max) NOT NULL,
    [TechnicianNotes] nvarchar(max) NOT NULL,
    [InventoryItemId] int NULL,
    [StockIssuedQuantity] decimal(18,2) NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [UpdatedAtUtc] datetime2 NULL,
    CONSTRAINT [PK_WorkOrderItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.InvoiceItems', N'U') IS NULL
CREATE TABLE [InvoiceItems] (
    [Id] int NOT NULL IDENTITY,
    [WorkOrderItemId] int NULL,
    [ItemType] nvarchar(max) NOT NULL,
    [Code] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NOT NULL,
    [Quantity] decimal(18,2) NOT NULL,
    [UnitPrice] decimal(18,2) NOT NULL,
    [LineTotal] decimal(18,2) NOT NULL,
    [SortOrder] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    [InvoiceId] int NOT NULL,
    CONSTRAINT [PK_InvoiceItems] PRIMARY KEY ([Id])
);
GO

IF OBJECT_ID(N'dbo.Payments', N'U') IS NULL
CREATE TABLE [Payments] (
    [Id] int NOT NULL IDENTITY,
    [InvoiceId] int NOT NULL,
    [CashSessionId] int NULL,
    [PaymentNumber] nvarchar(450) NOT NULL,
    [Amount] decimal(18,2) NOT NULL,
    [Method] nvarchar(max) NOT NULL,
    [Reference] nvarchar(max) NOT NULL,
    [Notes] nvarchar(max) NOT NULL,
    [PaidAtUtc] datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()),
    [ReceivedByUserId] int NOT NULL,
    [IsActive] bit NOT NULL DEFAULT (1),
    CONSTRAINT [PK_Payments] PRIMARY KEY ([Id])
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Appointments_CustomerId' AND object_id = OBJECT_ID(N'dbo.Appointments'))
    CREATE INDEX [IX_Appointments_CustomerId] ON [Appointments] ([CustomerId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Appointments_VehicleId' AND object_id = OBJECT_ID(N'dbo.Appointments'))
    CREATE INDEX [IX_Appointments_VehicleId] ON [Appointments] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CashSessions_SessionNumber' AND object_id = OBJECT_ID(N'dbo.CashSessions'))
    CREATE UNIQUE INDEX [IX_CashSessions_SessionNumber] ON [CashSessions] ([SessionNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CrmCampaigns_CampaignNumber' AND object_id = OBJECT_ID(N'dbo.CrmCampaigns'))
    CREATE UNIQUE INDEX [IX_CrmCampaigns_CampaignNumber] ON [CrmCampaigns] ([CampaignNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CustomerContactLogs_CustomerId' AND object_id = OBJECT_ID(N'dbo.CustomerContactLogs'))
    CREATE INDEX [IX_CustomerContactLogs_CustomerId] ON [CustomerContactLogs] ([CustomerId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CustomerContactLogs_VehicleId' AND object_id = OBJECT_ID(N'dbo.CustomerContactLogs'))
    CREATE INDEX [IX_CustomerContactLogs_VehicleId] ON [CustomerContactLogs] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DocumentRecords_CustomerId' AND object_id = OBJECT_ID(N'dbo.DocumentRecords'))
    CREATE INDEX [IX_DocumentRecords_CustomerId] ON [DocumentRecords] ([CustomerId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DocumentRecords_DocumentNumber' AND object_id = OBJECT_ID(N'dbo.DocumentRecords'))
    CREATE UNIQUE INDEX [IX_DocumentRecords_DocumentNumber] ON [DocumentRecords] ([DocumentNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DocumentRecords_VehicleId' AND object_id = OBJECT_ID(N'dbo.DocumentRecords'))
    CREATE INDEX [IX_DocumentRecords_VehicleId] ON [DocumentRecords] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Expenses_ExpenseNumber' AND object_id = OBJECT_ID(N'dbo.Expenses'))
    CREATE UNIQUE INDEX [IX_Expenses_ExpenseNumber] ON [Expenses] ([ExpenseNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InspectionItems_VehicleInspectionId' AND object_id = OBJECT_ID(N'dbo.InspectionItems'))
    CREATE INDEX [IX_InspectionItems_VehicleInspectionId] ON [InspectionItems] ([VehicleInspectionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InspectionPhotos_InspectionItemId' AND object_id = OBJECT_ID(N'dbo.InspectionPhotos'))
    CREATE INDEX [IX_InspectionPhotos_InspectionItemId] ON [InspectionPhotos] ([InspectionItemId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InventoryItems_Sku' AND object_id = OBJECT_ID(N'dbo.InventoryItems'))
    CREATE UNIQUE INDEX [IX_InventoryItems_Sku] ON [InventoryItems] ([Sku]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_InvoiceId' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    CREATE INDEX [IX_InvoiceItems_InvoiceId] ON [InvoiceItems] ([InvoiceId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE UNIQUE INDEX [IX_Invoices_InvoiceNumber] ON [Invoices] ([InvoiceNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_WorkOrderId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE INDEX [IX_Invoices_WorkOrderId] ON [Invoices] ([WorkOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenancePlanItems_MaintenancePlanId' AND object_id = OBJECT_ID(N'dbo.MaintenancePlanItems'))
    CREATE INDEX [IX_MaintenancePlanItems_MaintenancePlanId] ON [MaintenancePlanItems] ([MaintenancePlanId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenancePlanItems_ServiceCatalogItemId' AND object_id = OBJECT_ID(N'dbo.MaintenancePlanItems'))
    CREATE INDEX [IX_MaintenancePlanItems_ServiceCatalogItemId] ON [MaintenancePlanItems] ([ServiceCatalogItemId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenancePlans_Code' AND object_id = OBJECT_ID(N'dbo.MaintenancePlans'))
    CREATE UNIQUE INDEX [IX_MaintenancePlans_Code] ON [MaintenancePlans] ([Code]) WHERE [IsActive] = 1;
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenanceRecords_VehicleId' AND object_id = OBJECT_ID(N'dbo.MaintenanceRecords'))
    CREATE INDEX [IX_MaintenanceRecords_VehicleId] ON [MaintenanceRecords] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenanceRecords_WorkOrderId' AND object_id = OBJECT_ID(N'dbo.MaintenanceRecords'))
    CREATE INDEX [IX_MaintenanceRecords_WorkOrderId] ON [MaintenanceRecords] ([WorkOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_MaintenanceReminders_VehicleId' AND object_id = OBJECT_ID(N'dbo.MaintenanceReminders'))
    CREATE INDEX [IX_MaintenanceReminders_VehicleId] ON [MaintenanceReminders] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Payments_InvoiceId' AND object_id = OBJECT_ID(N'dbo.Payments'))
    CREATE INDEX [IX_Payments_InvoiceId] ON [Payments] ([InvoiceId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Payments_PaymentNumber' AND object_id = OBJECT_ID(N'dbo.Payments'))
    CREATE UNIQUE INDEX [IX_Payments_PaymentNumber] ON [Payments] ([PaymentNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Permissions_Code' AND object_id = OBJECT_ID(N'dbo.Permissions'))
    CREATE UNIQUE INDEX [IX_Permissions_Code] ON [Permissions] ([Code]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseOrderItems_InventoryItemId' AND object_id = OBJECT_ID(N'dbo.PurchaseOrderItems'))
    CREATE INDEX [IX_PurchaseOrderItems_InventoryItemId] ON [PurchaseOrderItems] ([InventoryItemId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseOrderItems_PurchaseOrderId' AND object_id = OBJECT_ID(N'dbo.PurchaseOrderItems'))
    CREATE INDEX [IX_PurchaseOrderItems_PurchaseOrderId] ON [PurchaseOrderItems] ([PurchaseOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseOrders_PurchaseNumber' AND object_id = OBJECT_ID(N'dbo.PurchaseOrders'))
    CREATE UNIQUE INDEX [IX_PurchaseOrders_PurchaseNumber] ON [PurchaseOrders] ([PurchaseNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseOrders_SupplierId' AND object_id = OBJECT_ID(N'dbo.PurchaseOrders'))
    CREATE INDEX [IX_PurchaseOrders_SupplierId] ON [PurchaseOrders] ([SupplierId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QualityControlInspections_QualityControlNumber' AND object_id = OBJECT_ID(N'dbo.QualityControlInspections'))
    CREATE UNIQUE INDEX [IX_QualityControlInspections_QualityControlNumber] ON [QualityControlInspections] ([QualityControlNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QualityControlInspections_WorkOrderId' AND object_id = OBJECT_ID(N'dbo.QualityControlInspections'))
    CREATE INDEX [IX_QualityControlInspections_WorkOrderId] ON [QualityControlInspections] ([WorkOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_QuoteItems_QuoteId' AND object_id = OBJECT_ID(N'dbo.QuoteItems'))
    CREATE INDEX [IX_QuoteItems_QuoteId] ON [QuoteItems] ([QuoteId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Quotes_CreatedByUserId' AND object_id = OBJECT_ID(N'dbo.Quotes'))
    CREATE INDEX [IX_Quotes_CreatedByUserId] ON [Quotes] ([CreatedByUserId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Quotes_QuoteNumber' AND object_id = OBJECT_ID(N'dbo.Quotes'))
    CREATE UNIQUE INDEX [IX_Quotes_QuoteNumber] ON [Quotes] ([QuoteNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Quotes_VehicleDiagnosticId' AND object_id = OBJECT_ID(N'dbo.Quotes'))
    CREATE INDEX [IX_Quotes_VehicleDiagnosticId] ON [Quotes] ([VehicleDiagnosticId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Quotes_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.Quotes'))
    CREATE INDEX [IX_Quotes_VehicleReceptionId] ON [Quotes] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ReceptionPhotos_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.ReceptionPhotos'))
    CREATE INDEX [IX_ReceptionPhotos_VehicleReceptionId] ON [ReceptionPhotos] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_RolePermissions_PermissionId' AND object_id = OBJECT_ID(N'dbo.RolePermissions'))
    CREATE INDEX [IX_RolePermissions_PermissionId] ON [RolePermissions] ([PermissionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Roles_Name' AND object_id = OBJECT_ID(N'dbo.Roles'))
    CREATE UNIQUE INDEX [IX_Roles_Name] ON [Roles] ([Name]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceAuthorizations_AuthorizationNumber' AND object_id = OBJECT_ID(N'dbo.ServiceAuthorizations'))
    CREATE UNIQUE INDEX [IX_ServiceAuthorizations_AuthorizationNumber] ON [ServiceAuthorizations] ([AuthorizationNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceAuthorizations_CustomerId' AND object_id = OBJECT_ID(N'dbo.ServiceAuthorizations'))
    CREATE INDEX [IX_ServiceAuthorizations_CustomerId] ON [ServiceAuthorizations] ([CustomerId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceAuthorizations_QuoteId' AND object_id = OBJECT_ID(N'dbo.ServiceAuthorizations'))
    CREATE INDEX [IX_ServiceAuthorizations_QuoteId] ON [ServiceAuthorizations] ([QuoteId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceBays_Code' AND object_id = OBJECT_ID(N'dbo.ServiceBays'))
    CREATE UNIQUE INDEX [IX_ServiceBays_Code] ON [ServiceBays] ([Code]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceCatalogItems_Code' AND object_id = OBJECT_ID(N'dbo.ServiceCatalogItems'))
    CREATE UNIQUE INDEX [IX_ServiceCatalogItems_Code] ON [ServiceCatalogItems] ([Code]) WHERE [IsActive] = 1;
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceFollowUps_FollowUpNumber' AND object_id = OBJECT_ID(N'dbo.ServiceFollowUps'))
    CREATE UNIQUE INDEX [IX_ServiceFollowUps_FollowUpNumber] ON [ServiceFollowUps] ([FollowUpNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ServiceFollowUps_VehicleId' AND object_id = OBJECT_ID(N'dbo.ServiceFollowUps'))
    CREATE INDEX [IX_ServiceFollowUps_VehicleId] ON [ServiceFollowUps] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_StockMovements_InventoryItemId' AND object_id = OBJECT_ID(N'dbo.StockMovements'))
    CREATE INDEX [IX_StockMovements_InventoryItemId] ON [StockMovements] ([InventoryItemId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SupplierPayables_PayableNumber' AND object_id = OBJECT_ID(N'dbo.SupplierPayables'))
    CREATE UNIQUE INDEX [IX_SupplierPayables_PayableNumber] ON [SupplierPayables] ([PayableNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SupplierPayables_SupplierId' AND object_id = OBJECT_ID(N'dbo.SupplierPayables'))
    CREATE INDEX [IX_SupplierPayables_SupplierId] ON [SupplierPayables] ([SupplierId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SupplierPayments_PaymentNumber' AND object_id = OBJECT_ID(N'dbo.SupplierPayments'))
    CREATE UNIQUE INDEX [IX_SupplierPayments_PaymentNumber] ON [SupplierPayments] ([PaymentNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SupplierPayments_SupplierPayableId' AND object_id = OBJECT_ID(N'dbo.SupplierPayments'))
    CREATE INDEX [IX_SupplierPayments_SupplierPayableId] ON [SupplierPayments] ([SupplierPayableId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Suppliers_Code' AND object_id = OBJECT_ID(N'dbo.Suppliers'))
    CREATE UNIQUE INDEX [IX_Suppliers_Code] ON [Suppliers] ([Code]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SystemNotifications_TargetUserId_NotificationKey' AND object_id = OBJECT_ID(N'dbo.SystemNotifications'))
    CREATE UNIQUE INDEX [IX_SystemNotifications_TargetUserId_NotificationKey] ON [SystemNotifications] ([TargetUserId], [NotificationKey]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TechnicianAttendances_TechnicianId' AND object_id = OBJECT_ID(N'dbo.TechnicianAttendances'))
    CREATE INDEX [IX_TechnicianAttendances_TechnicianId] ON [TechnicianAttendances] ([TechnicianId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TechnicianPayrollEntries_TechnicianId' AND object_id = OBJECT_ID(N'dbo.TechnicianPayrollEntries'))
    CREATE INDEX [IX_TechnicianPayrollEntries_TechnicianId] ON [TechnicianPayrollEntries] ([TechnicianId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TechnicianPayrollEntries_TechnicianPayrollPeriodId' AND object_id = OBJECT_ID(N'dbo.TechnicianPayrollEntries'))
    CREATE INDEX [IX_TechnicianPayrollEntries_TechnicianPayrollPeriodId] ON [TechnicianPayrollEntries] ([TechnicianPayrollPeriodId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TechnicianPayrollPeriods_PeriodNumber' AND object_id = OBJECT_ID(N'dbo.TechnicianPayrollPeriods'))
    CREATE UNIQUE INDEX [IX_TechnicianPayrollPeriods_PeriodNumber] ON [TechnicianPayrollPeriods] ([PeriodNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Technicians_Code' AND object_id = OBJECT_ID(N'dbo.Technicians'))
    CREATE UNIQUE INDEX [IX_Technicians_Code] ON [Technicians] ([Code]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_UserRoles_RoleId' AND object_id = OBJECT_ID(N'dbo.UserRoles'))
    CREATE INDEX [IX_UserRoles_RoleId] ON [UserRoles] ([RoleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Users_Username' AND object_id = OBJECT_ID(N'dbo.Users'))
    CREATE UNIQUE INDEX [IX_Users_Username] ON [Users] ([Username]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleCustodyRecords_VehicleId' AND object_id = OBJECT_ID(N'dbo.VehicleCustodyRecords'))
    CREATE INDEX [IX_VehicleCustodyRecords_VehicleId] ON [VehicleCustodyRecords] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleCustodyRecords_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.VehicleCustodyRecords'))
    CREATE INDEX [IX_VehicleCustodyRecords_VehicleReceptionId] ON [VehicleCustodyRecords] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDeliveries_DeliveryNumber' AND object_id = OBJECT_ID(N'dbo.VehicleDeliveries'))
    CREATE UNIQUE INDEX [IX_VehicleDeliveries_DeliveryNumber] ON [VehicleDeliveries] ([DeliveryNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDeliveries_VehicleId' AND object_id = OBJECT_ID(N'dbo.VehicleDeliveries'))
    CREATE INDEX [IX_VehicleDeliveries_VehicleId] ON [VehicleDeliveries] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDeliveries_WorkOrderId' AND object_id = OBJECT_ID(N'dbo.VehicleDeliveries'))
    CREATE INDEX [IX_VehicleDeliveries_WorkOrderId] ON [VehicleDeliveries] ([WorkOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDiagnosticCodes_VehicleDiagnosticId' AND object_id = OBJECT_ID(N'dbo.VehicleDiagnosticCodes'))
    CREATE INDEX [IX_VehicleDiagnosticCodes_VehicleDiagnosticId] ON [VehicleDiagnosticCodes] ([VehicleDiagnosticId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDiagnostics_DiagnosedByUserId' AND object_id = OBJECT_ID(N'dbo.VehicleDiagnostics'))
    CREATE INDEX [IX_VehicleDiagnostics_DiagnosedByUserId] ON [VehicleDiagnostics] ([DiagnosedByUserId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDiagnostics_DiagnosticNumber' AND object_id = OBJECT_ID(N'dbo.VehicleDiagnostics'))
    CREATE UNIQUE INDEX [IX_VehicleDiagnostics_DiagnosticNumber] ON [VehicleDiagnostics] ([DiagnosticNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDiagnostics_VehicleInspectionId' AND object_id = OBJECT_ID(N'dbo.VehicleDiagnostics'))
    CREATE INDEX [IX_VehicleDiagnostics_VehicleInspectionId] ON [VehicleDiagnostics] ([VehicleInspectionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleDiagnostics_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.VehicleDiagnostics'))
    CREATE INDEX [IX_VehicleDiagnostics_VehicleReceptionId] ON [VehicleDiagnostics] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleInspections_InspectedByUserId' AND object_id = OBJECT_ID(N'dbo.VehicleInspections'))
    CREATE INDEX [IX_VehicleInspections_InspectedByUserId] ON [VehicleInspections] ([InspectedByUserId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleInspections_InspectionNumber' AND object_id = OBJECT_ID(N'dbo.VehicleInspections'))
    CREATE UNIQUE INDEX [IX_VehicleInspections_InspectionNumber] ON [VehicleInspections] ([InspectionNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleInspections_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.VehicleInspections'))
    CREATE INDEX [IX_VehicleInspections_VehicleReceptionId] ON [VehicleInspections] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleMaintenancePlans_MaintenancePlanId' AND object_id = OBJECT_ID(N'dbo.VehicleMaintenancePlans'))
    CREATE INDEX [IX_VehicleMaintenancePlans_MaintenancePlanId] ON [VehicleMaintenancePlans] ([MaintenancePlanId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleMaintenancePlans_VehicleId' AND object_id = OBJECT_ID(N'dbo.VehicleMaintenancePlans'))
    CREATE INDEX [IX_VehicleMaintenancePlans_VehicleId] ON [VehicleMaintenancePlans] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleReceptions_ReceptionNumber' AND object_id = OBJECT_ID(N'dbo.VehicleReceptions'))
    CREATE UNIQUE INDEX [IX_VehicleReceptions_ReceptionNumber] ON [VehicleReceptions] ([ReceptionNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VehicleReceptions_VehicleId' AND object_id = OBJECT_ID(N'dbo.VehicleReceptions'))
    CREATE INDEX [IX_VehicleReceptions_VehicleId] ON [VehicleReceptions] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Vehicles_CustomerId' AND object_id = OBJECT_ID(N'dbo.Vehicles'))
    CREATE INDEX [IX_Vehicles_CustomerId] ON [Vehicles] ([CustomerId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Vehicles_Vin' AND object_id = OBJECT_ID(N'dbo.Vehicles'))
    CREATE UNIQUE INDEX [IX_Vehicles_Vin] ON [Vehicles] ([Vin]) WHERE [Vin] <> N'';
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Warranties_VehicleId' AND object_id = OBJECT_ID(N'dbo.Warranties'))
    CREATE INDEX [IX_Warranties_VehicleId] ON [Warranties] ([VehicleId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Warranties_WarrantyNumber' AND object_id = OBJECT_ID(N'dbo.Warranties'))
    CREATE UNIQUE INDEX [IX_Warranties_WarrantyNumber] ON [Warranties] ([WarrantyNumber]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrderItems_WorkOrderId' AND object_id = OBJECT_ID(N'dbo.WorkOrderItems'))
    CREATE INDEX [IX_WorkOrderItems_WorkOrderId] ON [WorkOrderItems] ([WorkOrderId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrders_QuoteId' AND object_id = OBJECT_ID(N'dbo.WorkOrders'))
    CREATE INDEX [IX_WorkOrders_QuoteId] ON [WorkOrders] ([QuoteId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrders_ServiceBayId' AND object_id = OBJECT_ID(N'dbo.WorkOrders'))
    CREATE INDEX [IX_WorkOrders_ServiceBayId] ON [WorkOrders] ([ServiceBayId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrders_TechnicianId' AND object_id = OBJECT_ID(N'dbo.WorkOrders'))
    CREATE INDEX [IX_WorkOrders_TechnicianId] ON [WorkOrders] ([TechnicianId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrders_VehicleReceptionId' AND object_id = OBJECT_ID(N'dbo.WorkOrders'))
    CREATE INDEX [IX_WorkOrders_VehicleReceptionId] ON [WorkOrders] ([VehicleReceptionId]);
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_WorkOrders_WorkOrderNumber' AND object_id = OBJECT_ID(N'dbo.WorkOrders'))
    CREATE UNIQUE INDEX [IX_WorkOrders_WorkOrderNumber] ON [WorkOrders] ([WorkOrderNumber]);
GO

IF OBJECT_ID(N'dbo.FK_Vehicles_Customers_CustomerId', N'F') IS NULL
    ALTER TABLE [Vehicles] ADD CONSTRAINT [FK_Vehicles_Customers_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_StockMovements_InventoryItems_InventoryItemId', N'F') IS NULL
    ALTER TABLE [StockMovements] ADD CONSTRAINT [FK_StockMovements_InventoryItems_InventoryItemId] FOREIGN KEY ([InventoryItemId]) REFERENCES [InventoryItems] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_RolePermissions_Permissions_PermissionId', N'F') IS NULL
    ALTER TABLE [RolePermissions] ADD CONSTRAINT [FK_RolePermissions_Permissions_PermissionId] FOREIGN KEY ([PermissionId]) REFERENCES [Permissions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_RolePermissions_Roles_RoleId', N'F') IS NULL
    ALTER TABLE [RolePermissions] ADD CONSTRAINT [FK_RolePermissions_Roles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [Roles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_MaintenancePlanItems_MaintenancePlans_MaintenancePlanId', N'F') IS NULL
    ALTER TABLE [MaintenancePlanItems] ADD CONSTRAINT [FK_MaintenancePlanItems_MaintenancePlans_MaintenancePlanId] FOREIGN KEY ([MaintenancePlanId]) REFERENCES [MaintenancePlans] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_MaintenancePlanItems_ServiceCatalogItems_ServiceCatalogItemId', N'F') IS NULL
    ALTER TABLE [MaintenancePlanItems] ADD CONSTRAINT [FK_MaintenancePlanItems_ServiceCatalogItems_ServiceCatalogItemId] FOREIGN KEY ([ServiceCatalogItemId]) REFERENCES [ServiceCatalogItems] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_PurchaseOrders_Suppliers_SupplierId', N'F') IS NULL
    ALTER TABLE [PurchaseOrders] ADD CONSTRAINT [FK_PurchaseOrders_Suppliers_SupplierId] FOREIGN KEY ([SupplierId]) REFERENCES [Suppliers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_SupplierPayables_Suppliers_SupplierId', N'F') IS NULL
    ALTER TABLE [SupplierPayables] ADD CONSTRAINT [FK_SupplierPayables_Suppliers_SupplierId] FOREIGN KEY ([SupplierId]) REFERENCES [Suppliers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_TechnicianAttendances_Technicians_TechnicianId', N'F') IS NULL
    ALTER TABLE [TechnicianAttendances] ADD CONSTRAINT [FK_TechnicianAttendances_Technicians_TechnicianId] FOREIGN KEY ([TechnicianId]) REFERENCES [Technicians] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_TechnicianPayrollEntries_TechnicianPayrollPeriods_TechnicianPayrollPeriodId', N'F') IS NULL
    ALTER TABLE [TechnicianPayrollEntries] ADD CONSTRAINT [FK_TechnicianPayrollEntries_TechnicianPayrollPeriods_TechnicianPayrollPeriodId] FOREIGN KEY ([TechnicianPayrollPeriodId]) REFERENCES [TechnicianPayrollPeriods] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_TechnicianPayrollEntries_Technicians_TechnicianId', N'F') IS NULL
    ALTER TABLE [TechnicianPayrollEntries] ADD CONSTRAINT [FK_TechnicianPayrollEntries_Technicians_TechnicianId] FOREIGN KEY ([TechnicianId]) REFERENCES [Technicians] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_UserRoles_Roles_RoleId', N'F') IS NULL
    ALTER TABLE [UserRoles] ADD CONSTRAINT [FK_UserRoles_Roles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [Roles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_UserRoles_Users_UserId', N'F') IS NULL
    ALTER TABLE [UserRoles] ADD CONSTRAINT [FK_UserRoles_Users_UserId] FOREIGN KEY ([UserId]) REFERENCES [Users] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Appointments_Customers_CustomerId', N'F') IS NULL
    ALTER TABLE [Appointments] ADD CONSTRAINT [FK_Appointments_Customers_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Appointments_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [Appointments] ADD CONSTRAINT [FK_Appointments_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_CustomerContactLogs_Customers_CustomerId', N'F') IS NULL
    ALTER TABLE [CustomerContactLogs] ADD CONSTRAINT [FK_CustomerContactLogs_Customers_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_CustomerContactLogs_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [CustomerContactLogs] ADD CONSTRAINT [FK_CustomerContactLogs_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_DocumentRecords_Customers_CustomerId', N'F') IS NULL
    ALTER TABLE [DocumentRecords] ADD CONSTRAINT [FK_DocumentRecords_Customers_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_DocumentRecords_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [DocumentRecords] ADD CONSTRAINT [FK_DocumentRecords_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_MaintenanceReminders_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [MaintenanceReminders] ADD CONSTRAINT [FK_MaintenanceReminders_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_ServiceFollowUps_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [ServiceFollowUps] ADD CONSTRAINT [FK_ServiceFollowUps_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleMaintenancePlans_MaintenancePlans_MaintenancePlanId', N'F') IS NULL
    ALTER TABLE [VehicleMaintenancePlans] ADD CONSTRAINT [FK_VehicleMaintenancePlans_MaintenancePlans_MaintenancePlanId] FOREIGN KEY ([MaintenancePlanId]) REFERENCES [MaintenancePlans] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleMaintenancePlans_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [VehicleMaintenancePlans] ADD CONSTRAINT [FK_VehicleMaintenancePlans_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleReceptions_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [VehicleReceptions] ADD CONSTRAINT [FK_VehicleReceptions_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Warranties_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [Warranties] ADD CONSTRAINT [FK_Warranties_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_PurchaseOrderItems_InventoryItems_InventoryItemId', N'F') IS NULL
    ALTER TABLE [PurchaseOrderItems] ADD CONSTRAINT [FK_PurchaseOrderItems_InventoryItems_InventoryItemId] FOREIGN KEY ([InventoryItemId]) REFERENCES [InventoryItems] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_PurchaseOrderItems_PurchaseOrders_PurchaseOrderId', N'F') IS NULL
    ALTER TABLE [PurchaseOrderItems] ADD CONSTRAINT [FK_PurchaseOrderItems_PurchaseOrders_PurchaseOrderId] FOREIGN KEY ([PurchaseOrderId]) REFERENCES [PurchaseOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_SupplierPayments_SupplierPayables_SupplierPayableId', N'F') IS NULL
    ALTER TABLE [SupplierPayments] ADD CONSTRAINT [FK_SupplierPayments_SupplierPayables_SupplierPayableId] FOREIGN KEY ([SupplierPayableId]) REFERENCES [SupplierPayables] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_ReceptionPhotos_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [ReceptionPhotos] ADD CONSTRAINT [FK_ReceptionPhotos_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleCustodyRecords_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [VehicleCustodyRecords] ADD CONSTRAINT [FK_VehicleCustodyRecords_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleCustodyRecords_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [VehicleCustodyRecords] ADD CONSTRAINT [FK_VehicleCustodyRecords_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleInspections_Users_InspectedByUserId', N'F') IS NULL
    ALTER TABLE [VehicleInspections] ADD CONSTRAINT [FK_VehicleInspections_Users_InspectedByUserId] FOREIGN KEY ([InspectedByUserId]) REFERENCES [Users] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleInspections_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [VehicleInspections] ADD CONSTRAINT [FK_VehicleInspections_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_InspectionItems_VehicleInspections_VehicleInspectionId', N'F') IS NULL
    ALTER TABLE [InspectionItems] ADD CONSTRAINT [FK_InspectionItems_VehicleInspections_VehicleInspectionId] FOREIGN KEY ([VehicleInspectionId]) REFERENCES [VehicleInspections] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDiagnostics_Users_DiagnosedByUserId', N'F') IS NULL
    ALTER TABLE [VehicleDiagnostics] ADD CONSTRAINT [FK_VehicleDiagnostics_Users_DiagnosedByUserId] FOREIGN KEY ([DiagnosedByUserId]) REFERENCES [Users] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDiagnostics_VehicleInspections_VehicleInspectionId', N'F') IS NULL
    ALTER TABLE [VehicleDiagnostics] ADD CONSTRAINT [FK_VehicleDiagnostics_VehicleInspections_VehicleInspectionId] FOREIGN KEY ([VehicleInspectionId]) REFERENCES [VehicleInspections] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDiagnostics_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [VehicleDiagnostics] ADD CONSTRAINT [FK_VehicleDiagnostics_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_InspectionPhotos_InspectionItems_InspectionItemId', N'F') IS NULL
    ALTER TABLE [InspectionPhotos] ADD CONSTRAINT [FK_InspectionPhotos_InspectionItems_InspectionItemId] FOREIGN KEY ([InspectionItemId]) REFERENCES [InspectionItems] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Quotes_Users_CreatedByUserId', N'F') IS NULL
    ALTER TABLE [Quotes] ADD CONSTRAINT [FK_Quotes_Users_CreatedByUserId] FOREIGN KEY ([CreatedByUserId]) REFERENCES [Users] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Quotes_VehicleDiagnostics_VehicleDiagnosticId', N'F') IS NULL
    ALTER TABLE [Quotes] ADD CONSTRAINT [FK_Quotes_VehicleDiagnostics_VehicleDiagnosticId] FOREIGN KEY ([VehicleDiagnosticId]) REFERENCES [VehicleDiagnostics] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Quotes_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [Quotes] ADD CONSTRAINT [FK_Quotes_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDiagnosticCodes_VehicleDiagnostics_VehicleDiagnosticId', N'F') IS NULL
    ALTER TABLE [VehicleDiagnosticCodes] ADD CONSTRAINT [FK_VehicleDiagnosticCodes_VehicleDiagnostics_VehicleDiagnosticId] FOREIGN KEY ([VehicleDiagnosticId]) REFERENCES [VehicleDiagnostics] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_QuoteItems_Quotes_QuoteId', N'F') IS NULL
    ALTER TABLE [QuoteItems] ADD CONSTRAINT [FK_QuoteItems_Quotes_QuoteId] FOREIGN KEY ([QuoteId]) REFERENCES [Quotes] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_ServiceAuthorizations_Customers_CustomerId', N'F') IS NULL
    ALTER TABLE [ServiceAuthorizations] ADD CONSTRAINT [FK_ServiceAuthorizations_Customers_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_ServiceAuthorizations_Quotes_QuoteId', N'F') IS NULL
    ALTER TABLE [ServiceAuthorizations] ADD CONSTRAINT [FK_ServiceAuthorizations_Quotes_QuoteId] FOREIGN KEY ([QuoteId]) REFERENCES [Quotes] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_WorkOrders_Quotes_QuoteId', N'F') IS NULL
    ALTER TABLE [WorkOrders] ADD CONSTRAINT [FK_WorkOrders_Quotes_QuoteId] FOREIGN KEY ([QuoteId]) REFERENCES [Quotes] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_WorkOrders_ServiceBays_ServiceBayId', N'F') IS NULL
    ALTER TABLE [WorkOrders] ADD CONSTRAINT [FK_WorkOrders_ServiceBays_ServiceBayId] FOREIGN KEY ([ServiceBayId]) REFERENCES [ServiceBays] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_WorkOrders_Technicians_TechnicianId', N'F') IS NULL
    ALTER TABLE [WorkOrders] ADD CONSTRAINT [FK_WorkOrders_Technicians_TechnicianId] FOREIGN KEY ([TechnicianId]) REFERENCES [Technicians] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_WorkOrders_VehicleReceptions_VehicleReceptionId', N'F') IS NULL
    ALTER TABLE [WorkOrders] ADD CONSTRAINT [FK_WorkOrders_VehicleReceptions_VehicleReceptionId] FOREIGN KEY ([VehicleReceptionId]) REFERENCES [VehicleReceptions] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Invoices_WorkOrders_WorkOrderId', N'F') IS NULL
    ALTER TABLE [Invoices] ADD CONSTRAINT [FK_Invoices_WorkOrders_WorkOrderId] FOREIGN KEY ([WorkOrderId]) REFERENCES [WorkOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_MaintenanceRecords_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [MaintenanceRecords] ADD CONSTRAINT [FK_MaintenanceRecords_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_MaintenanceRecords_WorkOrders_WorkOrderId', N'F') IS NULL
    ALTER TABLE [MaintenanceRecords] ADD CONSTRAINT [FK_MaintenanceRecords_WorkOrders_WorkOrderId] FOREIGN KEY ([WorkOrderId]) REFERENCES [WorkOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_QualityControlInspections_WorkOrders_WorkOrderId', N'F') IS NULL
    ALTER TABLE [QualityControlInspections] ADD CONSTRAINT [FK_QualityControlInspections_WorkOrders_WorkOrderId] FOREIGN KEY ([WorkOrderId]) REFERENCES [WorkOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDeliveries_Vehicles_VehicleId', N'F') IS NULL
    ALTER TABLE [VehicleDeliveries] ADD CONSTRAINT [FK_VehicleDeliveries_Vehicles_VehicleId] FOREIGN KEY ([VehicleId]) REFERENCES [Vehicles] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_VehicleDeliveries_WorkOrders_WorkOrderId', N'F') IS NULL
    ALTER TABLE [VehicleDeliveries] ADD CONSTRAINT [FK_VehicleDeliveries_WorkOrders_WorkOrderId] FOREIGN KEY ([WorkOrderId]) REFERENCES [WorkOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_WorkOrderItems_WorkOrders_WorkOrderId', N'F') IS NULL
    ALTER TABLE [WorkOrderItems] ADD CONSTRAINT [FK_WorkOrderItems_WorkOrders_WorkOrderId] FOREIGN KEY ([WorkOrderId]) REFERENCES [WorkOrders] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_InvoiceItems_Invoices_InvoiceId', N'F') IS NULL
    ALTER TABLE [InvoiceItems] ADD CONSTRAINT [FK_InvoiceItems_Invoices_InvoiceId] FOREIGN KEY ([InvoiceId]) REFERENCES [Invoices] ([Id]) ON DELETE NO ACTION;
GO

IF OBJECT_ID(N'dbo.FK_Payments_Invoices_InvoiceId', N'F') IS NULL
    ALTER TABLE [Payments] ADD CONSTRAINT [FK_Payments_Invoices_InvoiceId] FOREIGN KEY ([InvoiceId]) REFERENCES [Invoices] ([Id]) ON DELETE NO ACTION;
GO

IF NOT EXISTS (SELECT 1 FROM [Roles] WHERE [Name] = N'Administrador')
    INSERT INTO [Roles] ([Name], [Description]) VALUES (N'Administrador', N'Acceso completo al sistema');
GO

MERGE [Permissions] AS t
USING (VALUES
    (N'AGENDA.EDIT', N'Editar agenda'),
    (N'AGENDA.VIEW', N'Ver agenda'),
    (N'ATTENDANCE.EDIT', N'Editar asistencia'),
    (N'ATTENDANCE.VIEW', N'Ver asistencia'),
    (N'AUDIT.VIEW', N'Ver auditoría'),
    (N'BACKUP.CREATE', N'Crear respaldos'),
    (N'BACKUP.RESTORE', N'Restaurar respaldos'),
    (N'BACKUP.VIEW', N'Ver respaldos'),
    (N'BAYS.EDIT', N'Editar bahías'),
    (N'BAYS.VIEW', N'Ver bahías'),
    (N'CASH.EDIT', N'Editar caja'),
    (N'CASH.VIEW', N'Ver caja'),
    (N'CRM.EDIT', N'Editar CRM'),
    (N'CRM.VIEW', N'Ver CRM'),
    (N'CUSTOMERS.EDIT', N'Editar clientes'),
    (N'CUSTOMERS.VIEW', N'Ver clientes'),
    (N'CUSTOMER_APPROVAL.EDIT', N'Editar aprobaciones del cliente'),
    (N'CUSTOMER_APPROVAL.VIEW', N'Ver aprobaciones del cliente'),
    (N'DASHBOARD.VIEW', N'Ver panel principal'),
    (N'DATABASE.DIAGNOSTICS', N'Diagnosticar base de datos'),
    (N'DELIVERIES.EDIT', N'Editar entregas'),
    (N'DELIVERIES.VIEW', N'Ver entregas'),
    (N'DIAGNOSTICS.EDIT', N'Editar diagnósticos'),
    (N'DIAGNOSTICS.VIEW', N'Ver diagnósticos'),
    (N'DOCUMENTS.EDIT', N'Editar documentos'),
    (N'DOCUMENTS.VIEW', N'Ver documentos'),
    (N'ENVIRONMENT.DIAGNOSTICS', N'Diagnosticar entorno'),
    (N'EXPENSES.EDIT', N'Editar gastos'),
    (N'FINANCE.CONTROL.VIEW', N'Ver control financiero'),
    (N'FINANCE.VIEW', N'Ver finanzas'),
    (N'FOLLOWUP.EDIT', N'Editar seguimientos'),
    (N'FOLLOWUP.VIEW', N'Ver seguimientos'),
    (N'INSPECTIONS.EDIT', N'Editar inspecciones'),
    (N'INSPECTIONS.VIEW', N'Ver inspecciones'),
    (N'INVENTORY.EDIT', N'Editar inventario'),
    (N'INVENTORY.ISSUE', N'Despachar inventario'),
    (N'INVENTORY.VIEW', N'Ver inventario'),
    (N'INVOICES.EDIT', N'Editar facturas'),
    (N'INVOICES.VIEW', N'Ver facturas'),
    (N'MAINTENANCE.EDIT', N'Editar mantenimiento'),
    (N'MAINTENANCE.VIEW', N'Ver mantenimiento'),
    (N'MAINTENANCE_PLANS.EDIT', N'Editar planes de mantenimiento'),
    (N'MAINTENANCE_PLANS.VIEW', N'Ver planes de mantenimiento'),
    (N'NOTIFICATIONS.EDIT', N'Editar notificaciones'),
    (N'NOTIFICATIONS.VIEW', N'Ver notificaciones'),
    (N'PAYABLES.EDIT', N'Editar cuentas por pagar'),
    (N'PAYMENTS.EDIT', N'Editar pagos'),
    (N'PAYMENTS.VIEW', N'Ver pagos'),
    (N'PAYROLL.EDIT', N'Editar nómina'),
    (N'PAYROLL.VIEW', N'Ver nómina'),
    (N'PRODUCTION.VALIDATION', N'Validar producción'),
    (N'PURCHASES.EDIT', N'Editar compras'),
    (N'PURCHASES.RECEIVE', N'Recibir compras'),
    (N'PURCHASES.VIEW', N'Ver compras'),
    (N'QUALITYCONTROL.EDIT', N'Editar control de calidad'),
    (N'QUALITYCONTROL.VIEW', N'Ver control de calidad'),
    (N'QUOTES.APPROVE', N'Aprobar cotizaciones'),
    (N'QUOTES.EDIT', N'Editar cotizaciones'),
    (N'QUOTES.VIEW', N'Ver cotizaciones'),
    (N'RECEPTIONS.EDIT', N'Editar recepciones'),
    (N'RECEPTIONS.VIEW', N'Ver recepciones'),
    (N'REMINDERS.EDIT', N'Editar recordatorios'),
    (N'REPORTS.VIEW', N'Ver reportes'),
    (N'ROLES.VIEW', N'Ver roles'),
    (N'SECURITY.ADMIN', N'Administrar seguridad'),
    (N'SERVICE_CATALOG.EDIT', N'Editar catálogo de servicios'),
    (N'SERVICE_CATALOG.VIEW', N'Ver catálogo de servicios'),
    (N'SETTINGS.EDIT', N'Editar configuración'),
    (N'SETTINGS.VIEW', N'Ver configuración'),
    (N'SUPPLIERS.EDIT', N'Editar proveedores'),
    (N'SUPPLIERS.VIEW', N'Ver proveedores'),
    (N'TECHNICIANS.EDIT', N'Editar técnicos'),
    (N'TECHNICIANS.VIEW', N'Ver técnicos'),
    (N'USERS.VIEW', N'Ver usuarios'),
    (N'VEHICLES.EDIT', N'Editar vehículos'),
    (N'VEHICLES.VIEW', N'Ver vehículos'),
    (N'VEHICLE_CUSTODY.EDIT', N'Editar custodia de vehículos'),
    (N'VEHICLE_CUSTODY.VIEW', N'Ver custodia de vehículos'),
    (N'VEHICLE_INTELLIGENCE.VIEW', N'Ver inteligencia vehicular'),
    (N'WARRANTIES.EDIT', N'Editar garantías'),
    (N'WARRANTIES.VIEW', N'Ver garantías'),
    (N'WORKORDERS.EDIT', N'Editar órdenes de trabajo'),
    (N'WORKORDERS.VIEW', N'Ver órdenes de trabajo')
) AS s ([Code], [Name])
ON t.[Code] = s.[Code]
WHEN NOT MATCHED BY TARGET THEN
    INSERT ([Code], [Name]) VALUES (s.[Code], s.[Name]);
GO

MERGE [SystemSettings] AS t
USING (VALUES (N'System.SchemaVersion', N'37.1')) AS s ([Key], [Value])
ON t.[Key] = s.[Key]
WHEN MATCHED AND (t.[Value] IS NULL OR t.[Value] <> s.[Value]) THEN
    UPDATE SET [Value] = s.[Value], [UpdatedAtUtc] = SYSUTCDATETIME()
WHEN NOT MATCHED BY TARGET THEN
    INSERT ([Key], [Value], [UpdatedAtUtc]) VALUES (s.[Key], s.[Value], SYSUTCDATETIME());
GO
