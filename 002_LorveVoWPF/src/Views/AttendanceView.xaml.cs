/*
 * Code-behind for an attendance screen that fills four areas (technician status, records,
 * productivity and summary totals) from AttendanceService, using the date pickers and the search
 * box as filters. Clock-in, clock-out, manual entry, edit and archive are enabled only for
 * administrators or users with ATTENDANCE.EDIT. Each of these actions takes its input from a grid
 * selection or a dialog, calls the service, shows the returned error on failure and reloads every
 * area on success. Typing in the search box refreshes only the records grid, after a short
 * debounce that shares one cancellation source.
 */
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;
using System.Windows;
using System.Windows.Controls;
namespace LorveVo.WPF.Views
{
    public partial class AttendanceView : UserControl
    {
        private readonly AttendanceService _service;
        private readonly AuthenticatedUser _user;
        /// <summary>
        /// Shared by successive SearchBox_TextChanged calls: each new keystroke cancels the
        /// previous pending search, so only the latest text reaches the records grid.
        /// </summary>
        private CancellationTokenSource? _cts;
        public AttendanceView(AttendanceService service, AuthenticatedUser user)
        {
            InitializeComponent();
            _service = service;
            _user = user;
            // The default range is seven days including today; for example, if today is the 10th,
            // the range is the 4th to the 10th.
            FromDate.SelectedDate=DateTime.Today.AddDays(-6);
            ToDate.SelectedDate=DateTime.Today;
            var canEdit=user.IsAdministrator || user.HasPermission("ATTENDANCE.EDIT");
            // The chained assignment gives all five buttons the same flag. Refresh and search stay
            // usable for read-only users.
            ClockInButton.IsEnabled=ClockOutButton.IsEnabled=NewManualButton.IsEnabled=EditButton.IsEnabled=ArchiveButton.IsEnabled=canEdit;
            // Data loads when the Loaded event fires rather than in the constructor, and it loads
            // again on each Loaded event.
            Loaded+=async (_,_)=>await LoadAsync();
        }
        private async Task LoadAsync()
        {
            // An unset picker falls back to today, so two empty pickers mean a single-day range.
            var from=FromDate.SelectedDate??DateTime.Today; var to=ToDate.SelectedDate??DateTime.Today;
            TechniciansGrid.ItemsSource=await _service.GetTechnicianStatusAsync();
            RecordsGrid.ItemsSource=await _service.SearchAsync(from,to,SearchBox.Text);
            ProductivityGrid.ItemsSource=await _service.GetProductivityAsync(from,to);
            var summary=await _service.GetSummaryAsync(from,to);
            PresentNowText.Text=summary.PresentNow.ToString(); CheckedTodayText.Text=summary.CheckedInToday.ToString(); HoursTodayText.Text=summary.HoursToday.ToString("N2"); HoursPeriodText.Text=summary.HoursInPeriod.ToString("N2");
        }
        private async void ClockIn_Click(object sender, RoutedEventArgs e)
        {
            // Clock-in acts on the technician grid selection, not on the records grid.
            if(TechniciansGrid.SelectedItem is not Services.Models.AttendanceTechnicianStatus status){Warn("Seleccione un técnico.");return;}
            var result=await _service.ClockInAsync(status.TechnicianId,_user.Id);
            if(!result.Success)Warn(result.Error); else await LoadAsync();
        }
        private async void ClockOut_Click(object sender, RoutedEventArgs e)
        {
            if(TechniciansGrid.SelectedItem is not Services.Models.AttendanceTechnicianStatus status){Warn("Seleccione un técnico.");return;}
            // This check stops the dialog from opening when there is no open shift. The service
            // call still receives the technician id, not OpenAttendanceId.
            if(status.OpenAttendanceId==null){Warn("El técnico no tiene una jornada abierta.");return;}
            var dialog=new AttendanceClockOutDialog(status.TechnicianName){Owner=Window.GetWindow(this)}; if(dialog.ShowDialog()!=true)return;
            var result=await _service.ClockOutAsync(status.TechnicianId,dialog.BreakMinutes,dialog.Notes,_user.Id);
            if(!result.Success)Warn(result.Error); else await LoadAsync();
        }
        private async void NewManual_Click(object sender, RoutedEventArgs e)
        {
            var dialog=new AttendanceManualDialog(await _service.GetTechnicianOptionsAsync(),null){Owner=Window.GetWindow(this)}; if(dialog.ShowDialog()!=true)return;
            // Passing 0 here instead of row.Id, as Edit_Click does, is the only difference between
            // the save calls for a new entry and an edit.
            var result=await _service.SaveManualAsync(0,dialog.TechnicianId,dialog.ClockInLocal,dialog.ClockOutLocal,dialog.BreakMinutes,dialog.Notes,_user.Id);
            if(!result.Success)Warn(result.Error); else await LoadAsync();
        }
        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if(RecordsGrid.SelectedItem is not Services.Models.AttendanceRecordListItem row){Warn("Seleccione un registro.");return;}
            // The dialog gets the selected row here, where a new entry passes null.
            var dialog=new AttendanceManualDialog(await _service.GetTechnicianOptionsAsync(),row){Owner=Window.GetWindow(this)}; if(dialog.ShowDialog()!=true)return;
            var result=await _service.SaveManualAsync(row.Id,dialog.TechnicianId,dialog.ClockInLocal,dialog.ClockOutLocal,dialog.BreakMinutes,dialog.Notes,_user.Id);
            if(!result.Success)Warn(result.Error); else await LoadAsync();
        }
        private async void Archive_Click(object sender, RoutedEventArgs e)
        {
            if(RecordsGrid.SelectedItem is not Services.Models.AttendanceRecordListItem row){Warn("Seleccione un registro.");return;}
            if(ModernDialog.Show("¿Archivar el registro seleccionado?", "LorveVo", MessageBoxButton.YesNo, MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
            var result=await _service.DeleteAsync(row.Id,_user.Id); if(!result.Success)Warn(result.Error); else await LoadAsync();
        }
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _cts?.Cancel();_cts=new CancellationTokenSource();
            try
            {
                // Waits 250 ms. A newer keystroke cancels this delay and the exception is
                // swallowed below, so typing "abc" quickly triggers a single search for "abc".
                await Task.Delay(250,_cts.Token);
                var from=FromDate.SelectedDate??DateTime.Today; var to=ToDate.SelectedDate??DateTime.Today;
                // The same token is passed on, so a search that newer typing supersedes can be
                // abandoned. Only the records grid is refreshed; the summary and the other grids
                // are not.
                RecordsGrid.ItemsSource=await _service.SearchAsync(from,to,SearchBox.Text,_cts.Token);
            }catch(OperationCanceledException){}
        }
        /// <summary>
        /// A null error text falls back to a generic message.
        /// </summary>
        private static void Warn(string? text) => ModernDialog.Show(text ?? "Operación no completada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
