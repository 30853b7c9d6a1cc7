/*
 * Runs an ordered series of read-only checks against the SQL Server database and collects each
 * outcome as an item in one report. RunAsync opens a single context from the factory and returns
 * the partial report early if the connection fails or any critical table is missing, so that later
 * queries never touch absent tables. Past that point every check runs whatever the earlier ones
 * found. Most checks are scalar COUNT queries through SqlQueryRaw, with the single column aliased
 * Value. Each check has a fixed blocking flag: blocking checks report ERROR on failure, and
 * non-blocking ones report ADVERTENCIA.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Threading; using System.Threading.Tasks; using LorveVo.Data; using Microsoft.Data.SqlClient; using Microsoft.EntityFrameworkCore; using LorveVo.Core.Entities; namespace LorveVo.Services;
/// <summary>
/// CriticalTables holds 34 names that are probed as user tables ('U'), and its Length is quoted in
/// the OK message. RequiredSchemaVersion must equal the stored setting exactly. The success text in
/// RunAsync repeats the same version literal, so changing the constant means editing that message
/// too.
/// </summary>
public sealed class ProductionValidationService{private readonly DbContextFactory _dbFactory;private const string RequiredSchemaVersion="37.1";private static readonly string[]CriticalTables=new[]{"Users","Roles","Permissions","Customers","Vehicles","VehicleReceptions","VehicleInspections","VehicleDiagnostics","Quotes","WorkOrders","InventoryItems","Invoices","Payments","CashSessions","Warranties","MaintenanceRecords","VehicleDeliveries","Appointments","Expenses","SupplierPayables","SupplierPayments","CrmCampaigns","CustomerContactLogs","SystemNotifications","ServiceAuthorizations","DocumentRecords","ServiceCatalogItems","MaintenancePlans","MaintenancePlanItems","VehicleMaintenancePlans","TechnicianAttendances","VehicleCustodyRecords","AuditLogs","SystemSettings"};
public ProductionValidationService(DbContextFactory dbFactory){_dbFactory=dbFactory;}
/// <summary>
/// The context is disposed on every return path by await using. If CanConnectAsync throws, the
/// exception message becomes a blocking ERROR item instead of propagating, and both failure paths
/// return a report holding only this single item.
/// </summary>
public async Task<ProductionValidationReport>RunAsync(CancellationToken cancellationToken=default){var report=new ProductionValidationReport();await using var db=_dbFactory.Create();try{var connected=await db.Database.CanConnectAsync(cancellationToken);Add(report,"Base de datos","Conexión SQL Server",connected?"OK":"ERROR",connected?"Conexión establecida correctamente.":"No fue posible conectar con SQL Server.",true);if(!connected)return report;}catch(Exception ex){Add(report,"Base de datos","Conexión SQL Server","ERROR",ex.Message,true);return report;}
// Each name is sent as the {0} parameter, so it is never spliced into the SQL text. This costs one
// round trip per table, and only the count of missing tables is kept, not which ones are missing.
int missingTables=0;foreach(string t in CriticalTables){int n=await db.Database.SqlQueryRaw<int>("SELECT CAST(CASE WHEN OBJECT_ID({0}, 'U') IS NULL THEN 0 ELSE 1 END AS int) AS [Value]",t).SingleAsync(cancellationToken);if(n==0)missingTables++;}
Add(report,"Base de datos","Tablas críticas",missingTables==0?"OK":"ERROR",missingTables==0?$"{CriticalTables.Length} tablas críticas presentes.":$"Faltan {missingTables} tablas críticas.",true);
// This records a second blocking item and then stops, so none of the checks below run when any
// table is absent.
if(missingTables>0){Add(report,"Base de datos","Continuidad de validación","ERROR","La validación profunda se detuvo para evitar consultas sobre tablas inexistentes.",true);return report;}
// SingleOrDefaultAsync yields null when the key row is missing, which is reported as "no
// definido", and it throws if the key appears more than once. The ordinal match is exact, so
// "37.10" or " 37.1" fails.
var schemaVersion=await db.SystemSettings.AsNoTracking().Where(x=>x.Key=="System.SchemaVersion").Select(x=>x.Value).SingleOrDefaultAsync(cancellationToken);bool schemaOk=string.Equals(schemaVersion,RequiredSchemaVersion,StringComparison.Ordinal);Add(report,"Base de datos","Versión de esquema",schemaOk?"OK":"ERROR",schemaOk?"Esquema SQL 37.1 confirmado.":$"Esquema detectado: {schemaVersion??"no definido"}; requerido: {RequiredSchemaVersion}.",true);
// This counts active users who hold at least one active role named exactly Administrador. Because
// EXISTS is used, a user with duplicate role rows is still counted once.
var admins=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM Users u
WHERE u.IsActive = 1 AND EXISTS (
    SELECT 1 FROM UserRoles ur
    INNER JOIN Roles r ON r.Id = ur.RoleId
    WHERE ur.UserId = u.Id AND r.IsActive = 1 AND r.Name = N'Administrador')
""").SingleAsync(cancellationToken);Add(report,"Seguridad","Administrador activo",admins>0?"OK":"ERROR",admins>0?$"Administradores activos: {admins}.":"No existe ningún Administrador activo.",true);
// This counts any active user with no role at all. It only warns and does not block.
var usersWithoutRole=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value] FROM Users u
WHERE u.IsActive = 1 AND NOT EXISTS (SELECT 1 FROM UserRoles ur WHERE ur.UserId = u.Id)
""").SingleAsync(cancellationToken);Add(report,"Seguridad","Usuarios activos con rol",usersWithoutRole==0?"OK":"ADVERTENCIA",usersWithoutRole==0?"Todos los usuarios activos tienen al menos un rol.":$"Usuarios activos sin rol: {usersWithoutRole}.",false);
// Items at exactly zero stock pass; only strictly negative quantities count.
var stockNeg=await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM InventoryItems WHERE StockQuantity < 0").SingleAsync(cancellationToken);Add(report,"Inventario","Existencias negativas",stockNeg==0?"OK":"ERROR",stockNeg==0?"No existen artículos con stock negativo.":$"Artículos con stock negativo: {stockNeg}.",true);
// The CASE folds zero or one open session into 0, so a single open register passes. With three
// sessions lacking ClosedAtUtc, the value is 3 and is reported as the conflict count.
var cashOpen=await db.Database.SqlQueryRaw<int>("""
SELECT CASE WHEN COUNT(*) <= 1 THEN 0 ELSE COUNT(*) END AS [Value]
FROM CashSessions WHERE ClosedAtUtc IS NULL
""").SingleAsync(cancellationToken);Add(report,"Finanzas","Caja abierta única",cashOpen==0?"OK":"ERROR",cashOpen==0?"No hay sesiones de caja abiertas simultáneamente.":$"Sesiones de caja abiertas simultáneamente: {cashOpen}.",true);
// A one-cent tolerance absorbs rounding. For example, with Total 100 and Paid 40, a BalanceDue of
// 60.005 passes (difference 0.005), while 59.98 is flagged (difference 0.02). Balances down to
// -0.01 are also tolerated.
var invProblems=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM Invoices
WHERE ABS((TotalAmount - PaidAmount) - BalanceDue) > 0.01
   OR PaidAmount < 0 OR BalanceDue < -0.01
""").SingleAsync(cancellationToken);Add(report,"Finanzas","Integridad de facturas",invProblems==0?"OK":"ERROR",invProblems==0?"Totales, pagos y balances son consistentes.":$"Facturas con inconsistencia matemática: {invProblems}.",true);
// This applies the same one-cent rule as invoices, but with OriginalAmount in place of
// TotalAmount.
var payProblems=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM SupplierPayables
WHERE ABS((OriginalAmount - PaidAmount) - BalanceDue) > 0.01
   OR PaidAmount < 0 OR BalanceDue < -0.01
""").SingleAsync(cancellationToken);Add(report,"Finanzas","Integridad de cuentas por pagar",payProblems==0?"OK":"ERROR",payProblems==0?"Montos pagados y balances de proveedores son consistentes.":$"Cuentas por pagar con inconsistencia matemática: {payProblems}.",true);
// The result counts bays, not work orders: a bay shared by three active orders adds 1. Only the
// four listed status strings count as active, and they must match exactly.
var bayConflicts=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value] FROM (
    SELECT ServiceBayId FROM WorkOrders
    WHERE ServiceBayId IS NOT NULL AND Status IN (N'Asignada',N'Esperando piezas',N'En reparación',N'Control de calidad')
    GROUP BY ServiceBayId HAVING COUNT(*) > 1
) x
""").SingleAsync(cancellationToken);Add(report,"Taller","Asignación exclusiva de bahías",bayConflicts==0?"OK":"ERROR",bayConflicts==0?"No hay bahías asignadas a múltiples OT activas.":$"Bahías con conflicto: {bayConflicts}.",true);
// The reference list is fetched only when the count is nonzero. It holds at most five quote
// numbers, sorted by QuoteNumber, while the message still states the full count.
var approvedWithoutWo=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM Quotes q
WHERE q.Status = N'Aprobada' AND NOT EXISTS (SELECT 1 FROM WorkOrders w WHERE w.QuoteId = q.Id)
""").SingleAsync(cancellationToken);if(approvedWithoutWo==0)Add(report,"Flujo operativo","Cotizaciones aprobadas sin OT","OK","Todas las cotizaciones aprobadas tienen seguimiento en OT.",false);else{var examples=await db.Quotes.AsNoTracking().Where(q=>q.Status=="Aprobada"&&!db.WorkOrders.Any(w=>w.QuoteId==q.Id)).OrderBy(q=>q.QuoteNumber).Select(q=>q.QuoteNumber).Take(5).ToArrayAsync(cancellationToken);Add(report,"Flujo operativo","Cotizaciones aprobadas sin OT","ADVERTENCIA",$"Cotizaciones aprobadas pendientes de convertir a OT: {approvedWithoutWo}. Referencias: {string.Join(", ",examples)}.",false);}
// This only warns. Work orders in Completada or Entregada status with no invoice row referencing
// them are counted.
var woWithoutInvoice=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM WorkOrders w
WHERE w.Status IN (N'Completada', N'Entregada')
AND NOT EXISTS (SELECT 1 FROM Invoices i WHERE i.WorkOrderId = w.Id)
""").SingleAsync(cancellationToken);Add(report,"Flujo operativo","OT finalizadas sin factura",woWithoutInvoice==0?"OK":"ADVERTENCIA",woWithoutInvoice==0?"Todas las OT finalizadas tienen factura.":$"OT finalizadas sin factura: {woWithoutInvoice}.",false);
// Zero-minute appointments are treated as invalid, the same as negative ones.
var badDurations=await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM Appointments WHERE DurationMinutes <= 0").SingleAsync(cancellationToken);Add(report,"Agenda","Duración válida de citas",badDurations==0?"OK":"ERROR",badDurations==0?"Todas las citas tienen duración válida.":$"Citas con duración inválida: {badDurations}.",true);
// Only active documents are checked. The expected 64 characters matches a hex-encoded SHA-256
// digest, and note that LEN ignores trailing spaces. A path that is null, empty or only spaces
// fails through the NULLIF/TRIM test.
var invalidDocuments=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM DocumentRecords
WHERE IsActive = 1 AND (SizeBytes <= 0 OR LEN(Sha256) <> 64 OR NULLIF(LTRIM(RTRIM(RelativePath)), N'') IS NULL)
""").SingleAsync(cancellationToken);Add(report,"Documentos","Integridad documental",invalidDocuments==0?"OK":"ERROR",invalidDocuments==0?"Metadatos, tamaño y huella SHA-256 son consistentes.":$"Documentos con metadatos inválidos: {invalidDocuments}.",true);
// Inactive catalog entries are skipped. Zero price or zero hours is allowed, but a blank or
// whitespace-only Code or Name is not.
var invalidCatalog=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM ServiceCatalogItems
WHERE IsActive = 1 AND (DefaultPrice < 0 OR StandardHours < 0 OR NULLIF(LTRIM(RTRIM(Code)), N'') IS NULL OR NULLIF(LTRIM(RTRIM(Name)), N'') IS NULL)
""").SingleAsync(cancellationToken);Add(report,"Catálogo","Integridad del tarifario",invalidCatalog==0?"OK":"ERROR",invalidCatalog==0?"Códigos, nombres, horas y precios del catálogo son válidos.":$"Servicios de catálogo con datos inválidos: {invalidCatalog}.",true);
// Breaks over 720 minutes are flagged. A shift whose ClockOutUtc equals ClockInUtc is invalid,
// while open shifts (ClockOutUtc null) pass the time test.
var invalidAtt=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM TechnicianAttendances
WHERE IsActive = 1 AND (BreakMinutes < 0 OR BreakMinutes > 720 OR (ClockOutUtc IS NOT NULL AND ClockOutUtc <= ClockInUtc))
""").SingleAsync(cancellationToken);Add(report,"Asistencia","Integridad de jornadas",invalidAtt==0?"OK":"ERROR",invalidAtt==0?"Entradas, salidas y pausas de técnicos son consistentes.":$"Jornadas inválidas: {invalidAtt}.",true);
// This counts technicians, not rows: a technician with three open active shifts adds 1.
var openDuplicates=await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM (SELECT TechnicianId FROM TechnicianAttendances WHERE IsActive=1 AND ClockOutUtc IS NULL GROUP BY TechnicianId HAVING COUNT(*)>1) x").SingleAsync(cancellationToken);Add(report,"Asistencia","Jornada abierta única",openDuplicates==0?"OK":"ERROR",openDuplicates==0?"Cada técnico tiene como máximo una jornada abierta.":$"Técnicos con jornadas abiertas duplicadas: {openDuplicates}.",true);
// Released records need a release time no earlier than receipt and a releasing user. An unreleased
// record needs only a non-blank ParkingZone and a ReceivedAtUtc.
var invalidCustody=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value]
FROM VehicleCustodyRecords
WHERE IsActive = 1 AND (
    NULLIF(LTRIM(RTRIM(ParkingZone)), N'') IS NULL
    OR ReceivedAtUtc IS NULL
    OR (ReleasedAtUtc IS NOT NULL AND ReleasedAtUtc < ReceivedAtUtc)
    OR (ReleasedAtUtc IS NOT NULL AND ReleasedByUserId IS NULL)
)
""").SingleAsync(cancellationToken);Add(report,"Custodia","Integridad de patio y llaves",invalidCustody==0?"OK":"ERROR",invalidCustody==0?"Las custodias activas conservan ubicación, fechas y cierre auditables.":$"Registros de custodia inválidos: {invalidCustody}.",true);
// This counts vehicles that have more than one active custody with no release time.
var openVehicleDup=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value] FROM (
    SELECT VehicleId
    FROM VehicleCustodyRecords
    WHERE IsActive = 1 AND ReleasedAtUtc IS NULL
    GROUP BY VehicleId HAVING COUNT(*) > 1
) x
""").SingleAsync(cancellationToken);Add(report,"Custodia","Custodia abierta única por vehículo",openVehicleDup==0?"OK":"ERROR",openVehicleDup==0?"Cada vehículo tiene como máximo una custodia abierta.":$"Vehículos con custodias abiertas duplicadas: {openVehicleDup}.",true);
// Blank or null key tags are excluded before grouping, so many open custodies without a tag do not
// register as duplicates.
var duplicateKeys=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS [Value] FROM (
    SELECT KeyTag
    FROM VehicleCustodyRecords
    WHERE IsActive = 1 AND ReleasedAtUtc IS NULL AND NULLIF(LTRIM(RTRIM(KeyTag)), N'') IS NOT NULL
    GROUP BY KeyTag HAVING COUNT(*) > 1
) x
""").SingleAsync(cancellationToken);Add(report,"Custodia","Identificador de llave único",duplicateKeys==0?"OK":"ERROR",duplicateKeys==0?"No existen identificadores de llave activos duplicados.":$"Identificadores de llave activos duplicados: {duplicateKeys}.",true);
// This counts every audit row, active or not. An empty log only warns and does not block.
var audit=await db.AuditLogs.AsNoTracking().CountAsync(cancellationToken);Add(report,"Auditoría","Registro de actividad",audit>0?"OK":"ADVERTENCIA",audit>0?$"Registros de auditoría existentes: {audit}.":"Todavía no existen registros de auditoría.",false);
return report;}
/// <summary>
/// Items are appended in call order, so the report lists checks in the sequence RunAsync performs
/// them.
/// </summary>
private static void Add(ProductionValidationReport report,string area,string check,string status,string detail,bool blocking)=>report.Items.Add(new ProductionValidationItem{Area=area,Check=check,Status=status,Detail=detail,IsBlocking=blocking});}
