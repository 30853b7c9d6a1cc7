/*
 * Keeps inventory items, suppliers, purchase orders and the stock movement ledger, opening a new
 * database context from the factory for each call and disposing it at the end of that call. Reads
 * use no-tracking queries and either return detached entities or project rows into list models.
 * Each write first checks a permission through ServicePermissionGuard, trims and checks its input,
 * saves, and only then writes an audit entry, so an audit failure does not undo saved data. In
 * this class stock quantities change only in AdjustStockAsync, ReceivePurchaseAsync and
 * IssueWorkOrderPartsAsync, and each of them adds a StockMovement that records the resulting
 * balance. Validation problems come back as failed OperationResult values, while an update whose
 * record cannot be found throws InvalidOperationException.
 */
using LorveVo.Core.Entities;
using LorveVo.Data;
using LorveVo.Services.Models;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace LorveVo.Services;

public sealed class InventoryService
{
    /// <summary>
    /// Used only to create short-lived contexts, so no tracked entity is shared between calls or
    /// between concurrent requests.
    /// </summary>
    private readonly DbContextFactory _dbFactory;
    private readonly AuditService _auditService;

    public InventoryService(DbContextFactory dbFactory, AuditService auditService)
    {
        _dbFactory = dbFactory;
        _auditService = auditService;
    }

