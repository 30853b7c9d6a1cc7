/*
 * Signs a user in and then hands over to the main window. The constructor sizes the window,
 * restores a remembered username from a per-user JSON file, and shows the license state and
 * version. SignInAsync sends the typed credentials to the authentication service. On success it
 * saves the remember-user choice, builds a MainWindow from the signed-in user and the services
 * this window received, shows it and closes itself. On failure or an exception it shows a message
 * and leaves the window open for another try.
 */
using LorveVo.Security;
using LorveVo.Services;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorveVo.WPF;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Besides authentication and licensing, these services are not used here; they are held only
    /// so they can be passed on to MainWindow after a successful login.
    /// </summary>
    private readonly AuthenticationService _authenticationService; private readonly AuditService _auditService; private readonly CustomerService _customerService; private readonly VehicleService _vehicleService; private readonly ReceptionService _receptionService; private readonly InspectionService _inspectionService; private readonly DiagnosticService _diagnosticService; private readonly QuoteService _quoteService; private readonly WorkOrderService _workOrderService; private readonly WorkshopService _workshopService; private readonly InventoryService _inventoryService; private readonly FinanceService _financeService; private readonly PayrollService _payrollService; private readonly AttendanceService _attendanceService; private readonly VehicleCustodyService _vehicleCustodyService; private readonly AfterSalesService _afterSalesService; private readonly NotificationService _notificationService; private readonly CustomerAuthorizationService _customerAuthorizationService; private readonly DocumentService _documentService; private readonly ServiceCatalogService _serviceCatalogService; private readonly MaintenancePlanService _maintenancePlanService; private readonly VehicleIntelligenceService _vehicleIntelligenceService; private readonly AgendaService _agendaService; private readonly ReportService _reportService; private readonly AdministrationService _administrationService; private readonly BackupService _backupService; private readonly EnvironmentDiagnosticService _environmentService; private readonly ProductionValidationService _productionValidationService; private readonly LicenseService _licenseService;
    /// <summary>
    /// InitializeComponent must run first because the later calls set named controls that exist
    /// only after it. Sizing afterwards overrides any Width or Height set in the XAML.
    /// </summary>
    public LoginWindow(AuthenticationService authenticationService, AuditService auditService, CustomerService customerService, VehicleService vehicleService, ReceptionService receptionService, InspectionService inspectionService, DiagnosticService diagnosticService, QuoteService quoteService, WorkOrderService workOrderService, WorkshopService workshopService, InventoryService inventoryService, FinanceService financeService, PayrollService payrollService, AttendanceService attendanceService, VehicleCustodyService vehicleCustodyService, AfterSalesService afterSalesService, NotificationService notificationService, CustomerAuthorizationService customerAuthorizationService, DocumentService documentService, ServiceCatalogService serviceCatalogService, MaintenancePlanService maintenancePlanService, VehicleIntelligenceService vehicleIntelligenceService, AgendaService agendaService, ReportService reportService, AdministrationService administrationService, BackupService backupService, EnvironmentDiagnosticService environmentService, ProductionValidationService productionValidationService, LicenseService licenseService)
    { InitializeComponent(); ApplyCompactWindowSize(); _authenticationService = authenticationService; _auditService = auditService; _customerService = customerService; _vehicleService = vehicleService; _receptionService = receptionService; _inspectionService = inspectionService; _diagnosticService = diagnosticService; _quoteService = quoteService; _workOrderService = workOrderService; _workshopService = workshopService; _inventoryService = inventoryService; _financeService = financeService; _payrollService = payrollService; _attendanceService = attendanceService; _vehicleCustodyService = vehicleCustodyService; _afterSalesService = afterSalesService; _notificationService = notificationService; _customerAuthorizationService = customerAuthorizationService; _documentService = documentService; _serviceCatalogService = serviceCatalogService; _maintenancePlanService = maintenancePlanService; _vehicleIntelligenceService = vehicleIntelligenceService; _agendaService = agendaService; _reportService = reportService; _administrationService = administrationService; _backupService = backupService; _environmentService = environmentService; _productionValidationService = productionValidationService; _licenseService = licenseService;
        LoadPreferences(); RefreshSystemStatus();
        // Focus is chosen once the window has loaded, after LoadPreferences may have filled in a
        // remembered username: an empty name box gets focus, otherwise the password box does.
        Loaded += (_, _) => { if (string.IsNullOrWhiteSpace(UsernameTextBox.Text)) UsernameTextBox.Focus(); else PasswordInput.Focus(); };
    }
    private void ApplyCompactWindowSize()
    {
        var workArea = SystemParameters.WorkArea;
        // Each dimension is a share of the usable screen, kept within a range. For a 1920x1040
        // work area: 998.4 clamps to 900 wide and 644.8 to 580 high. For 1366x728: 710.3 rises to
        // 780 and 451.4 to 500.
        Width = Math.Clamp(workArea.Width * .52, 780, 900);
        Height = Math.Clamp(workArea.Height * .62, 500, 580);
        // Resetting to Normal makes sure the computed size is what appears, rather than a
        // maximized window.
        WindowState = WindowState.Normal;
    }
    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await SignInAsync();
    /// <summary>
    /// Marking Enter as handled stops the key from travelling further once it has started a sign-in
    /// attempt.
    /// </summary>
    private async void PasswordInput_KeyDown(object sender, KeyEventArgs e) { if (e.Key != Key.Enter) return; e.Handled = true; await SignInAsync(); }
    private async Task SignInAsync()
    {
        // A disabled button means a sign-in is already running, and Enter must not start a second.
        // Clearing the message means only the current attempt's error is shown. The finally block
        // re-enables the button on every path.
        if (!LoginButton.IsEnabled) return;
        ErrorText.Text = string.Empty; LoginButton.IsEnabled = false;
        try
        {
            var result = await _authenticationService.LoginAsync(UsernameTextBox.Text, PasswordInput.Password);
            // A result counts as rejected if it failed or carries no user. The attempted username
            // goes to the startup log, and a fixed message is used when the service gives no error
            // text.
            if (!result.Success || result.Value is null) { StartupLog.Write($"Login rechazado para usuario '{UsernameTextBox.Text}': {result.Error ?? "credenciales inválidas"}."); ErrorText.Text = result.Error ?? "No fue posible iniciar sesión."; return; }
            // Preferences are written only here, after a successful login, so a failed attempt
            // never overwrites the remembered username.
            SavePreferences();
            StartupLog.Write($"Login correcto: usuario='{result.Value.Username}', roles='{string.Join(",", result.Value.Roles)}'.");
            // MainWindow gets the authenticated user in place of the authentication service, plus
            // every other service unchanged.
            var main = new MainWindow(result.Value, _auditService, _customerService, _vehicleService, _receptionService, _inspectionService, _diagnosticService, _quoteService, _workOrderService, _workshopService, _inventoryService, _financeService, _payrollService, _attendanceService, _vehicleCustodyService, _afterSalesService, _notificationService, _customerAuthorizationService, _documentService, _serviceCatalogService, _maintenancePlanService, _vehicleIntelligenceService, _agendaService, _reportService, _administrationService, _backupService, _environmentService, _productionValidationService, _licenseService);
            main.Show();
            StartupLog.Write("MainWindow mostrado correctamente.");
            // The main window is shown before this one closes, so the application always has an
            // open window during the hand-over.
            Close();
        }
        catch (Exception ex)
        {
            StartupLog.Write("ERROR EN LOGIN: " + ex);
            // The full exception, with its stack, goes to the log. The user sees only the
            // innermost exception's message.
            ErrorText.Text = "No fue posible iniciar sesión. " + ex.GetBaseException().Message;
        }
        finally { LoginButton.IsEnabled = true; }
    }
    private void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // The current evaluation is passed into the activation dialog so it opens showing the
        // existing license state.
        var status = _licenseService.Evaluate();
        var dialog = new ActivationWindow(_licenseService, status) { Owner = this };
        dialog.ShowDialog();
        // The status line is refreshed once the modal dialog returns, so any activation done there
        // shows straight away.
        RefreshSystemStatus();
    }
    private void ForgotUser_Click(object sender, RoutedEventArgs e) => ModernDialog.Show("Por seguridad, la recuperación del nombre de usuario debe realizarla un Administrador desde Administración > Usuarios.\n\nSi usted es el administrador principal y no puede acceder, utilice el procedimiento de recuperación administrativa del sistema.", "Recuperar usuario", MessageBoxButton.OK, MessageBoxImage.Information);
    private void ForgotPassword_Click(object sender, RoutedEventArgs e) => ModernDialog.Show("Las contraseñas no se muestran ni se recuperan en texto plano. Un Administrador debe restablecer la contraseña desde Administración > Usuarios.", "Restablecer contraseña", MessageBoxButton.OK, MessageBoxImage.Information);
    private void RefreshSystemStatus()
    {
        try
        {
            var status = _licenseService.Evaluate();
            // Kinds not listed here fall through to the "requires activation" text.
            LicenseStatusText.Text = status.Status switch
            {
                LicenseStatusKind.Active => "Licencia: Activa",
                LicenseStatusKind.Trial => $"Licencia: Prueba ({status.TrialDaysRemaining} día(s))",
                LicenseStatusKind.Expired => "Licencia: Vencida",
                LicenseStatusKind.Invalid => "Licencia: Requiere revisión",
                _ => "Licencia: Requiere activación"
            };
            // The colour follows IsAllowed rather than the status kind: green when use is allowed,
            // red when it is not.
            LicenseStatusText.Foreground = status.IsAllowed
                ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                : new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
        catch
        {
            // If evaluation throws, the status reads as unavailable in amber instead of failing
            // the constructor. The version line below still runs because it sits outside the try.
            LicenseStatusText.Text = "Licencia: Estado no disponible";
            LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }
        // The version comes from the informational version first, then the assembly version cut to
        // three parts, then a fixed literal.
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.1";
        // Anything from the first '+' onward is dropped, so "1.4.2+abc" is shown as "1.4.2".
        var clean = info; var plus = clean.IndexOf('+'); if (plus >= 0) clean = clean[..plus];
        VersionText.Text = "Versión: " + clean;
    }
    /// <summary>
    /// This is the JSON shape stored in the preferences file.
    /// </summary>
    private sealed class LoginPreferences { public bool RememberUser { get; set; } public string? Username { get; set; } }
    /// <summary>
    /// The file lives in the per-user local application data folder, so each Windows user remembers
    /// their own name.
    /// </summary>
    private static readonly string PreferencesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENTATRO", "LorveVo", "login-preferences.json");
    private void LoadPreferences()
    {
        try
        {
            if (!File.Exists(PreferencesPath)) return;
            // A missing file, unreadable JSON or any IO error leaves the controls at their XAML
            // defaults, because the empty catch swallows the failure.
            var prefs = JsonSerializer.Deserialize<LoginPreferences>(File.ReadAllText(PreferencesPath));
            // Only a stored RememberUser of true restores anything. A null result or false leaves
            // the box unchecked and the name empty.
            if (prefs?.RememberUser != true) return;
            RememberUserCheckBox.IsChecked = true;
            UsernameTextBox.Text = prefs.Username ?? string.Empty;
        }
        catch { }
    }
    private void SavePreferences()
    {
        try
        {
            // Creating the folder is needed on the first save. It does nothing if the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            // When the box is unchecked the stored name is emptied, so unchecking also forgets a
            // name saved earlier. A kept name is trimmed of surrounding spaces.
            var prefs = new LoginPreferences { RememberUser = RememberUserCheckBox.IsChecked == true, Username = RememberUserCheckBox.IsChecked == true ? UsernameTextBox.Text.Trim() : string.Empty };
            // The whole file is overwritten on each save. A write failure is swallowed, so it
            // never blocks a login that has already succeeded.
            File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }
}
