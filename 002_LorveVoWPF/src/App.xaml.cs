/*
 * Starts the desktop program in a fixed sequence: it sets the taskbar identity, starts production
 * logging and the global exception handlers, checks the license (offering activation when needed),
 * loads the connection string, prepares the database within 90 seconds, builds the services on one
 * shared context factory, makes sure an active administrator exists, and then opens the login
 * window with every service passed in. Each way of stopping ends the process with its own exit
 * code: 2 for a failed activation, 3 for a cancelled initial setup, -1 for a startup error or
 * timeout, and -2 for a later unhandled UI exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using LorveVo.Data;
using LorveVo.Security;
using LorveVo.Services;

namespace LorveVo.WPF;

public partial class App : Application
{
    /// <summary>
    /// Explicit AppUserModelID under which Windows groups this process's taskbar entries, rather
    /// than an identity derived from the executable.
    /// </summary>
    private const string ApplicationUserModelId = "RENTATRO.LorveVo.Desktop";
    /// <summary>
    /// Created with the App, so it exists before OnStartup; OnStartup initializes it before
    /// registering the handlers that write through it.
    /// </summary>
    private readonly ProductionSupportService _productionSupport = new();
    /// <summary>
    /// Makes RegisterGlobalExceptionHandlers attach its handlers only once, even if it is called
    /// again.
    /// </summary>
    private bool _globalHandlersRegistered;
    /// <summary>
    /// P/Invoke into shell32; the caller ignores the returned HRESULT.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    /// <summary>
    /// Declared async void so the override can await; every awaited step sits inside the try below,
    /// so a failure ends in a controlled shutdown with a dialog.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Runs before any window is shown, because the identity has to be in place before the
        // first window appears on the taskbar.
        SetCurrentProcessExplicitAppUserModelID(ApplicationUserModelId);
        base.OnStartup(e);
        // Initialization comes before handler registration because the handlers and the error
        // paths log through this instance.
        _productionSupport.Initialize();
        RegisterGlobalExceptionHandlers();
        _productionSupport.WriteInfo("Application", "Inicio de WELNETIX Solution 1.0.1.");
        StartupLog.Write("Inicio de WELNETIX Solution.");

        StartupStatusWindow? startup = null;
        try
        {
            StartupLog.Write("Evaluando licencia.");
            // The license is evaluated before any configuration or database work, so an
            // installation that is not enabled never reaches the database.
            LicenseService licenseService = new(new OfficialSerialValidatorAdapter());
            LicenseEvaluation license = licenseService.Evaluate();
            if (!license.IsAllowed)
            {
                StartupLog.Write($"Licencia no habilitada: {license.Status}.");
                ActivationWindow activation = new(licenseService, license);
                // Both a true dialog result and the window's own success flag are required;
                // closing the dialog any other way ends the process with exit code 2.
                if (activation.ShowDialog() != true || !activation.ActivationSucceeded)
                {
                    StartupLog.Write("Activación cancelada o fallida. Cerrando aplicación.");
                    Shutdown(2);
                    return;
                }
            }

            // The status window is created only after licensing, so it never covers the activation
            // dialog.
            startup = new StartupStatusWindow();
            startup.Show();
            startup.SetStatus("Leyendo configuración...");
            // Yielding at Render priority lets the window paint its text before the file read and
            // database work keep the UI thread busy.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            string connectionString = LoadConnectionString();
            StartupLog.Write("Configuración cargada.");
            startup.SetStatus("Verificando SQL Server y base de datos...");
            // The script path is resolved against the install directory and handed to the
            // bootstrapper together with the timeout token.
            string setupScript = Path.Combine(AppContext.BaseDirectory, "database", "LorveVo_Fase37.sql");
            DatabaseBootstrapper bootstrapper = new(connectionString);
            using CancellationTokenSource startupTimeout = new(TimeSpan.FromSeconds(90));
            // If the bootstrapper honours the 90-second token, cancellation surfaces as
            // OperationCanceledException in the first catch; a failed result without an exception
            // is turned into one so that its message reaches the general catch.
            DatabaseBootstrapResult dbResult = await bootstrapper.EnsureReadyAsync(setupScript, startupTimeout.Token);
            if (!dbResult.Success)
            {
                throw new InvalidOperationException(dbResult.Error ?? "No fue posible preparar la base LorveVo.");
            }
            StartupLog.Write($"Base lista: {dbResult.DatabaseName}, tablas={dbResult.TableCount}.");
            startup.SetStatus("Inicializando servicios...");
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            // Every service shares one factory built from the same connection string, and most
            // also receive the same audit instance, so their changes are recorded through it.
            DbContextFactory contextFactory = new(connectionString);
            AuthenticationService auth = new(contextFactory, new PasswordHasher());
            AuditService audit = new(contextFactory);
            CustomerService customers = new(contextFactory, audit);
            VehicleService vehicles = new(contextFactory, audit);
            ReceptionService receptions = new(contextFactory, audit);
            InspectionService inspections = new(contextFactory, audit);
            DiagnosticService diagnostics = new(contextFactory, audit);
            QuoteService quotes = new(contextFactory, audit);
            WorkOrderService workOrders = new(contextFactory, audit);
            WorkshopService workshop = new(contextFactory, audit);
            InventoryService inventory = new(contextFactory, audit);
            FinanceService finance = new(contextFactory, audit);
            PayrollService payroll = new(contextFactory, audit);
            AttendanceService attendance = new(contextFactory, audit);
            VehicleCustodyService vehicleCustody = new(contextFactory, audit);
            AfterSalesService afterSales = new(contextFactory, audit);
            NotificationService notifications = new(contextFactory, audit);
            CustomerAuthorizationService customerAuthorizations = new(contextFactory, audit);
            DocumentService documents = new(contextFactory, audit);
            ServiceCatalogService serviceCatalog = new(contextFactory, audit);
            MaintenancePlanService maintenancePlans = new(contextFactory, audit);
            VehicleIntelligenceService vehicleIntelligence = new(contextFactory);
            AgendaService agenda = new(contextFactory, audit);
            ReportService reports = new(contextFactory);
            AdministrationService administration = new(contextFactory, new PasswordHasher());
            BackupService backup = new(contextFactory, audit);
            EnvironmentDiagnosticService environment = new(contextFactory);
            ProductionValidationService productionValidation = new(contextFactory);
            startup.SetStatus("Verificando administrador inicial...");
            // Checked only after the services exist, because it uses the administration service;
            // the status window is hidden so the modal setup dialog stands alone and is shown
            // again once an administrator has been created.
            if (!await administration.HasActiveAdministratorAsync())
            {
                StartupLog.Write("No existe Administrador activo. Abriendo asistente de configuración inicial.");
                startup.Hide();
                InitialAdminWindow initialAdmin = new(administration);
                if (initialAdmin.ShowDialog() != true || !initialAdmin.AdministratorCreated)
                {
                    StartupLog.Write("Configuración inicial cancelada. Cerrando aplicación.");
                    startup.Close();
                    // Exit code 3 tells a cancelled initial setup apart from a refused activation
                    // (2).
                    Shutdown(3);
                    return;
                }
                startup.Show();
                startup.SetStatus("Administrador creado. Abriendo inicio de sesión...");
            }
            startup.SetStatus("Abriendo inicio de sesión...");
            // The login window receives every service plus the license service, and the rest of
            // the session runs from there.
            LoginWindow login = new(auth, audit, customers, vehicles, receptions, inspections, diagnostics, quotes, workOrders, workshop, inventory, finance, payroll, attendance, vehicleCustody, afterSales, notifications, customerAuthorizations, documents, serviceCatalog, maintenancePlans, vehicleIntelligence, agenda, reports, administration, backup, environment, productionValidation, licenseService);
            // The login is shown before the status window closes, so a window stays open
            // throughout. Nulling the variable afterwards keeps the catch blocks from closing it a
            // second time.
            login.Show();
            // Until now App.xaml's OnExplicitShutdown kept the closing activation and setup dialogs
            // from ending the program; from here closing the login or the main window ends it.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            StartupLog.Write("Login mostrado correctamente.");
            startup.Close();
            startup = null;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException raised inside the try lands here and is reported as
            // the 90-second database timeout.
            StartupLog.Write("Timeout de 90 segundos durante la preparación de la base.");
            startup?.Close();
            ModernDialog.Show(
                "WELNETIX Solution no pudo completar el arranque en 90 segundos.\n\nRevise SQL Server/LocalDB y el log de inicio en:\n" + StartupLog.LogPath,
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
        catch (Exception ex)
        {
            // The full exception, with its stack, goes to the startup log and the production log,
            // while the dialog shows only the base exception's message and the path to the log.
            StartupLog.Write("ERROR DE ARRANQUE: " + ex);
            _productionSupport.WriteError("Startup", ex);
            startup?.Close();
            ModernDialog.Show(
                $"WELNETIX Solution no pudo iniciar.\n\n{ex.GetBaseException().Message}\n\n" +
                $"Log de diagnóstico:\n{StartupLog.LogPath}",
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Attaches three handlers: UI thread exceptions end the program, while AppDomain and
    /// unobserved task exceptions are only logged.
    /// </summary>
    private void RegisterGlobalExceptionHandlers()
    {
        if (_globalHandlersRegistered)
            return;

        _globalHandlersRegistered = true;
        // Logging runs before the dialog so the evidence is written even if showing the dialog
        // throws; marking the exception Handled and then calling Shutdown(-2) closes the program
        // through the normal path with its own exit code.
        DispatcherUnhandledException += (_, args) =>
        {
            _productionSupport.WriteError("DispatcherUnhandledException", args.Exception);
            try
            {
                ModernDialog.Show(
                    "Se produjo un error inesperado y WELNETIX Solution debe cerrarse de forma segura.\n\n" +
                    "Se registró evidencia técnica en el centro de soporte de producción.",
                    "WELNETIX Solution",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // El log ya quedó escrito; no ocultar una falla grave agregando un error al cierre.
            }
            args.Handled = true;
            Shutdown(-2);
        };
        // This handler only logs; ExceptionObject is not always an Exception, so that case is
        // recorded as a warning.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                _productionSupport.WriteError("AppDomain.UnhandledException", exception);
            }
            else
            {
                _productionSupport.WriteWarning(
                    "AppDomain.UnhandledException",
                    "Excepción no administrada sin objeto Exception.");
            }
        };
        // After logging, the exception is marked observed so the runtime does not escalate it any
        // further.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _productionSupport.WriteError("TaskScheduler.UnobservedTaskException", args.Exception);
            args.SetObserved();
        };
    }

    /// <summary>
    /// Reads ConnectionStrings:LorveVo from appsettings.json in the install directory, shaped like
    /// {"ConnectionStrings":{"LorveVo":"..."}}; on a first run it copies appsettings.example.json
    /// into place without overwriting an existing file.
    /// </summary>
    private static string LoadConnectionString()
    {
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(settingsPath))
        {
            string examplePath = Path.Combine(AppContext.BaseDirectory, "appsettings.example.json");
            if (File.Exists(examplePath))
            {
                File.Copy(examplePath, settingsPath, overwrite: false);
            }
            else
            {
                // When neither file exists, this exception reaches the general startup catch and
                // the dialog shows its message.
                throw new FileNotFoundException("No existe appsettings.json ni appsettings.example.json para crear la configuración inicial.", settingsPath);
            }
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
        // The checks short-circuit, so a missing section, a missing key or a blank value all raise
        // the same configuration error.
        if (!document.RootElement.TryGetProperty("ConnectionStrings", out JsonElement connectionStrings) ||
            !connectionStrings.TryGetProperty("LorveVo", out JsonElement lorveVoConnection) ||
            string.IsNullOrWhiteSpace(lorveVoConnection.GetString()))
        {
            throw new InvalidOperationException("ConnectionStrings:LorveVo no está configurada.");
        }

        // The value was checked as non-blank above, so the null-forgiving operator matches what
        // the code has already verified.
        return lorveVoConnection.GetString()!;
    }
}