    /// <summary>
    /// Turns null, empty or blank input into an empty string and trims the rest, for example "  ab
    /// " becomes "ab", so later length checks and Contains filters never see null.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Loads every SKU into memory and passes the whole list to the generator with the prefix "ART"
    /// and width 6, so the work grows with the size of the item table.
    /// </summary>
    public async Task<string> GetNextItemCodeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var existing = await db.InventoryItems.AsNoTracking().Select(x => x.Sku).ToListAsync(cancellationToken);
        return SequentialCodeGenerator.Next("ART", existing, 6);
    }

    public async Task<string> GetNextSupplierCodeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        var existing = await db.Suppliers.AsNoTracking().Select(x => x.Code).ToListAsync(cancellationToken);
        return SequentialCodeGenerator.Next("PRV", existing, 6);
    }

    /// <summary>
    /// Runs each figure as its own query on the same context; the sums are cast to nullable decimal
    /// so that an empty set gives null and falls back to 0 instead of failing.
    /// </summary>
    public async Task<InventorySummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return new InventorySummary
        {
            ActiveItems = await db.InventoryItems.CountAsync(x => x.IsActive, cancellationToken),
            LowStockItems = await db.InventoryItems.CountAsync(x => x.IsActive && x.StockQuantity <= x.MinimumStock, cancellationToken),
            StockUnits = await db.InventoryItems.Where(x => x.IsActive).SumAsync(x => (decimal?)x.StockQuantity, cancellationToken) ?? 0,
            InventoryCostValue = await db.InventoryItems.Where(x => x.IsActive).SumAsync(x => (decimal?)(x.StockQuantity * x.CostPrice), cancellationToken) ?? 0,
            ActiveSuppliers = await db.Suppliers.CountAsync(x => x.IsActive, cancellationToken),
            OpenPurchases = await db.PurchaseOrders.CountAsync(x => x.IsActive && x.Status != "Recibida" && x.Status != "Cancelada", cancellationToken)
        };
    }

    /// <summary>
    /// An empty or blank search term applies no text filter, so the whole catalogue comes back
    /// sorted by name, inactive items included.
    /// </summary>
    public async Task<IReadOnlyList<InventoryItemListItem>> SearchItemsAsync(string? search = null, bool lowStockOnly = false, CancellationToken cancellationToken = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.InventoryItems.AsNoTracking().AsQueryable();
        if (term.Length > 0)
        {
            // Contains is translated to a database pattern match, so case sensitivity follows the
            // column collation rather than C# string rules.
            query = query.Where(x => x.Sku.Contains(term) || x.Name.Contains(term) || x.Category.Contains(term) || x.Brand.Contains(term) || x.Location.Contains(term));
        }

        if (lowStockOnly)
        {
            // The low-stock filter also restricts the list to active items, while the plain search
            // leaves inactive ones in.
            query = query.Where(x => x.IsActive && x.StockQuantity <= x.MinimumStock);
        }

        return await query.OrderBy(x => x.Name).Select(x => new InventoryItemListItem
        {
            Id = x.Id,
            Sku = x.Sku,
            Name = x.Name,
            Category = x.Category,
            Brand = x.Brand,
            StockQuantity = x.StockQuantity,
            MinimumStock = x.MinimumStock,
            CostPrice = x.CostPrice,
            SalePrice = x.SalePrice,
            Location = x.Location,
            IsActive = x.IsActive
        }).ToListAsync(cancellationToken);
    }

    public async Task<InventoryItem?> GetItemAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.InventoryItems.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Trims and uppercases the caller's object in place, so after the call it holds the stored
    /// form of each text field even when validation fails.
    /// </summary>
    public async Task<OperationResult<int>> SaveItemAsync(InventoryItem value, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INVENTORY.EDIT", cancellationToken);
        value.Sku = Clean(value.Sku).ToUpperInvariant();
        value.Name = Clean(value.Name);
        value.Category = Clean(value.Category);
        value.Brand = Clean(value.Brand);
        value.Unit = Clean(value.Unit);
        value.Location = Clean(value.Location);
        value.Notes = Clean(value.Notes);

        // After cleaning, a blank SKU or name has length 0, so this one check covers missing
        // values as well as single-character ones.
        if (value.Sku.Length < 2 || value.Name.Length < 2)
        {
            return OperationResult<int>.Fail("SKU y nombre son obligatorios.");
        }

        if (value.CostPrice < 0 || value.SalePrice < 0 || value.MinimumStock < 0)
        {
            return OperationResult<int>.Fail("Costos, precios y stock mínimo no pueden ser negativos.");
        }

        await using var db = _dbFactory.Create();
        // On create value.Id is 0, so the check compares against every existing item; on update
        // the item itself is excluded so it can keep its own SKU.
        if (await db.InventoryItems.AnyAsync(x => x.Sku == value.Sku && x.Id != value.Id, cancellationToken))
        {
            return OperationResult<int>.Fail("Ya existe un artículo con ese SKU.");
        }

        InventoryItem entity;
        string action;
        if (value.Id == 0)
        {
            entity = value;
            // A new item always starts at zero stock whatever the caller sent, so opening stock
            // has to come from an adjustment or a purchase receipt, which leave a movement record.
            entity.StockQuantity = 0;
            entity.CreatedAtUtc = DateTime.UtcNow;
            db.InventoryItems.Add(entity);
            action = "CREATE";
        }
        else
        {
            // The tracked row is loaded and copied field by field; StockQuantity and CreatedAtUtc
            // are not copied, so an edit form cannot overwrite stock or the creation time.
            entity = await db.InventoryItems.FirstOrDefaultAsync(x => x.Id == value.Id, cancellationToken) ?? throw new InvalidOperationException("Artículo no encontrado.");
            if (value.RowVersion is { Length: > 0 })
            {
                // Setting the original RowVersion to the value the caller loaded makes the save
                // compare against that version, so a row changed by someone else since then raises
                // DbUpdateConcurrencyException below; an empty or missing version skips this
                // check.
                db.Entry(entity).Property(x => x.RowVersion).OriginalValue = value.RowVersion;
            }
            entity.Sku = value.Sku;
            entity.Name = value.Name;
            entity.Category = value.Category;
            entity.Brand = value.Brand;
            entity.Unit = value.Unit;
            entity.CostPrice = value.CostPrice;
            entity.SalePrice = value.SalePrice;
            entity.MinimumStock = value.MinimumStock;
            entity.Location = value.Location;
            entity.Notes = value.Notes;
            entity.IsActive = value.IsActive;
            entity.UpdatedAtUtc = DateTime.UtcNow;
            action = "UPDATE";
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            return OperationResult<int>.Fail("El artículo fue modificado por otro usuario. Recárguelo antes de guardar nuevamente.");
        }

        await _auditService.WriteAsync(userId, action, nameof(InventoryItem), entity.Id.ToString(), $"{entity.Sku} · {entity.Name}", cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    /// <summary>
    /// A positive delta adds stock and a negative one removes it; the item must be active.
    /// </summary>
    public async Task<OperationResult> AdjustStockAsync(int itemId, decimal quantityDelta, string? notes, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INVENTORY.EDIT", cancellationToken);

        if (quantityDelta == 0)
        {
            return OperationResult.Fail("Indique una cantidad diferente de cero.");
        }

        await using var db = _dbFactory.Create();
        var item = await db.InventoryItems.FirstOrDefaultAsync(x => x.Id == itemId && x.IsActive, cancellationToken);
        if (item is null)
        {
            return OperationResult.Fail("Artículo no encontrado.");
        }

        // Example: stock 3 with delta -5 gives -2 and is refused, while delta -3 leaves exactly 0
        // and is allowed.
        var newBalance = item.StockQuantity + quantityDelta;
        if (newBalance < 0)
        {
            return OperationResult.Fail("El ajuste dejaría el inventario en negativo.");
        }

        item.StockQuantity = newBalance;
        item.UpdatedAtUtc = DateTime.UtcNow;
        // The movement records the signed delta, the balance after it and the item's current cost,
        // so the ledger can be read back without recomputing balances.
        db.StockMovements.Add(new StockMovement
        {
            InventoryItemId = item.Id,
            MovementType = quantityDelta > 0 ? "Ajuste entrada" : "Ajuste salida",
            Quantity = quantityDelta,
            BalanceAfter = newBalance,
            UnitCost = item.CostPrice,
            ReferenceType = "Ajuste",
            ReferenceNumber = "AJUSTE",
            Notes = Clean(notes),
            CreatedByUserId = userId
        });

        // Item and movement are written in one SaveChanges call, so they are stored together or
        // not at all.
        await db.SaveChangesAsync(cancellationToken);
        // The custom format always shows a sign, so 2.5 is written as "+2.5" and -3 as "-3".
        await _auditService.WriteAsync(userId, "STOCK_ADJUST", nameof(InventoryItem), item.Id.ToString(), $"{item.Sku} · {quantityDelta:+0.##;-0.##;0} · saldo {newBalance:0.##}", cancellationToken);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Same pattern as SearchItemsAsync: a blank term returns every supplier, active or not,
    /// ordered by company name.
    /// </summary>
    public async Task<IReadOnlyList<SupplierListItem>> SearchSuppliersAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.Suppliers.AsNoTracking().AsQueryable();
        if (term.Length > 0)
        {
            query = query.Where(x => x.Code.Contains(term) || x.CompanyName.Contains(term) || x.ContactName.Contains(term) || x.Phone.Contains(term) || x.Email.Contains(term));
        }

        return await query.OrderBy(x => x.CompanyName).Select(x => new SupplierListItem
        {
            Id = x.Id,
            Code = x.Code,
            CompanyName = x.CompanyName,
            ContactName = x.ContactName,
            Phone = x.Phone,
            Email = x.Email,
            IsActive = x.IsActive
        }).ToListAsync(cancellationToken);
    }

    public async Task<Supplier?> GetSupplierAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Mirrors SaveItemAsync: it mutates the caller's object, requires a code and company name of
    /// at least two characters after trimming, and keeps codes unique; unlike items there is no row
    /// version check here.
    /// </summary>
    public async Task<OperationResult<int>> SaveSupplierAsync(Supplier value, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "SUPPLIERS.EDIT", cancellationToken);
        value.Code = Clean(value.Code).ToUpperInvariant();
        value.CompanyName = Clean(value.CompanyName);
        value.ContactName = Clean(value.ContactName);
        value.Phone = Clean(value.Phone);
        value.Email = Clean(value.Email);
        value.Address = Clean(value.Address);
        value.TaxId = Clean(value.TaxId);
        value.Notes = Clean(value.Notes);

        if (value.Code.Length < 2 || value.CompanyName.Length < 2)
        {
            return OperationResult<int>.Fail("Código y nombre de proveedor son obligatorios.");
        }

        await using var db = _dbFactory.Create();
        if (await db.Suppliers.AnyAsync(x => x.Code == value.Code && x.Id != value.Id, cancellationToken))
        {
            return OperationResult<int>.Fail("Ya existe un proveedor con ese código.");
        }

        Supplier entity;
        string action;
        if (value.Id == 0)
        {
            entity = value;
            entity.CreatedAtUtc = DateTime.UtcNow;
            db.Suppliers.Add(entity);
            action = "CREATE";
        }
        else
        {
            // Only the editable fields are copied onto the tracked row, so CreatedAtUtc keeps its
            // stored value.
            entity = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == value.Id, cancellationToken) ?? throw new InvalidOperationException("Proveedor no encontrado.");
            entity.Code = value.Code;
            entity.CompanyName = value.CompanyName;
            entity.ContactName = value.ContactName;
            entity.Phone = value.Phone;
            entity.Email = value.Email;
            entity.Address = value.Address;
            entity.TaxId = value.TaxId;
            entity.Notes = value.Notes;
            entity.IsActive = value.IsActive;
            entity.UpdatedAtUtc = DateTime.UtcNow;
            action = "UPDATE";
        }

        await db.SaveChangesAsync(cancellationToken);
        await _auditService.WriteAsync(userId, action, nameof(Supplier), entity.Id.ToString(), $"{entity.Code} · {entity.CompanyName}", cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    public async Task<IReadOnlyList<PurchaseOrderListItem>> SearchPurchasesAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.PurchaseOrders.AsNoTracking().AsQueryable();
        if (term.Length > 0)
        {
            // Supplier.CompanyName is reached through the navigation, so the filter becomes a join
            // and can match on the supplier's name.
            query = query.Where(x => x.PurchaseNumber.Contains(term) || x.Supplier.CompanyName.Contains(term) || x.Status.Contains(term) || x.Reference.Contains(term));
        }

        // Newest orders first by OrderedAtUtc.
        return await query.OrderByDescending(x => x.OrderedAtUtc).Select(x => new PurchaseOrderListItem
        {
            Id = x.Id,
            PurchaseNumber = x.PurchaseNumber,
            Supplier = x.Supplier.CompanyName,
            OrderedAtUtc = x.OrderedAtUtc,
            Status = x.Status,
            TotalAmount = x.TotalAmount,
            Reference = x.Reference
        }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the order with its lines and each line's inventory item, detached, so callers can
    /// show the lines without another query.
    /// </summary>
    public async Task<PurchaseOrder?> GetPurchaseAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Items).ThenInclude(x => x.InventoryItem)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<Supplier>> GetActiveSuppliersAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Suppliers.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.CompanyName).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<InventoryItem>> GetActiveItemsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory.Create();
        return await db.InventoryItems.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The status is normalized before any check, so an unknown or blank status is saved as
    /// Borrador.
    /// </summary>
    public async Task<OperationResult<int>> SavePurchaseAsync(PurchaseOrder value, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PURCHASES.EDIT", cancellationToken);
        value.Reference = Clean(value.Reference);
        value.Notes = Clean(value.Notes);
        value.Status = NormalizePurchaseStatus(value.Status);

        // Recibida is refused here because only ReceivePurchaseAsync adds stock and writes the
        // movements; saving that status directly would mark the order received with no stock
        // change.
        if (value.Status == "Recibida")
        {
            return OperationResult<int>.Fail("Use la operación Recibir para marcar una compra como recibida y actualizar existencias.");
        }

        if (value.SupplierId <= 0)
        {
            return OperationResult<int>.Fail("Seleccione un proveedor.");
        }

        if (value.Items.Count == 0)
        {
            return OperationResult<int>.Fail("La compra debe contener al menos un artículo.");
        }

        foreach (var line in value.Items)
        {
            // The first bad line stops validation for the whole order, and no line totals are kept
            // from that call.
            if (line.InventoryItemId <= 0 || line.Quantity <= 0 || line.UnitCost < 0)
            {
                return OperationResult<int>.Fail("Revise los artículos, cantidades y costos de la compra.");
            }

            // Each line is rounded to two decimals with the default to-even midpoint rule, for
            // example 3 × 10.555 = 31.665 becomes 31.66.
            line.LineTotal = Math.Round(line.Quantity * line.UnitCost, 2);
        }

        value.Subtotal = value.Items.Sum(x => x.LineTotal);
        value.TotalAmount = Math.Round(value.Subtotal + value.TaxAmount, 2);
        if (value.TaxAmount < 0)
        {
            return OperationResult<int>.Fail("El impuesto no puede ser negativo.");
        }

        await using var db = _dbFactory.Create();
        // The supplier must exist and still be active; an inactive one is reported as unavailable.
        var supplierExists = await db.Suppliers.AnyAsync(x => x.Id == value.SupplierId && x.IsActive, cancellationToken);
        if (!supplierExists)
        {
            return OperationResult<int>.Fail("Proveedor no disponible.");
        }

        PurchaseOrder entity;
        string action;
        if (value.Id == 0)
        {
            // Numbers are assigned only on create, from the shared document numbering with the
            // prefix "COM" on this context; edits keep the existing number and creator.
            value.PurchaseNumber = await NextPurchaseNumberAsync(db, cancellationToken);
            value.CreatedByUserId = userId;
            value.CreatedAtUtc = DateTime.UtcNow;
            // The caller's object and its Items are added as a new graph, so the lines are
            // inserted with the order.
            entity = value;
            db.PurchaseOrders.Add(entity);
            action = "CREATE";
        }
        else
        {
            entity = await db.PurchaseOrders.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == value.Id, cancellationToken) ?? throw new InvalidOperationException("Compra no encontrada.");
            // The stored status is checked, not the incoming one, so an order can be set to
            // Cancelada by an edit and after that it is locked.
            if (entity.Status == "Recibida" || entity.Status == "Cancelada")
            {
                return OperationResult<int>.Fail("Una compra recibida o cancelada no puede modificarse.");
            }

            entity.SupplierId = value.SupplierId;
            entity.ExpectedAtUtc = value.ExpectedAtUtc;
            entity.Status = value.Status;
            entity.TaxAmount = value.TaxAmount;
            entity.Reference = value.Reference;
            entity.Notes = value.Notes;
            entity.Subtotal = value.Subtotal;
            entity.TotalAmount = value.TotalAmount;
            entity.UpdatedAtUtc = DateTime.UtcNow;
            // Existing lines are deleted and rebuilt from the input, so line ids change on every
            // edit and each new line starts with ReceivedQuantity 0.
            db.PurchaseOrderItems.RemoveRange(entity.Items);
            entity.Items = value.Items.Select(x => new PurchaseOrderItem
            {
                InventoryItemId = x.InventoryItemId,
                Quantity = x.Quantity,
                UnitCost = x.UnitCost,
                LineTotal = x.LineTotal,
                ReceivedQuantity = 0
            }).ToList();
            action = "UPDATE";
        }

        await db.SaveChangesAsync(cancellationToken);
        // The :C format uses the current thread culture for the currency symbol and separators.
        await _auditService.WriteAsync(userId, action, nameof(PurchaseOrder), entity.Id.ToString(), $"{entity.PurchaseNumber} · total {entity.TotalAmount:C}", cancellationToken);
        return OperationResult<int>.Ok(entity.Id);
    }

    /// <summary>
    /// Adds each line's full quantity to stock, sets each item's cost to the line's unit cost, and
    /// marks the order Recibida in one transaction.
    /// </summary>
    public async Task<OperationResult> ReceivePurchaseAsync(int id, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "PURCHASES.RECEIVE", cancellationToken);
        await using var db = _dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // Taken inside the transaction with a key built from the order id, so two receipts of the
        // same order are handled one at a time and the status check below sees the first one's
        // result.
        await DatabaseInvariantGuard.AcquireAsync(db, $"LorveVo:Purchase:Receive:{id}", cancellationToken);
        var purchase = await db.PurchaseOrders.Include(x => x.Items).ThenInclude(x => x.InventoryItem)
            .FirstOrDefaultAsync(x => x.Id == id && x.IsActive, cancellationToken);
        // Early returns leave the transaction uncommitted, and disposing it rolls it back, so
        // nothing is changed.
        if (purchase is null)
        {
            return OperationResult.Fail("Compra no encontrada.");
        }

        if (purchase.Status == "Recibida")
        {
            return OperationResult.Fail("La compra ya fue recibida.");
        }

        if (purchase.Status == "Cancelada")
        {
            return OperationResult.Fail("No puede recibir una compra cancelada.");
        }

        if (purchase.Items.Count == 0)
        {
            return OperationResult.Fail("La compra no contiene artículos.");
        }

        // Parcial and Ordenada orders are both accepted, and each line is received for its whole
        // Quantity whatever ReceivedQuantity held before.
        foreach (var line in purchase.Items)
        {
            var item = line.InventoryItem;
            item.StockQuantity += line.Quantity;
            // Cost is replaced by the last purchase price, not averaged, for example stock 10 at
            // 5.00 receiving 10 at 7.00 leaves cost 7.00.
            item.CostPrice = line.UnitCost;
            item.UpdatedAtUtc = DateTime.UtcNow;
            line.ReceivedQuantity = line.Quantity;
            line.UpdatedAtUtc = DateTime.UtcNow;

            db.StockMovements.Add(new StockMovement
            {
                InventoryItemId = item.Id,
                MovementType = "Compra",
                Quantity = line.Quantity,
                BalanceAfter = item.StockQuantity,
                UnitCost = line.UnitCost,
                ReferenceType = nameof(PurchaseOrder),
                ReferenceId = purchase.Id,
                ReferenceNumber = purchase.PurchaseNumber,
                Notes = "Recepción de compra " + purchase.PurchaseNumber,
                CreatedByUserId = userId
            });
        }

        purchase.Status = "Recibida";
        purchase.ReceivedAtUtc = DateTime.UtcNow;
        purchase.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry is written after the commit, so it runs only when the receipt has been
        // stored.
        await tx.CommitAsync(cancellationToken);
        await _auditService.WriteAsync(userId, "RECEIVE", nameof(PurchaseOrder), purchase.Id.ToString(), $"{purchase.PurchaseNumber} · {purchase.Items.Count} líneas recibidas", cancellationToken);
        return OperationResult.Ok();
    }


    /// <summary>
    /// Takes stock out for every active "Pieza" line that still has quantity to issue, matching
    /// lines to items by code, and applies either all lines or none.
    /// </summary>
    public async Task<OperationResult> IssueWorkOrderPartsAsync(int workOrderId, int userId, CancellationToken cancellationToken = default)
    {
        await ServicePermissionGuard.RequireAsync(_dbFactory, userId, "INVENTORY.ISSUE", cancellationToken);
        await using var db = _dbFactory.Create();
        // An explicit transaction wraps the item lookups and the single save below.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var order = await db.WorkOrders.Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == workOrderId && x.IsActive, cancellationToken);
        if (order is null)
        {
            return OperationResult.Fail("Orden de trabajo no encontrada.");
        }

        var partLines = order.Items
            .Where(x => x.IsActive && x.ItemType == "Pieza" && x.Quantity > x.StockIssuedQuantity)
            .ToList();
        if (partLines.Count == 0)
        {
            return OperationResult.Fail("No hay piezas pendientes de descontar en esta orden.");
        }

        var errors = new List<string>();
        foreach (var line in partLines)
        {
            // The code is uppercased because SaveItemAsync stores SKUs in upper case, so "abc1" on
            // a work order finds item "ABC1".
            var sku = Clean(line.Code).ToUpperInvariant();
            if (sku.Length == 0)
            {
                errors.Add($"{line.Description}: no tiene SKU/código.");
                continue;
            }

            // Each lookup runs on the same tracking context; if two lines name the same SKU, the
            // second gets the already-tracked entity with its reduced stock, so the stock check
            // covers both lines together.
            var item = await db.InventoryItems.FirstOrDefaultAsync(x => x.IsActive && x.Sku == sku, cancellationToken);
            if (item is null)
            {
                errors.Add($"{sku}: no existe en inventario.");
                continue;
            }

            // Only the part not yet issued is taken, for example Quantity 4 with 1 already issued
            // requires 3.
            var required = line.Quantity - line.StockIssuedQuantity;
            if (item.StockQuantity < required)
            {
                errors.Add($"{sku}: stock {item.StockQuantity:0.##}, requerido {required:0.##}.");
                continue;
            }

            // The line is linked to the matched item here, so a line entered by code alone becomes
            // tied to an inventory row once its parts are issued.
            line.InventoryItemId = item.Id;
            line.StockIssuedQuantity += required;
            line.UpdatedAtUtc = DateTime.UtcNow;
            item.StockQuantity -= required;
            item.UpdatedAtUtc = DateTime.UtcNow;

            // Quantity is stored negative so that outgoing movements carry a sign like negative
            // adjustments.
            db.StockMovements.Add(new StockMovement
            {
                InventoryItemId = item.Id,
                MovementType = "Salida OT",
                Quantity = -required,
                BalanceAfter = item.StockQuantity,
                UnitCost = item.CostPrice,
                ReferenceType = nameof(WorkOrder),
                ReferenceId = order.Id,
                ReferenceNumber = order.WorkOrderNumber,
                Notes = line.Description,
                CreatedByUserId = userId
            });
        }

        // Any error rejects the whole request: changes already made to tracked entities in the
        // loop are never saved, and the message lists every problem at once instead of stopping at
        // the first.
        if (errors.Count > 0)
        {
            await tx.RollbackAsync(cancellationToken);
            return OperationResult.Fail("No se descontó inventario. Corrija:\n• " + string.Join("\n• ", errors));
        }

        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // partLines.Count is the number of lines that were pending, which equals the number issued
        // because any error has already returned.
        await _auditService.WriteAsync(userId, "ISSUE_PARTS", nameof(WorkOrder), order.Id.ToString(), $"{order.WorkOrderNumber} · {partLines.Count} líneas descontadas", cancellationToken);
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<StockMovementListItem>> GetMovementsAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        var term = Clean(search);
        await using var db = _dbFactory.Create();
        var query = db.StockMovements.AsNoTracking().AsQueryable();
        if (term.Length > 0)
        {
            query = query.Where(x => x.InventoryItem.Sku.Contains(term) || x.InventoryItem.Name.Contains(term) || x.MovementType.Contains(term) || x.ReferenceNumber.Contains(term));
        }

        // Only the newest 500 matching movements are returned, counted after the search filter.
        return await query.OrderByDescending(x => x.CreatedAtUtc).Take(500).Select(x => new StockMovementListItem
        {
            Id = x.Id,
            CreatedAtUtc = x.CreatedAtUtc,
            Sku = x.InventoryItem.Sku,
            ItemName = x.InventoryItem.Name,
            MovementType = x.MovementType,
            Quantity = x.Quantity,
            BalanceAfter = x.BalanceAfter,
            ReferenceNumber = x.ReferenceNumber,
            Notes = x.Notes
        }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps the status only when it exactly matches one of the five known values after trimming,
    /// so " Ordenada " becomes "Ordenada", while "ordenada" or null become "Borrador".
    /// </summary>
    private static string NormalizePurchaseStatus(string? value)
    {
        var status = Clean(value);
        return status is "Borrador" or "Ordenada" or "Parcial" or "Recibida" or "Cancelada" ? status : "Borrador";
    }

    /// <summary>
    /// Takes the open context so the number is produced on the same connection as the save that
    /// uses it.
    /// </summary>
    private static Task<string> NextPurchaseNumberAsync(LorveVoDbContext db, CancellationToken cancellationToken)
        => DocumentNumberGenerator.NextAsync(db, "COM", cancellationToken);
}
