/*
 * Runs the main shell window of a workshop management application. It receives the signed-in user
 * and one service object per module, shows or hides sidebar entries by the user's permissions, and
 * swaps module views into a single content host. Each menu handler passes Navigate a title and a
 * factory lambda, so a view is built only when it is chosen, and a failure while building it is
 * logged and replaced by an error view. Shared visual-tree helpers keep the sidebar layout, the
 * active-button marker and the notification badge in step. Logout is audited at most once per
 * window, whether the user clicks logout or the window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorveVo.Security;
using LorveVo.Services;

namespace LorveVo.WPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// The signed-in user. Its IsAdministrator flag and HasPermission checks decide every menu's
    /// visibility, and most views receive it as well.
    /// </summary>
    private readonly LorveVo.Core.Models.AuthenticatedUser _user;
    /// <summary>
    /// The service fields are assigned once in the constructor and handed to views on demand.
    /// Several views share one service: FinanceService backs both finance views, AfterSalesService
    /// backs after-sales and CRM, and AdministrationService backs three administration entries.
    /// </summary>
    private readonly AuditService _auditService;
    private readonly CustomerService _customerService;
    private readonly VehicleService _vehicleService;
    private readonly ReceptionService _receptionService;
    private readonly InspectionService _inspectionService;
    private readonly DiagnosticService _diagnosticService;
    private readonly QuoteService _quoteService;
    private readonly WorkOrderService _workOrderService;
    private readonly WorkshopService _workshopService;
    private readonly InventoryService _inventoryService;
    private readonly FinanceService _financeService;
    private readonly PayrollService _payrollService;
    private readonly AttendanceService _attendanceService;
    private readonly VehicleCustodyService _vehicleCustodyService;
    private readonly AfterSalesService _afterSalesService;
    private readonly NotificationService _notificationService;
    private readonly CustomerAuthorizationService _customerAuthorizationService;
    private readonly DocumentService _documentService;
    private readonly ServiceCatalogService _serviceCatalogService;
    private readonly MaintenancePlanService _maintenancePlanService;
    private readonly VehicleIntelligenceService _vehicleIntelligenceService;
    private readonly AgendaService _agendaService;
    private readonly ReportService _reportService;
    private readonly AdministrationService _administrationService;
    private readonly BackupService _backupService;
    private readonly EnvironmentDiagnosticService _environmentService;
    private readonly ProductionValidationService _productionValidationService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Set before the audit write is awaited. A second call that arrives while the first is still
    /// pending, such as the Closed event raised during shutdown, then returns early instead of
    /// writing a second LOGOUT record.
    /// </summary>
    private bool _logoutAudited;
    /// <summary>
    /// Mirrors SidebarToggle.IsChecked after each toggle. It starts true, which is the expanded
    /// layout.
    /// </summary>
    private bool _sidebarExpanded = true;

    public MainWindow(
        LorveVo.Core.Models.AuthenticatedUser user,
        AuditService auditService,
        CustomerService customerService,
        VehicleService vehicleService,
        ReceptionService receptionService,
        InspectionService inspectionService,
        DiagnosticService diagnosticService,
        QuoteService quoteService,
        WorkOrderService workOrderService,
        WorkshopService workshopService,
        InventoryService inventoryService,
        FinanceService financeService,
        PayrollService payrollService,
        AttendanceService attendanceService,
        VehicleCustodyService vehicleCustodyService,
        AfterSalesService afterSalesService,
        NotificationService notificationService,
        CustomerAuthorizationService customerAuthorizationService,
        DocumentService documentService,
        ServiceCatalogService serviceCatalogService,
        MaintenancePlanService maintenancePlanService,
        VehicleIntelligenceService vehicleIntelligenceService,
        AgendaService agendaService,
        ReportService reportService,
        AdministrationService administrationService,
        BackupService backupService,
        EnvironmentDiagnosticService environmentService,
        ProductionValidationService productionValidationService,
        LicenseService licenseService)
    {
        // InitializeComponent must run first, because every named element touched below (user card
        // texts, menu buttons, ContentHost) exists only after the XAML is loaded.
        InitializeComponent();
        _user = user;
        _auditService = auditService;
        _customerService = customerService;
        _vehicleService = vehicleService;
        _receptionService = receptionService;
        _inspectionService = inspectionService;
        _diagnosticService = diagnosticService;
        _quoteService = quoteService;
        _workOrderService = workOrderService;
        _workshopService = workshopService;
        _inventoryService = inventoryService;
        _financeService = financeService;
        _payrollService = payrollService;
        _attendanceService = attendanceService;
        _vehicleCustodyService = vehicleCustodyService;
        _afterSalesService = afterSalesService;
        _notificationService = notificationService;
        _customerAuthorizationService = customerAuthorizationService;
        _documentService = documentService;
        _serviceCatalogService = serviceCatalogService;
        _maintenancePlanService = maintenancePlanService;
        _vehicleIntelligenceService = vehicleIntelligenceService;
        _agendaService = agendaService;
        _reportService = reportService;
        _administrationService = administrationService;
        _backupService = backupService;
        _environmentService = environmentService;
        _productionValidationService = productionValidationService;
        _licenseService = licenseService;
        CurrentUserText.Text = user.DisplayName;
        // Roles are joined with a middle dot, so roles Admin and Cashier show as "Admin ·
        // Cashier". An empty role list shows the fixed no-role text instead of a blank line.
        CurrentRoleText.Text = user.Roles.Count > 0 ? string.Join(" · ", user.Roles) : "Sin rol asignado";
        // Visibility is applied before the first view is chosen. The same Can check then decides
        // between the dashboard and a placeholder that asks the user to pick an authorized module.
        ApplySecurity();
        if (Can("DASHBOARD.VIEW"))
        {
            Navigate("Centro de Operaciones", () => new Views.DashboardView(_reportService));
        }
        else
        {
            Navigate("Acceso según rol", () => new Views.PlaceholderView("Seleccione un módulo autorizado desde el menú."));
        }
        // Both window events are attached after the initial navigation. The badge refresh
        // therefore waits for Loaded, and Closed feeds the logout audit.
        Closed += MainWindow_Closed;
        Loaded += MainWindow_Loaded;
        // One handler on the sidebar root sees Click events bubbling from all buttons inside it.
        // The active-item highlight is therefore updated in one place instead of in every menu
        // handler.
        SidebarRoot.AddHandler(Button.ClickEvent, new RoutedEventHandler(SidebarNavigationButton_Click));
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Centers the window in the work area using its rendered size. For example, a 1920-wide
        // work area and a 1280-wide window give Left = 320. Math.Max pins the window to the work
        // area's top-left corner when it is larger than the area.
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + Math.Max(0, (workArea.Width - ActualWidth) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - ActualHeight) / 2);
        await RefreshNotificationBadgeAsync();
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e)
        => Navigate("Centro de Operaciones", () => new Views.DashboardView(_reportService));

    private void Receptions_Click(object sender, RoutedEventArgs e)
        => Navigate("Recepción de Vehículos", () => new Views.ReceptionsView(_receptionService, _vehicleService, _user));

    private void WorkOrders_Click(object sender, RoutedEventArgs e)
        => Navigate("Órdenes de Trabajo", () => new Views.WorkOrdersView(_workOrderService, _inventoryService, _user));


    private void Inspections_Click(object sender, RoutedEventArgs e)
        => Navigate("Inspecciones Digitales (DVI)", () => new Views.InspectionsView(_inspectionService, _user));

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
        => Navigate("Diagnósticos", () => new Views.DiagnosticsView(_diagnosticService, _user));

    private void Quotes_Click(object sender, RoutedEventArgs e)
        => Navigate("Cotizaciones", () => new Views.QuotesView(_quoteService, _user));

    private void Agenda_Click(object sender, RoutedEventArgs e)
        => Navigate("Agenda / Citas / Recordatorios", () => new Views.AgendaView(_agendaService, _user));

    /// <summary>
    /// The Technicians and Workshop entries build the same WorkshopCenterView. They differ only in
    /// the title and the trailing integer, 0 here and 1 below.
    /// </summary>
    private void Technicians_Click(object sender, RoutedEventArgs e)
        => Navigate("Técnicos", () => new Views.WorkshopCenterView(_workshopService, _user, 0));

    private void Workshop_Click(object sender, RoutedEventArgs e)
        => Navigate("Bahías / Centro de Taller", () => new Views.WorkshopCenterView(_workshopService, _user, 1));

    private void Attendance_Click(object sender, RoutedEventArgs e)
        => Navigate("Asistencia / Reloj de Técnicos", () => new Views.AttendanceView(_attendanceService, _user));

    private void VehicleCustody_Click(object sender, RoutedEventArgs e)
        => Navigate("Control de Llaves / Patio", () => new Views.VehicleCustodyView(_vehicleCustodyService, _user));

    private void Customers_Click(object sender, RoutedEventArgs e)
        => Navigate("Clientes", () => new Views.CustomersView(_customerService, _user));

    private void Vehicles_Click(object sender, RoutedEventArgs e)
        => Navigate("Vehículos 360°", () => new Views.VehiclesView(_vehicleService, _customerService, _user));

    private void Inventory_Click(object sender, RoutedEventArgs e)
        => Navigate("Inventario / Proveedores / Compras", () => new Views.InventoryView(_inventoryService, _user));

    private void Finance_Click(object sender, RoutedEventArgs e)
        => Navigate("Facturación + Caja / POS", () => new Views.FinanceView(_financeService, _user));

    private void FinancialControl_Click(object sender, RoutedEventArgs e)
        => Navigate("Gastos + Cuentas por Pagar + Rentabilidad", () => new Views.FinancialControlView(_financeService, _user));

    private void Payroll_Click(object sender, RoutedEventArgs e)
        => Navigate("Nómina + Productividad", () => new Views.PayrollView(_payrollService, _user));

    private void AfterSales_Click(object sender, RoutedEventArgs e)
        => Navigate("Garantías / Historial / Entregas", () => new Views.AfterSalesView(_afterSalesService, _user));

    private void Crm_Click(object sender, RoutedEventArgs e)
        => Navigate("CRM / Fidelización", () => new Views.CrmView(_afterSalesService, _user));

    private void CustomerAuthorizations_Click(object sender, RoutedEventArgs e)
        => Navigate("Portal / Aprobaciones del Cliente", () => new Views.CustomerAuthorizationsView(_customerAuthorizationService, _user));

    private void Documents_Click(object sender, RoutedEventArgs e)
        => Navigate("Centro Documental", () => new Views.DocumentsView(_documentService, _user));

    private void ServiceCatalog_Click(object sender, RoutedEventArgs e)
        => Navigate("Catálogo de Servicios", () => new Views.ServiceCatalogView(_serviceCatalogService, _user));

    private void MaintenancePlans_Click(object sender, RoutedEventArgs e)
        => Navigate("Planes de Mantenimiento", () => new Views.MaintenancePlansView(_maintenancePlanService, _user));

    /// <summary>
    /// The menu entry and the header bell both go through OpenNotifications, so both wire the badge
    /// refresh identically.
    /// </summary>
    private void Notifications_Click(object sender, RoutedEventArgs e)
    {
        OpenNotifications();
    }

    private void NotificationBell_Click(object sender, RoutedEventArgs e)
    {
        OpenNotifications();
    }

    private void OpenNotifications()
    {
        // The view is created inside the factory, so each visit builds a new view and subscribes
        // to its NotificationStateChanged event. Any state change the view reports triggers a
        // fresh badge read.
        Navigate("Centro de Notificaciones", () =>
        {
            var view = new Views.NotificationsView(_notificationService, _user);
            view.NotificationStateChanged += async (_, _) => await RefreshNotificationBadgeAsync();
            return view;
        });
    }

    private async Task RefreshNotificationBadgeAsync()
    {
        try
        {
            // Users without notification access return before any service call, and the badge is
            // left as it is.
            if (!_user.IsAdministrator && !_user.HasPermission("NOTIFICATIONS.VIEW")) return;
            // RefreshAsync is awaited before GetSummaryAsync, so the unread count is read only
            // after the refresh call for this user has completed.
            await _notificationService.RefreshAsync(_user.Id);
            var summary = await _notificationService.GetSummaryAsync(_user.Id);
            // The badge is capped at two digits: 150 unread shows "99+", 7 shows "7", and 0 shows
            // "0" but is collapsed on the next line.
            NotificationBadgeText.Text = summary.Unread > 99 ? "99+" : summary.Unread.ToString();
            NotificationBadge.Visibility = summary.Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure in the permission check, refresh or summary is only written to the
            // startup log. The badge keeps whatever it last showed, and the caller continues.
            StartupLog.Write("ERROR NOTIFICACIONES: " + ex);
        }
    }

    /// <summary>
    /// The intelligence and reports views are built from their service alone and receive no user
    /// object.
    /// </summary>
    private void VehicleIntelligence_Click(object sender, RoutedEventArgs e)
        => Navigate("Historial Inteligente", () => new Views.VehicleIntelligenceView(_vehicleIntelligenceService));

    private void Reports_Click(object sender, RoutedEventArgs e)
        => Navigate("Reportes", () => new Views.ReportsView(_reportService));

    /// <summary>
    /// The users, audit and settings entries open the same AdministrationView. They differ only in
    /// the title and the integer passed, 0, 3 and 2 respectively.
    /// </summary>
    private void Users_Click(object sender, RoutedEventArgs e)
        => Navigate("Usuarios / Roles / Permisos", () => new Views.AdministrationView(_administrationService, _user, 0));

    private void Audit_Click(object sender, RoutedEventArgs e)
        => Navigate("Auditoría Administrativa", () => new Views.AdministrationView(_administrationService, _user, 3));

    private void Settings_Click(object sender, RoutedEventArgs e)
        => Navigate("Configuración", () => new Views.AdministrationView(_administrationService, _user, 2));

    /// <summary>
    /// Of the click handlers here, this is the only one that re-checks permission before
    /// navigating. It uses the same pair of permissions that controls the License menu button, and
    /// without either one it shows a warning dialog and leaves the current view in place.
    /// </summary>
    private void License_Click(object sender, RoutedEventArgs e)
    {
        if (!Can("SETTINGS.VIEW", "SETTINGS.EDIT"))
        {
            ModernDialog.Show("No tiene permiso para administrar la licencia del producto.",
                "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Navigate("Licencia / Activación", () => new Views.LicenseManagementView(_licenseService, _user));
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
        => Navigate("Backup / Restauración / Diagnóstico", () => new Views.BackupView(_backupService, _user));

    private void Environment_Click(object sender, RoutedEventArgs e)
        => Navigate("Diagnóstico del Entorno", () => new Views.EnvironmentView(_environmentService, _user));

    private void ProductionValidation_Click(object sender, RoutedEventArgs e)
        => Navigate("Validación Integral", () => new Views.ProductionValidationView(_productionValidationService, _user));

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // A true IsChecked means expanded, giving a 248-pixel sidebar column. Any other value,
        // including null, gives the 76-pixel collapsed column.
        _sidebarExpanded = SidebarToggle.IsChecked == true;
        SidebarColumn.Width = new GridLength(_sidebarExpanded ? 248 : 76);
        BrandTextPanel.Visibility = _sidebarExpanded ? Visibility.Visible : Visibility.Collapsed;
        // Expanding calls ApplySecurity rather than showing all five headers, because each header
        // must stay hidden when none of its group's buttons is permitted. Collapsing hides all
        // headers regardless of permissions.
        if (_sidebarExpanded) ApplySecurity();
        else
        {
            OperationsHeader.Visibility = Visibility.Collapsed;
            WorkshopHeader.Visibility = Visibility.Collapsed;
            ClientsHeader.Visibility = Visibility.Collapsed;
            ManagementHeader.Visibility = Visibility.Collapsed;
            AdministrationHeader.Visibility = Visibility.Collapsed;
        }
        CurrentUserText.Visibility = _sidebarExpanded ? Visibility.Visible : Visibility.Collapsed;
        CurrentRoleText.Visibility = _sidebarExpanded ? Visibility.Visible : Visibility.Collapsed;
        // The logout button is swapped between text and an arrow glyph here. That is why the loop
        // below skips it.
        LogoutButton.Content = _sidebarExpanded ? "Cerrar sesión" : "↪";
        UserCard.Padding = _sidebarExpanded ? new Thickness(12) : new Thickness(6);
        // Only buttons using the MenuButton style are reshaped. When collapsed they become 52
        // pixels wide and centered, with their content moved into a tooltip. When expanded, NaN
        // restores automatic width and the tooltip is removed.
        foreach (var child in FindVisualChildren<Button>(SidebarRoot))
        {
            if (ReferenceEquals(child, LogoutButton)) continue;
            // The style is compared by reference against the resource this window resolves for the
            // MenuButton key, so a button with any other style is left untouched.
            if (child.Style == TryFindResource("MenuButton") as Style)
            {
                child.Width = _sidebarExpanded ? double.NaN : 52;
                child.HorizontalAlignment = _sidebarExpanded ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
                child.ToolTip = _sidebarExpanded ? null : child.Content?.ToString();
            }
        }
    }

    private void SidebarNavigationButton_Click(object sender, RoutedEventArgs e)
    {
        // The original source may be a text or icon element inside the button rather than the
        // button itself. FindAncestor walks up from there to the enclosing Button.
        if (e.OriginalSource is not DependencyObject source) return;
        var button = FindAncestor<Button>(source);
        // Logout and non-menu buttons return early, so the highlight stays on the last opened
        // module.
        if (button is null || ReferenceEquals(button, LogoutButton)) return;
        var menuStyle = TryFindResource("MenuButton") as Style;
        if (button.Style != menuStyle) return;

        // Every MenuButton-styled button in the sidebar has its Tag cleared before the clicked one
        // is set. The previously active entry therefore loses its "Active" marker.
        foreach (var child in FindVisualChildren<Button>(SidebarRoot))
        {
            if (child.Style == menuStyle)
                child.Tag = null;
        }
        button.Tag = "Active";
    }

    /// <summary>
    /// A lazy, depth-first, pre-order walk. A match's own descendants are still searched, and a
    /// null parent yields nothing. For a root whose first child contains a button, that nested
    /// button comes before the root's second child.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null) yield break;
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) yield return typed;
            foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Walks up from an element to the nearest ancestor of type T, the element itself included;
    /// content elements such as a Run are left through their logical parent.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null and not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    /// <summary>
    /// Administrators pass every check. Other users need any one of the listed permissions. For
    /// example, a user holding only PURCHASES.VIEW passes the three-permission inventory check, and
    /// a non-administrator fails a call with no permissions.
    /// </summary>
    private bool Can(params string[] permissions)
        => _user.IsAdministrator || permissions.Any(_user.HasPermission);

    private static Visibility ShowIf(bool allowed) => allowed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each menu button's visibility is set from its permission list. The bell simply copies the
    /// notifications entry, so the two never disagree.
    /// </summary>
    private void ApplySecurity()
    {
        DashboardMenuButton.Visibility = ShowIf(Can("DASHBOARD.VIEW"));
        NotificationsMenuButton.Visibility = ShowIf(Can("NOTIFICATIONS.VIEW"));
        NotificationBellButton.Visibility = NotificationsMenuButton.Visibility;
        ReceptionsMenuButton.Visibility = ShowIf(Can("RECEPTIONS.VIEW"));
        WorkOrdersMenuButton.Visibility = ShowIf(Can("WORKORDERS.VIEW"));
        InspectionsMenuButton.Visibility = ShowIf(Can("INSPECTIONS.VIEW"));
        DiagnosticsMenuButton.Visibility = ShowIf(Can("DIAGNOSTICS.VIEW"));
        QuotesMenuButton.Visibility = ShowIf(Can("QUOTES.VIEW"));
        AgendaMenuButton.Visibility = ShowIf(Can("AGENDA.VIEW"));
        TechniciansMenuButton.Visibility = ShowIf(Can("TECHNICIANS.VIEW"));
        WorkshopMenuButton.Visibility = ShowIf(Can("BAYS.VIEW"));
        VehicleCustodyMenuButton.Visibility = ShowIf(Can("VEHICLE_CUSTODY.VIEW"));
        AttendanceMenuButton.Visibility = ShowIf(Can("ATTENDANCE.VIEW"));
        CustomersMenuButton.Visibility = ShowIf(Can("CUSTOMERS.VIEW"));
        VehiclesMenuButton.Visibility = ShowIf(Can("VEHICLES.VIEW"));
        VehicleIntelligenceMenuButton.Visibility = ShowIf(Can("VEHICLE_INTELLIGENCE.VIEW"));
        CrmMenuButton.Visibility = ShowIf(Can("CRM.VIEW"));
        CustomerAuthorizationsMenuButton.Visibility = ShowIf(Can("CUSTOMER_APPROVAL.VIEW"));
        DocumentsMenuButton.Visibility = ShowIf(Can("DOCUMENTS.VIEW"));
        ServiceCatalogMenuButton.Visibility = ShowIf(Can("SERVICE_CATALOG.VIEW"));
        MaintenancePlansMenuButton.Visibility = ShowIf(Can("MAINTENANCE_PLANS.VIEW"));
        InventoryMenuButton.Visibility = ShowIf(Can("INVENTORY.VIEW", "SUPPLIERS.VIEW", "PURCHASES.VIEW"));
        FinanceMenuButton.Visibility = ShowIf(Can("FINANCE.VIEW", "INVOICES.VIEW", "PAYMENTS.VIEW", "CASH.VIEW"));
        FinancialControlMenuButton.Visibility = ShowIf(Can("FINANCE.CONTROL.VIEW"));
        PayrollMenuButton.Visibility = ShowIf(Can("PAYROLL.VIEW"));
        AfterSalesMenuButton.Visibility = ShowIf(Can("WARRANTIES.VIEW", "DELIVERIES.VIEW", "MAINTENANCE.VIEW", "QUALITYCONTROL.VIEW", "FOLLOWUP.VIEW"));
        ReportsMenuButton.Visibility = ShowIf(Can("REPORTS.VIEW"));
        UsersMenuButton.Visibility = ShowIf(Can("SECURITY.ADMIN", "USERS.VIEW", "ROLES.VIEW"));
        AuditMenuButton.Visibility = ShowIf(Can("AUDIT.VIEW"));
        SettingsMenuButton.Visibility = ShowIf(Can("SETTINGS.VIEW"));
        LicenseMenuButton.Visibility = ShowIf(Can("SETTINGS.VIEW", "SETTINGS.EDIT"));
        BackupMenuButton.Visibility = ShowIf(Can("BACKUP.VIEW"));
        EnvironmentMenuButton.Visibility = ShowIf(Can("ENVIRONMENT.DIAGNOSTICS"));
        ProductionValidationMenuButton.Visibility = ShowIf(Can("PRODUCTION.VALIDATION"));
        // The group headers read the Visibility values assigned above, so they must be computed
        // after all the buttons. A header is shown when at least one button in its group is
        // visible.
        OperationsHeader.Visibility = ShowIf(new[] { DashboardMenuButton, NotificationsMenuButton, ReceptionsMenuButton, WorkOrdersMenuButton, InspectionsMenuButton, DiagnosticsMenuButton, QuotesMenuButton, AgendaMenuButton }.Any(b => b.Visibility == Visibility.Visible));
        WorkshopHeader.Visibility = ShowIf(new[] { TechniciansMenuButton, WorkshopMenuButton, VehicleCustodyMenuButton, AttendanceMenuButton }.Any(b => b.Visibility == Visibility.Visible));
        ClientsHeader.Visibility = ShowIf(new[] { CustomersMenuButton, VehiclesMenuButton, VehicleIntelligenceMenuButton, CrmMenuButton, CustomerAuthorizationsMenuButton, DocumentsMenuButton }.Any(b => b.Visibility == Visibility.Visible));
        ManagementHeader.Visibility = ShowIf(new[] { ServiceCatalogMenuButton, MaintenancePlansMenuButton, InventoryMenuButton, FinanceMenuButton, FinancialControlMenuButton, PayrollMenuButton, AfterSalesMenuButton, ReportsMenuButton }.Any(b => b.Visibility == Visibility.Visible));
        AdministrationHeader.Visibility = ShowIf(new[] { UsersMenuButton, AuditMenuButton, SettingsMenuButton, LicenseMenuButton, BackupMenuButton, EnvironmentMenuButton, ProductionValidationMenuButton }.Any(b => b.Visibility == Visibility.Visible));
    }


    /// <summary>
    /// The title comes from the clicked button's Tag. It falls back to the fixed module text when
    /// the sender is not a Button or the Tag is null, and the placeholder view shows that same
    /// title.
    /// </summary>
    private void Placeholder_Click(object sender, RoutedEventArgs e)
    {
        var title = sender is Button b && b.Tag is not null ? b.Tag.ToString() : "Módulo";
        Navigate(title!, () => new Views.PlaceholderView(title!));
    }

    private void Navigate(string title, Func<UserControl> viewFactory)
    {
        // The title is set before the factory runs, so the header names the requested module even
        // when building its view fails.
        PageTitle.Text = title;
        try
        {
            // Both log lines bracket the factory call. An "opening" entry with no matching OK
            // entry marks where a view failed.
            StartupLog.Write($"NAVEGACION: abriendo '{title}'.");
            ContentHost.Content = viewFactory();
            StartupLog.Write($"NAVEGACION OK: '{title}'.");
        }
        catch (Exception ex)
        {
            // The error view shows the innermost exception's message, while the full exception
            // chain goes to the log.
            var friendly = ex.GetBaseException().Message;
            StartupLog.Write($"ERROR NAVEGACION '{title}': {ex}");
            ContentHost.Content = new LorveVo.WPF.Views.NavigationErrorView(title, friendly);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The audit write is awaited before Shutdown. When the window then closes, the Closed
        // handler's audit call finds the flag already set and returns.
        await AuditLogoutAsync();
        Application.Current.Shutdown();
    }

    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Covers a window closed without the logout button. If logout already ran, this call does
        // nothing.
        await AuditLogoutAsync();
    }

    private async Task AuditLogoutAsync()
    {
        if (_logoutAudited)
        {
            return;
        }

        // The flag is set before the write is attempted and is never reset. A failed or swallowed
        // write is therefore not retried by a later close.
        _logoutAudited = true;
        try
        {
            // Records a LOGOUT action against the User entity, using the user's id both as the
            // actor and as the entity key.
            await _auditService.WriteAsync(_user.Id, "LOGOUT", "User", _user.Id.ToString());
        }
        catch
        {
            // La auditoría no debe impedir que se cierre el sistema.
        }
    }
}
