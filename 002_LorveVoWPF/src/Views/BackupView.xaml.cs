/*
 * Code-behind for a database maintenance screen that shows diagnostics, lists backup packages,
 * creates backups, and verifies, rehearses or restores a chosen file through BackupService.
 * Diagnostics, creation, rehearsal and restore each first require administrator rights or a
 * specific permission; verification has no permission check. A .jatbackup extension routes
 * verification, rehearsal and restore to the service's "Complete" methods, and any other extension
 * goes to the plain ones. The folder text box feeds both the backup listing and backup creation,
 * and the restore path box, filled by the file dialog, a grid double-click or typing, feeds all
 * three restore-side actions. A successful restore shuts the application down.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace LorveVo.WPF.Views
{
    public partial class BackupView : UserControl
    {
        private readonly BackupService _service;
        private readonly AuthenticatedUser _user;
        public BackupView(BackupService service, AuthenticatedUser user)
        {
            InitializeComponent();
            _service = service; _user = user;
            // Creation and listing both read this text box, so editing it redirects both.
            BackupFolderText.Text = _service.GetDefaultBackupFolder();
            // The list loads first. Diagnostics run only when permitted, so a user without
            // DATABASE.DIAGNOSTICS sees a label instead of the warning dialog that
            // RunDiagnosticsAsync would show.
            Loaded += async (_,_)=>
            {
                RefreshBackups();
                if(_user.IsAdministrator || _user.HasPermission("DATABASE.DIAGNOSTICS")) await RunDiagnosticsAsync();
                else ConnectionText.Text="Sin permiso de diagnóstico";
            };
        }
        private async void RunDiagnostic_Click(object sender, RoutedEventArgs e) => await RunDiagnosticsAsync();
        private async Task RunDiagnosticsAsync()
        {
            // The permission is checked again here because the button calls this method directly.
            if(!_user.IsAdministrator && !_user.HasPermission("DATABASE.DIAGNOSTICS")) { ModernDialog.Show("No tiene permiso para ejecutar diagnósticos de base de datos.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
            try
            {
                ConnectionText.Text="Comprobando..."; var result=await _service.RunDiagnosticsAsync();
                // When CanConnect is false, only the connection label shows the failure; the
                // remaining labels are still filled from the result.
                ConnectionText.Text=result.CanConnect?"OK · "+result.ServerName:"Sin conexión";
                DatabaseText.Text=result.DatabaseName+" · "+result.DatabaseState; TablesText.Text=result.UserTableCount.ToString();
                SizeText.Text=$"{result.DatabaseSizeMb:N2} MB"; IntegrityText.Text=result.IntegrityCheckPassed?"Correcta":"Revisar";
                // Recovery model, compatibility level and server version go into a tooltip instead
                // of the label.
                ToolTipService.SetToolTip(IntegrityText,$"{result.IntegrityMessage}\nRecovery: {result.RecoveryModel}\nCompatibilidad: {result.CompatibilityLevel}\nSQL Server: {result.SqlServerVersion}");
            }catch(Exception ex){ConnectionText.Text="Error";IntegrityText.Text=ex.Message;}
        }
        private async void CreateBackup_Click(object sender, RoutedEventArgs e)
        {
            if(!_user.IsAdministrator && !_user.HasPermission("BACKUP.CREATE")) { ModernDialog.Show("No tiene permiso para crear respaldos.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
            try
            {
                BackupStatusText.Text="Creando respaldo...";
                var result=await _service.CreateCompleteBackupAsync(BackupFolderText.Text,_user.Id);
                // Bytes are divided by 1024 twice, so 5,242,880 bytes shows as 5.00 MB. The hash
                // is cut to 16 characters; Math.Min keeps a shorter hash whole instead of
                // throwing. The list is refreshed so the new package appears.
                BackupStatusText.Text=$"Respaldo creado y verificado: {result.FilePath} ({result.FileSizeBytes/1024d/1024d:N2} MB) · SHA-256 {result.Sha256[..Math.Min(16,result.Sha256.Length)]}…"; RefreshBackups();
            }
            catch(Exception ex)
            {
                BackupStatusText.Text="No se pudo crear el respaldo.";
                ModernDialog.Show("No fue posible crear el respaldo.\n\n"+ex.Message+"\n\nSi SQL Server está en otro equipo, la carpeta debe ser accesible para la cuenta del servicio SQL Server.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        }
        private void RefreshBackups_Click(object sender, RoutedEventArgs e) => RefreshBackups();
        private void RefreshBackups()
        { try{BackupsGrid.ItemsSource=_service.GetLocalBackupPackages(BackupFolderText.Text);}catch(Exception ex){BackupStatusText.Text=ex.Message;} }
        private void SelectRestoreFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog=new OpenFileDialog{ Filter="Respaldo completo LorveVo (*.jatbackup)|*.jatbackup|Respaldo SQL Server heredado (*.bak)|*.bak|Todos los archivos (*.*)|*.*", CheckFileExists=true, Multiselect=false };
            if(dialog.ShowDialog()==true) RestoreFileText.Text=dialog.FileName;
        }
        private async void VerifyBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RestoreStatusText.Text="Verificando respaldo...";
                // The extension comparison ignores case, so ".JATBACKUP" also uses the complete
                // verification. An empty path has an empty extension and goes to
                // VerifyBackupAsync.
                var result=Path.GetExtension(RestoreFileText.Text).Equals(".jatbackup",StringComparison.OrdinalIgnoreCase)
                    ? await _service.VerifyCompleteBackupAsync(RestoreFileText.Text)
                    : await _service.VerifyBackupAsync(RestoreFileText.Text);
                // A missing finish date shows a placeholder; otherwise the date is converted to
                // local time and shown in the short "g" date-time format.
                var when=result.BackupFinishDate?.ToLocalTime().ToString("g") ?? "fecha no disponible";
                // The same 16-character hash truncation as in backup creation is used here.
                RestoreStatusText.Text=$"Verificado: {result.DatabaseName} · {result.BackupType} · {when} · SHA-256 {result.Sha256[..Math.Min(16,result.Sha256.Length)]}…";
            }
            catch(Exception ex)
            {
                RestoreStatusText.Text="El respaldo no superó la verificación.";
                ModernDialog.Show(ex.Message,"Verificación de respaldo",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        }
        private async void RecoveryRehearsal_Click(object sender, RoutedEventArgs e)
        {
            if(!_user.IsAdministrator && !_user.HasPermission("BACKUP.RESTORE")) { ModernDialog.Show("No tiene permiso para ejecutar ensayos de recuperación.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
            // Both rehearsal and restore reject an empty path before any confirmation, unlike
            // verification.
            if(string.IsNullOrWhiteSpace(RestoreFileText.Text)) { ModernDialog.Show("Seleccione primero un archivo .JATBACKUP o .BAK.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information); return; }
            if(ModernDialog.Show("El ensayo restaurará el respaldo en una BASE TEMPORAL, ejecutará la migración requerida, comprobará integridad y preservación de datos y luego eliminará la copia temporal.\n\nLa base activa NO será reemplazada. ¿Ejecutar el ensayo?","Ensayo seguro de recuperación",MessageBoxButton.YesNo,MessageBoxImage.Information)!=MessageBoxResult.Yes) return;
            try
            {
                RestoreStatusText.Text="Ejecutando ensayo de recuperación y migración...";
                // Disabling the UserControl disables all of its child controls, which blocks a
                // second operation while the await runs. Both the success and the failure branch
                // re-enable it.
                IsEnabled=false;
                var result=Path.GetExtension(RestoreFileText.Text).Equals(".jatbackup",StringComparison.OrdinalIgnoreCase)
                    ? await _service.RunCompleteRecoveryRehearsalAsync(RestoreFileText.Text,_user.Id)
                    : await _service.RunRecoveryRehearsalAsync(RestoreFileText.Text,_user.Id);
                IsEnabled=true;
                // Reports the schema upgrade path from source to final version, plus the count of
                // core tables and rows preserved.
                RestoreStatusText.Text=$"ENSAYO SUPERADO · SQL {result.SourceSchemaVersion} → {result.FinalSchemaVersion} · {result.PreservedCoreTables} tablas núcleo · {result.PreservedCoreRows:N0} filas preservadas.";
                ModernDialog.Show("Ensayo de recuperación SUPERADO.\n\n"+result.Summary+"\n\nLa base activa no fue modificada.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                IsEnabled=true;
                RestoreStatusText.Text="El ensayo de recuperación no fue superado.";
                ModernDialog.Show("El ensayo fue detenido.\n\n"+ex.Message,"LorveVo",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }
        private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            if(!_user.IsAdministrator && !_user.HasPermission("BACKUP.RESTORE")) { ModernDialog.Show("No tiene permiso para restaurar la base de datos.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
            if(string.IsNullOrWhiteSpace(RestoreFileText.Text)) { ModernDialog.Show("Seleccione primero un archivo .JATBACKUP o .BAK.","LorveVo",MessageBoxButton.OK,MessageBoxImage.Information); return; }
            // Restore needs two separate Yes answers. Either No returns before the control is
            // disabled and before any service call.
            if(ModernDialog.Show("La restauración reemplazará la base de datos actual y cerrará las conexiones activas.\n\nLorveVo creará y verificará AUTOMÁTICAMENTE un punto de retorno antes de restaurar. Si la base restaurada requiere migración, se actualizará al esquema SQL 37.1 y se ejecutará DBCC CHECKDB.\n\n¿Desea continuar?","Restauración protegida",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
            if(ModernDialog.Show("CONFIRMACIÓN FINAL\n\nArchivo:\n"+RestoreFileText.Text+"\n\nEsta operación no se puede deshacer desde LorveVo. ¿Restaurar ahora?","Confirmar restauración",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
            try
            {
                RestoreStatusText.Text="Restaurando base de datos... no cierre la aplicación."; IsEnabled=false;
                // The extension routes the call to the complete or plain restore in the same way
                // as verification.
                var result=Path.GetExtension(RestoreFileText.Text).Equals(".jatbackup",StringComparison.OrdinalIgnoreCase)
                    ? await _service.RestoreCompleteBackupAsync(RestoreFileText.Text,_user.Id)
                    : await _service.RestoreBackupAsync(RestoreFileText.Text,_user.Id);
                ModernDialog.Show($"La base fue restaurada y certificada correctamente.\n\nEsquema SQL: {result.SchemaVersion}\nMigración aplicada: {(result.MigrationApplied ? "Sí" : "No")}\nPunto de retorno: {result.SafetyBackupPath}\n\nLorveVo se cerrará para liberar todas las conexiones. Vuelva a iniciar la aplicación.","Restauración completada",MessageBoxButton.OK,MessageBoxImage.Information);
                // Shutdown runs only after the user closes the success dialog. IsEnabled is left
                // false because the application is closing.
                Application.Current.Shutdown();
            }
            catch(Exception ex)
            {
                // On failure the control is re-enabled so the user can retry or pick another file.
                IsEnabled=true; RestoreStatusText.Text="La restauración no pudo completarse.";
                ModernDialog.Show("Error durante la restauración.\n\n"+ex.Message,"LorveVo",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }
        private void BackupsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        { if(BackupsGrid.SelectedItem is BackupFileInfo backup) RestoreFileText.Text=backup.FullPath; }
    }
}
